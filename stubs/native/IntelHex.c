/* Stand-in for IntelHex.dll, the HEX file loader: reads a HEX file into a flat buffer for one
   update info block (see hexread.c). It touches no devices (in these stand-ins devices are
   folders under $VALTELIN_DEVICES). */
#include <string.h>
#include "hexread.h"

#define HEX_SUCCESS 0
#define HEX_ERROR_FILE_OPEN 3
#define HEX_ERROR_INVALID_CHECKSUM 5
#define HEX_ERROR_INVALID_FORMAT 6
#define HEX_ERROR_BUFFER_TO_SMALL 8

typedef struct {
    uint32_t start, end;  /* BlockS..BlockE */
    uint8_t *data;
    uint32_t size, used;  /* buffer size, highest index written + 1 */
} load;

/* Bytes outside BlockS..BlockE are skipped. */
static int put(void *ctx, uint32_t addr, const uint8_t *d, unsigned len)
{
    load *l = ctx;
    unsigned i;
    for (i = 0; i < len; i++) {
        uint32_t a = addr + i;
        if (a < l->start || a > l->end) continue;
        if (a - l->start >= l->size) return HEX_ERROR_BUFFER_TO_SMALL;
        l->data[a - l->start] = d[i];
        if (a - l->start + 1 > l->used) l->used = a - l->start + 1;
    }
    return 0;
}

void IntelHex_DllVersion(char *version)
{
    strcpy(version, "IntelHex stand-in 1.0");
}

int LoadFile(const char *path, uint8_t *updateInfoBlock, uint8_t *data, uint32_t *dataLength,
             uint8_t *identInfoBlock, uint32_t *identInfoAddress)
{
    load l = { hexr_le32(updateInfoBlock), hexr_le32(updateInfoBlock + 4), data, *dataLength, 0 };
    uint32_t adr = hexr_le32(updateInfoBlock + 48), i;
    int rc;
    memset(data, 0xFF, l.size);
    rc = hexr_read(path, put, &l);
    if (rc == HEXR_OPEN) return HEX_ERROR_FILE_OPEN;
    if (rc == HEXR_CHECKSUM) return HEX_ERROR_INVALID_CHECKSUM;
    if (rc == HEXR_FORMAT) return HEX_ERROR_INVALID_FORMAT;
    if (rc != HEXR_OK) return rc;
    *dataLength = l.used;
    *identInfoAddress = adr;
    for (i = 0; i < 80; i++) {
        uint32_t a = adr + i;
        identInfoBlock[i] = a >= l.start && a - l.start < l.size ? data[a - l.start] : 0xFF;
    }
    return HEX_SUCCESS;
}
