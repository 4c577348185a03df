/* Device-folder helper shared by the kbus.dll and KbusFlasher.dll stand-ins. Devices are
   folders: each subfolder of $VALTELIN_DEVICES is one device and its name is the device path.
   Without VALTELIN_DEVICES no devices exist. */
#ifndef DEVFOLDER_H
#define DEVFOLDER_H

#include <stddef.h>
#include <stdint.h>

#define DEV_MAX 256   /* most HID folders listed */
#define DEV_TEXT 128  /* room for a folder name or a hid.txt value, terminator included */

/* One folder with hid.txt. */
typedef struct {
    char name[DEV_TEXT];
    uint16_t vid, pid;
    char manufacturer[DEV_TEXT], product[DEV_TEXT], serial[DEV_TEXT];
} dev_hid;

/* Builds root/dev/file (root/dev/ for file NULL); -1 when VALTELIN_DEVICES is unset. */
int dev_path(char *out, size_t size, const char *dev, const char *file);
/* 1 when the file (or, for file NULL, the folder itself) exists. */
int dev_has(const char *dev, const char *file);
/* 1 when the folder holds an ident_*.bin or card.bin, so the device answers. */
int dev_answers(const char *dev);
/* The folders holding hid.txt, sorted by name; returns the count (at most max). */
int dev_hid_list(dev_hid *out, int max);
/* Reads up to max bytes of a file; returns the count, -1 when it cannot be opened. */
long dev_read(const char *dev, const char *file, void *buf, long max);
/* Creates or replaces a file; 0 on success, -1 on failure. */
int dev_write(const char *dev, const char *file, const void *buf, long n);

#endif
