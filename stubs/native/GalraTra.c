/* Stand-in for GalraTra.dll, the file encoding library. Our own reversible encoding, not any
   maker's format: "LCR1", uint32 token, uint32 payload length (little-endian), then the payload
   XORed with an xorshift32 keystream seeded with the token. It touches no devices (in these
   stand-ins devices are folders under $VALTELIN_DEVICES). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LCR_OK 0
#define LCR_ERR_FILE_NOT_OPEN 2
#define LCR_ERR_WRITING_FILE 7
#define LCR_ERR_FILE_CORRUPT 11
#define LCR_ERR_ALREADY_ENCRYPTED 13
#define LCR_ERR_NOT_ENCRYPTED 14
#define LCR_ERR_INVALID_TOKEN 15

#define PRE_TOKEN 0x2F6A91C3u
#define HEADER 12

static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void put32(uint8_t *p, uint32_t v)
{
    int i;
    for (i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i));
}

/* One keystream byte per xorshift32 step; XOR is its own inverse. */
static void keystream(uint32_t token, uint8_t *p, long n)
{
    uint32_t x = token ? token : 0x9E3779B9u; /* xorshift32 stays at 0 from 0 */
    long i;
    for (i = 0; i < n; i++) {
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        p[i] ^= (uint8_t)x;
    }
}

/* The whole file, or NULL when it cannot be read. */
static uint8_t *slurp(const char *path, long *len)
{
    uint8_t *buf = NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*len = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        buf = malloc(*len + 1);
        if (fread(buf, 1, *len, f) != (size_t)*len || ferror(f)) {
            free(buf);
            buf = NULL;
        }
    }
    fclose(f);
    return buf;
}

static uint32_t spill(const char *path, const uint8_t *head, long headLen, const uint8_t *body, long bodyLen)
{
    FILE *f = fopen(path, "wb");
    int ok;
    if (!f) return LCR_ERR_WRITING_FILE;
    ok = fwrite(head, 1, headLen, f) == (size_t)headLen && fwrite(body, 1, bodyLen, f) == (size_t)bodyLen;
    if (fclose(f) != 0) ok = 0;
    return ok ? LCR_OK : LCR_ERR_WRITING_FILE;
}

uint32_t lcr_u32InitLib(const uint32_t *bucket)
{
    (void)bucket;
    return LCR_OK;
}

void *lcr_Free(void)
{
    return NULL;
}

const char *lcr_pcGetVersion(void)
{
    return "GalraTra stand-in 1.0";
}

uint32_t lcr_u32GetPreToken(void)
{
    return PRE_TOKEN;
}

uint32_t lcr_u32EncodeFile(uint32_t token, const char *inPath, const char *outPath)
{
    uint8_t head[HEADER] = "LCR1";
    long len;
    uint32_t rc;
    uint8_t *buf = slurp(inPath, &len);
    if (!buf) return LCR_ERR_FILE_NOT_OPEN;
    if (len >= 4 && memcmp(buf, "LCR1", 4) == 0) {
        free(buf);
        return LCR_ERR_ALREADY_ENCRYPTED;
    }
    put32(head + 4, token);
    put32(head + 8, (uint32_t)len);
    keystream(token, buf, len);
    rc = spill(outPath, head, HEADER, buf, len);
    free(buf);
    return rc;
}

uint32_t lcr_u32DecodeFile(uint32_t token, const char *inPath, const char *outPath)
{
    long len;
    uint32_t rc;
    uint8_t *buf = slurp(inPath, &len);
    if (!buf) return LCR_ERR_FILE_NOT_OPEN;
    if (len < 4 || memcmp(buf, "LCR1", 4) != 0) rc = LCR_ERR_NOT_ENCRYPTED;
    else if (len < HEADER) rc = LCR_ERR_FILE_CORRUPT;
    else if (le32(buf + 4) != token) rc = LCR_ERR_INVALID_TOKEN;
    else if (le32(buf + 8) != (uint32_t)(len - HEADER)) rc = LCR_ERR_FILE_CORRUPT;
    else {
        keystream(token, buf + HEADER, len - HEADER);
        rc = spill(outPath, buf + HEADER, len - HEADER, buf, 0);
    }
    free(buf);
    return rc;
}
