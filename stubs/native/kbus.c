/* Stand-in for kbus.dll, the bus library: opens devices by path and answers bus commands
   (slot, index) from the files in the device's folder. Devices are folders under
   $VALTELIN_DEVICES (see devfolder.h); a folder without ident_*.bin or card.bin never answers. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "devfolder.h"

#define KBUS_SUCCESS 0
#define KBUS_ERROR_BUFFER_TO_SMALL 1005
#define KBUS_ERROR_UNKNOWN_SLOT_INDEX 1010
#define KBUS_ERROR_INVALID_PARAMETER 1014
#define KBUS_ERROR_INVALID_DEVICE 1015
#define KBUS_ERROR_READ_FRAME_TIMEOUT 1018
#define HANDLE_INVALID 0xFFFFFFFFu
#define COMTYPE_HID 3

/* Storage card memory in card.bin: 2048 sectors of 16 pages of 256 bytes. */
#define PAGE 256
#define SECTOR (16 * PAGE)
#define SECTORS 2048

/* Handles 0..9 (COM and SLAB) are conns[0..9], HID handles 100.. are conns[10..]. */
#define NCOM 10
#define NHID 32

typedef struct {
    int used;
    char dev[DEV_TEXT];
    uint32_t baud;
    uint16_t timeout;
    uint8_t pta[3];
} conn;

static conn conns[NCOM + NHID];

/* HidIdentification as marshalled with CharSet.Unicode: 1028 bytes. */
typedef struct {
    uint16_t vid, pid;
    uint16_t path[128], manufacturer[128], product[128], serial[128];
} hid_ident;

static conn *find(uint32_t handle)
{
    conn *c = NULL;
    if (handle < NCOM) c = &conns[handle];
    else if (handle >= 100 && handle < 100 + NHID) c = &conns[NCOM + handle - 100];
    return c && c->used ? c : NULL;
}

static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* ASCII to zero-terminated UTF-16LE. */
static void widen(uint16_t *dst, const char *src)
{
    int i;
    for (i = 0; src[i] && i < 127; i++) dst[i] = (uint8_t)src[i];
    dst[i] = 0;
}

void Kbus_EnableLogging(uint8_t enabled)
{
    (void)enabled;
}

void Kbus_DllVersion(char *version)
{
    strcpy(version, "kbus stand-in 1.0");
}

uint16_t Kbus_u16FindHidDevices(uint16_t vid, uint16_t pid, hid_ident *out)
{
    static dev_hid list[DEV_MAX];
    int n = dev_hid_list(list, DEV_MAX), i;
    uint16_t count = 0;
    for (i = 0; i < n && count < 100; i++) {
        hid_ident *h = &out[count];
        if (list[i].vid != vid || list[i].pid != pid) continue;
        h->vid = vid;
        h->pid = pid;
        widen(h->path, list[i].name);
        widen(h->manufacturer, list[i].manufacturer);
        widen(h->product, list[i].product);
        widen(h->serial, list[i].serial);
        count++;
    }
    return count;
}

/* A missing card.bin is created erased (all 0xFF). */
static void create_card(const char *dev)
{
    long size = (long)SECTORS * SECTOR;
    char *mem = malloc(size);
    memset(mem, 0xFF, size);
    dev_write(dev, "card.bin", mem, size);
    free(mem);
}

uint32_t Kbus_u32Open(const char *path, uint32_t comType)
{
    int first = comType == COMTYPE_HID ? NCOM : 0, last = comType == COMTYPE_HID ? NCOM + NHID : NCOM, i;
    if (!path[0] || strlen(path) >= DEV_TEXT || !dev_has(path, NULL)) return HANDLE_INVALID;
    for (i = first; i < last && conns[i].used; i++)
        ;
    if (i == last) return HANDLE_INVALID;
    if (comType == COMTYPE_HID && !dev_has(path, "card.bin")) create_card(path);
    memset(&conns[i], 0, sizeof conns[i]);
    conns[i].used = 1;
    strcpy(conns[i].dev, path);
    return i < NCOM ? (uint32_t)i : (uint32_t)(100 + i - NCOM);
}

void Kbus_Close(uint32_t handle)
{
    conn *c = find(handle);
    if (c) c->used = 0;
}

uint32_t Kbus_u32SetKbusTimeout(uint32_t handle, uint16_t ms)
{
    conn *c = find(handle);
    if (!c) return KBUS_ERROR_INVALID_DEVICE;
    c->timeout = ms;
    return KBUS_SUCCESS;
}

uint32_t Kbus_u32SetBaudrate(uint32_t handle, uint32_t baud)
{
    conn *c = find(handle);
    if (!c) return KBUS_ERROR_INVALID_DEVICE;
    c->baud = baud;
    return KBUS_SUCCESS;
}

/* 80 bytes of ident_P_T_A.bin, or the one byte 0x04 when the file is missing. */
static long ident(const char *dev, int p, int t, int a, uint8_t *rep)
{
    char name[40];
    long n;
    sprintf(name, "ident_%d_%d_%d.bin", p, t, a);
    n = dev_read(dev, name, rep, 80);
    if (n < 0) {
        rep[0] = 0x04;
        n = 1;
    }
    return n;
}

