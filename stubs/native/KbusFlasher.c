/* Stand-in for KbusFlasher.dll, the firmware flasher: loads a HEX file for an update info block
   and "flashes" it by writing ident_P_T_A.bin and image_P_T_A.bin into the open device's folder,
   taking the wire time of each page. Devices are folders under $VALTELIN_DEVICES (see
   devfolder.h). One global state: one open device at a time. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "devfolder.h"
#include "hexread.h"

#define KBF_OK 0
#define KBF_ERROR 2
#define KBF_DEVICE_ACCESS_ERROR 3
#define KBF_FILE_ERROR 4
#define KBF_INVALID_HEX_FILE 5
#define KBF_INVALID_PARAMETER 6
#define KBF_NO_IDENT_BLOCK 7
#define KBF_STATUS_FLASH_ERASE 81
#define KBF_STATUS_FLASH__WRITE 82
#define KBF_STATUS_FLASH_CRC 83

static char dev[DEV_TEXT];          /* open device folder; "" when none */
static int baud;
static uint8_t pta[3];              /* target of the next flash */
static uint8_t ident[80], uib[80];  /* kept ident block and update info block */
static uint8_t *image;              /* loaded BlockS..BlockE, then the used sub blocks */
static uint32_t imageLen;
static int loaded;

/* Status of the running or last flash; written here, read from another thread. */
static volatile int stAction, stTime;
static volatile uint32_t stTotal, stCurrent, stSections;

/* Address ranges of the update info block: 0 main block, 1..4 sub blocks, 5 data block. */
typedef struct {
    uint32_t s[6], e[6], off[6];
    int used[6];
    uint32_t identAdr;
    uint8_t ident[80], have[80];
} load;

static int in_load(void *ctx, uint32_t addr, const uint8_t *d, unsigned len)
{
    load *l = ctx;
    unsigned i;
    int k;
    for (i = 0; i < len; i++) {
        uint32_t a = addr + i;
        for (k = 0; k < 6 && !(l->used[k] && a >= l->s[k] && a <= l->e[k]); k++)
            ;
        if (k == 6) return KBF_INVALID_HEX_FILE;
        if (k < 5) image[l->off[k] + a - l->s[k]] = d[i];
        if (a - l->identAdr < 80) {
            l->ident[a - l->identAdr] = d[i];
            l->have[a - l->identAdr] = 1;
        }
    }
    return 0;
}

static int is_open(void)
{
    return dev[0] != 0;
}

void KBF_DllVersion(char *version)
{
    strcpy(version, "KbusFlasher stand-in 1.0");
}

int KBF_OpenRSDevice(int port, int baudrate, int parity, int stopBits)
{
    char name[DEV_TEXT];
    (void)parity;
    (void)stopBits;
    sprintf(name, "COM%d", port);
    if (!dev_has(name, NULL)) return KBF_DEVICE_ACCESS_ERROR;
    strcpy(dev, name);
    baud = baudrate;
    return KBF_OK;
}

int KBF_HIDGetNumDevices(uint32_t *numDevices)
{
    static dev_hid list[DEV_MAX];
    *numDevices = (uint32_t)dev_hid_list(list, DEV_MAX);
    return KBF_OK;
}

int KBF_HIDScanPathNumDevice(uint32_t index, uint16_t *vid, uint16_t *pid, char *pathName)
{
    static dev_hid list[DEV_MAX];
    if (index >= (uint32_t)dev_hid_list(list, DEV_MAX)) return KBF_DEVICE_ACCESS_ERROR;
    *vid = list[index].vid;
    *pid = list[index].pid;
    strcpy(pathName, list[index].name);
    return KBF_OK;
}

int KBF_OpenHIDDevice(uint32_t index, int baudrate)
{
    static dev_hid list[DEV_MAX];
    if (index >= (uint32_t)dev_hid_list(list, DEV_MAX)) return KBF_DEVICE_ACCESS_ERROR;
    strcpy(dev, list[index].name);
    baud = baudrate;
    return KBF_OK;
}

int KBF_HIDSetBaudrate(int baudrate)
{
    if (!is_open()) return KBF_DEVICE_ACCESS_ERROR;
    baud = baudrate;
    return KBF_OK;
}

int KBF_MakeResetGoToBootloader(void)
{
    return is_open() ? KBF_OK : KBF_DEVICE_ACCESS_ERROR;
}

int KBF_MakeReset(void)
{
    return is_open() ? KBF_OK : KBF_DEVICE_ACCESS_ERROR;
}

int KBF_CloseFlashUpdate(void)
{
    dev[0] = 0;
    return KBF_OK;
}

int KBF_UpdateEnde(void)
{
    dev[0] = 0;
    return KBF_OK;
}

int KBF_KBusWriteLongword(uint8_t slot, uint8_t index, uint32_t value, uint8_t commType, uint8_t *response)
{
    (void)slot;
    (void)index;
    (void)value;
    (void)commType;
    (void)response;
    return is_open() ? KBF_OK : KBF_DEVICE_ACCESS_ERROR;
}

