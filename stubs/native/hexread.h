/* Intel HEX reader shared by the IntelHex.dll and KbusFlasher.dll stand-ins. It reads files
   only; devices (folders under $VALTELIN_DEVICES) are not involved. */
#ifndef HEXREAD_H
#define HEXREAD_H

#include <stdint.h>

/* Reader results; a nonzero value returned by the callback is passed back as it is. */
#define HEXR_OK 0
#define HEXR_OPEN (-1)
#define HEXR_CHECKSUM (-2)
#define HEXR_FORMAT (-3)

/* Called for each data record with the 32-bit address of its first byte. */
typedef int (*hexr_data_fn)(void *ctx, uint32_t addr, const uint8_t *data, unsigned len);

int hexr_read(const char *path, hexr_data_fn fn, void *ctx);

/* Little-endian fields of the 80-byte update info block. */
static inline uint32_t hexr_le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static inline uint16_t hexr_le16(const uint8_t *p)
{
    return (uint16_t)(p[0] | p[1] << 8);
}

#endif
