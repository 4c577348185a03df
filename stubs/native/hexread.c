/* Intel HEX reader shared by the IntelHex.dll and KbusFlasher.dll stand-ins. It reads files
   only; devices (folders under $VALTELIN_DEVICES) are not involved. Records: 00 data, 01 end,
   02 segment base (value * 16), 04 linear base (value << 16); any other type is a format error. */
#include <stdio.h>
#include <string.h>
#include "hexread.h"

static int hexdigit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

/* Checks one line ":LLAAAATTDD..CC" and hands its data on; sets *end at the end record. */
static int record(const char *line, size_t n, uint32_t *base, int *end, hexr_data_fn fn, void *ctx)
{
    uint8_t rec[260];
    unsigned count = (unsigned)(n - 1) / 2, sum = 0, i;
    if (line[0] != ':' || n < 11 || (n - 1) % 2 || count > sizeof rec) return HEXR_FORMAT;
    for (i = 0; i < count; i++) {
        int hi = hexdigit(line[1 + 2 * i]), lo = hexdigit(line[2 + 2 * i]);
        if (hi < 0 || lo < 0) return HEXR_FORMAT;
        rec[i] = (uint8_t)(hi * 16 + lo);
        sum += rec[i];
    }
    if (rec[0] + 5u != count) return HEXR_FORMAT;
    if (sum & 0xFF) return HEXR_CHECKSUM;
    switch (rec[3]) {
    case 0x00:
        return rec[0] ? fn(ctx, *base + (rec[1] << 8 | rec[2]), rec + 4, rec[0]) : 0;
    case 0x01:
        *end = 1;
        return 0;
    case 0x02:
        if (rec[0] != 2) return HEXR_FORMAT;
        *base = (uint32_t)(rec[4] << 8 | rec[5]) << 4;
        return 0;
    case 0x04:
        if (rec[0] != 2) return HEXR_FORMAT;
        *base = (uint32_t)(rec[4] << 8 | rec[5]) << 16;
        return 0;
    default:
        return HEXR_FORMAT;
    }
}

int hexr_read(const char *path, hexr_data_fn fn, void *ctx)
{
    char line[600];
    uint32_t base = 0;
    int rc = 0, end = 0;
    FILE *f = fopen(path, "r");
    if (!f) return HEXR_OPEN;
    while (rc == 0 && !end && fgets(line, sizeof line, f)) {
        size_t n = strcspn(line, "\r\n");
        if (!line[n] && !feof(f)) rc = HEXR_FORMAT; /* line longer than any record */
        else if (n > 0) rc = record(line, n, &base, &end, fn, ctx);
    }
    if (rc == 0 && ferror(f)) rc = HEXR_OPEN; /* e.g. a folder */
    fclose(f);
    return rc;
}