int KBF_SetUpdateInfo(int identVersion, const uint8_t *identBlock, const uint8_t *updateInfoBlock)
{
    (void)identVersion;
    if (!updateInfoBlock) return KBF_INVALID_PARAMETER;
    if (identBlock) memcpy(ident, identBlock, 80);
    memcpy(uib, updateInfoBlock, 80);
    return KBF_OK;
}

int KBF_LoadHexFile(const char *path, uint8_t *identOut)
{
    load l;
    int k, rc;
    memset(&l, 0, sizeof l);
    for (k = 0; k < 6; k++) {
        l.s[k] = hexr_le32(uib + 8 * k);
        l.e[k] = hexr_le32(uib + 8 * k + 4);
        l.used[k] = k == 0 || l.s[k] != 0 || l.e[k] != 0;
    }
    l.identAdr = hexr_le32(uib + 48);
    imageLen = 0;
    for (k = 0; k < 5; k++) {
        l.off[k] = imageLen;
        if (l.used[k]) imageLen += l.e[k] - l.s[k] + 1;
    }
    free(image);
    image = malloc(imageLen);
    memset(image, 0xFF, imageLen);
    loaded = 0;
    rc = hexr_read(path, in_load, &l);
    if (rc == HEXR_OPEN) return KBF_FILE_ERROR;
    if (rc != HEXR_OK) return KBF_INVALID_HEX_FILE;
    if (memchr(l.have, 0, 80)) return KBF_NO_IDENT_BLOCK;
    memcpy(ident, l.ident, 80);
    memcpy(identOut, l.ident, 80);
    loaded = 1;
    return KBF_OK;
}

int KBF_KBusWritePTA(uint8_t p, uint8_t t, uint8_t a, uint8_t *response)
{
    (void)response;
    if (!is_open()) return KBF_DEVICE_ACCESS_ERROR;
    pta[0] = p;
    pta[1] = t;
    pta[2] = a;
    return KBF_OK;
}

/* Pages of the image that hold data; a page of only 0xFF needs no write. */
static uint32_t used_pages(uint32_t pageSize)
{
    uint32_t n = 0, i, j;
    for (i = 0; i < imageLen; i += pageSize)
        for (j = i; j < i + pageSize && j < imageLen; j++)
            if (image[j] != 0xFF) {
                n++;
                break;
            }
    return n;
}

/* Seconds left for the given pages, rounded up. */
static int remaining(uint32_t pages, long usPerPage)
{
    return (int)((pages * (long long)usPerPage + 999999) / 1000000);
}

int KBF_StartFlashUpdate(int flags)
{
    char name[40];
    uint16_t pageSize = hexr_le16(uib + 60);
    uint32_t pages, i;
    long us = baud > 0 ? (long)(pageSize * 10LL * 1000000 / baud) : 200000;
    struct timespec ts;
    (void)flags;
    if (!is_open()) return KBF_DEVICE_ACCESS_ERROR;
    if (!loaded) return KBF_ERROR;
    sprintf(name, "ident_%d_%d_%d.bin", pta[0], pta[1], pta[2]);
    if (dev_write(dev, name, ident, 80) != 0) return KBF_DEVICE_ACCESS_ERROR;
    sprintf(name, "image_%d_%d_%d.bin", pta[0], pta[1], pta[2]);
    if (dev_write(dev, name, image, imageLen) != 0) return KBF_DEVICE_ACCESS_ERROR;
    sprintf(name, "update_%d_%d_%d.bin", pta[0], pta[1], pta[2]);
    if (!dev_has(dev, name) && dev_write(dev, name, uib, 80) != 0) return KBF_DEVICE_ACCESS_ERROR;

    /* Simulated transfer: erase, then each page that holds data at the wire time of the open
       baud rate. */
    pages = used_pages(pageSize ? pageSize : 256);
    if (pages == 0) pages = 1;
    if (us > 200000) us = 200000;
    ts.tv_sec = 0;
    ts.tv_nsec = us * 1000;
    stTotal = pages;
    stCurrent = 0;
    stSections = 1;
    stTime = remaining(pages, us);
    stAction = KBF_STATUS_FLASH_ERASE;
    nanosleep(&ts, NULL);
    stAction = KBF_STATUS_FLASH__WRITE;
    for (i = 0; i < pages; i++) {
        nanosleep(&ts, NULL);
        stCurrent = i + 1;
        stTime = remaining(pages - i - 1, us);
    }
    stAction = KBF_STATUS_FLASH_CRC;
    stTime = 0;
    return KBF_OK;
}

int KBF_GetUpdateStatus(int *currentAction, uint32_t *totalPages, uint32_t *currentPages, uint32_t *sections, int *totalTime)
{
    *currentAction = stAction;
    *totalPages = stTotal;
    *currentPages = stCurrent;
    *sections = stSections;
    *totalTime = stTime;
    return KBF_OK;
}