/* Slot 32: 1 ReadPage, 2 WritePage (ANDed in, as flash only clears bits), 3 EraseSector. */
static uint32_t card(conn *c, uint16_t index, const uint8_t *in, uint16_t inLen, uint8_t *rep, long *n)
{
    uint8_t buf[SECTOR];
    char path[4096];
    uint32_t no;
    long len = (long)inLen - 4, i;
    FILE *f;
    if (index < 1 || index > 3) return KBUS_ERROR_UNKNOWN_SLOT_INDEX;
    if (inLen < 4) return KBUS_ERROR_INVALID_PARAMETER;
    no = le32(in);
    if (no >= (index == 3 ? SECTORS : SECTORS * 16u) || (index == 2 && len > PAGE)) return KBUS_ERROR_INVALID_PARAMETER;
    if (dev_path(path, sizeof path, c->dev, "card.bin") != 0 || !(f = fopen(path, "r+b"))) return KBUS_ERROR_INVALID_DEVICE;
    if (index == 1) {
        fseek(f, (long)no * PAGE, SEEK_SET);
        *n = (long)fread(rep, 1, PAGE, f);
    } else if (index == 2) {
        fseek(f, (long)no * PAGE, SEEK_SET);
        if (fread(buf, 1, PAGE, f) != PAGE) memset(buf, 0xFF, PAGE);
        for (i = 0; i < len; i++) buf[i] &= in[4 + i];
        fseek(f, (long)no * PAGE, SEEK_SET);
        fwrite(buf, 1, PAGE, f);
    } else {
        memset(buf, 0xFF, SECTOR);
        fseek(f, (long)no * SECTOR, SEEK_SET);
        fwrite(buf, 1, SECTOR, f);
    }
    fclose(f);
    return KBUS_SUCCESS;
}

static uint32_t command(conn *c, uint16_t slot, uint16_t index, uint16_t access, const uint8_t *in, uint16_t inLen,
                        uint8_t *rep, long *n)
{
    char name[40];
    if (slot == 240) {
        switch (index) {
        case 88: /* GotoBootloader */
        case 89: /* EndUpdate */
            return KBUS_SUCCESS;
        case 16: /* SelectPTA */
            if (inLen < 3) return KBUS_ERROR_INVALID_PARAMETER;
            memcpy(c->pta, in, 3);
            return KBUS_SUCCESS;
        case 17: /* UpdateInfo of the selected PTA */
            sprintf(name, "update_%d_%d_%d.bin", c->pta[0], c->pta[1], c->pta[2]);
            *n = dev_read(c->dev, name, rep, 80);
            if (*n >= 0) return KBUS_SUCCESS;
            *n = 0;
            return KBUS_ERROR_UNKNOWN_SLOT_INDEX;
        case 18: /* IdentBlockOfPDA; an empty ident file is a part that does not answer */
            if (inLen < 3) return KBUS_ERROR_INVALID_PARAMETER;
            *n = ident(c->dev, in[0], in[1], in[2], rep);
            return *n ? KBUS_SUCCESS : KBUS_ERROR_READ_FRAME_TIMEOUT;
        case 32: /* BootloaderIdentBlockOld */
            *n = ident(c->dev, 0, 0, 0, rep);
            return KBUS_SUCCESS;
        case 33: /* MainwareIdentBlockOld */
        case 0:  /* Ident */
            *n = ident(c->dev, 0, 0, 1, rep);
            return KBUS_SUCCESS;
        }
    } else if (slot == 1 && index == 0) {
        return KBUS_SUCCESS;
    } else if (slot == 1 && index == 200) { /* baud rate */
        if (access == 0) {
            for (*n = 0; *n < 4; (*n)++) rep[*n] = (uint8_t)(c->baud >> (8 * *n));
        } else {
            if (inLen < 4) return KBUS_ERROR_INVALID_PARAMETER;
            c->baud = le32(in);
        }
        return KBUS_SUCCESS;
    } else if (slot == 32 && dev_has(c->dev, "card.bin")) {
        return card(c, index, in, inLen, rep, n);
    }
    return KBUS_ERROR_UNKNOWN_SLOT_INDEX;
}

/* access: 0 read, 1 write, 0x35 custom write (taken as a write). */
uint32_t Kbus_u32Command(uint32_t handle, uint16_t address, uint16_t slot, uint16_t index, uint16_t access,
                         const uint8_t *dataIn, uint16_t inLen, uint8_t *dataOut, uint16_t outMax, uint8_t *received)
{
    uint8_t rep[PAGE];
    long n = 0;
    uint32_t rc;
    conn *c = find(handle);
    (void)address;
    received[0] = received[1] = 0;
    if (!c || !dev_has(c->dev, NULL)) return KBUS_ERROR_INVALID_DEVICE;
    if (!dev_answers(c->dev)) return KBUS_ERROR_READ_FRAME_TIMEOUT;
    rc = command(c, slot, index, access, dataIn, inLen, rep, &n);
    if (rc != KBUS_SUCCESS) return rc;
    if (n > outMax) return KBUS_ERROR_BUFFER_TO_SMALL;
    memcpy(dataOut, rep, n);
    received[0] = (uint8_t)n;
    received[1] = (uint8_t)(n >> 8);
    return KBUS_SUCCESS;
}
