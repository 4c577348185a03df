/* Device-folder helper shared by the kbus.dll and KbusFlasher.dll stand-ins. Devices are
   folders under $VALTELIN_DEVICES; see devfolder.h. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "devfolder.h"

int dev_path(char *out, size_t size, const char *dev, const char *file)
{
    const char *root = getenv("VALTELIN_DEVICES");
    if (!root || !root[0]) return -1;
    snprintf(out, size, "%s/%s/%s", root, dev, file ? file : "");
    return 0;
}

int dev_has(const char *dev, const char *file)
{
    char path[4096];
    struct stat st;
    return dev_path(path, sizeof path, dev, file) == 0 && stat(path, &st) == 0;
}

int dev_answers(const char *dev)
{
    char path[4096];
    struct dirent *e;
    DIR *d;
    int found = 0;
    if (dev_path(path, sizeof path, dev, NULL) != 0 || !(d = opendir(path))) return 0;
    while (!found && (e = readdir(d))) {
        size_t n = strlen(e->d_name);
        found = strcmp(e->d_name, "card.bin") == 0
            || (strncmp(e->d_name, "ident_", 6) == 0 && n > 10 && strcmp(e->d_name + n - 4, ".bin") == 0);
    }
    closedir(d);
    return found;
}

/* Numbers in hid.txt: hex with 0x, else decimal. */
static uint16_t number(const char *s)
{
    return (uint16_t)strtoul(s, NULL, (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) ? 16 : 10);
}

static void read_hid_txt(dev_hid *h)
{
    char path[4096], line[512];
    FILE *f;
    if (dev_path(path, sizeof path, h->name, "hid.txt") != 0 || !(f = fopen(path, "r"))) return;
    while (fgets(line, sizeof line, f)) {
        char *v = strchr(line, '=');
        line[strcspn(line, "\r\n")] = 0;
        if (!v) continue;
        *v++ = 0;
        if (strcmp(line, "vid") == 0) h->vid = number(v);
        else if (strcmp(line, "pid") == 0) h->pid = number(v);
        else if (strcmp(line, "manufacturer") == 0) snprintf(h->manufacturer, DEV_TEXT, "%s", v);
        else if (strcmp(line, "product") == 0) snprintf(h->product, DEV_TEXT, "%s", v);
        else if (strcmp(line, "serial") == 0) snprintf(h->serial, DEV_TEXT, "%s", v);
    }
    fclose(f);
}

static int by_name(const void *a, const void *b)
{
    return strcmp(((const dev_hid *)a)->name, ((const dev_hid *)b)->name);
}

int dev_hid_list(dev_hid *out, int max)
{
    char path[4096];
    struct dirent *e;
    DIR *d;
    int n = 0;
    if (dev_path(path, sizeof path, "", NULL) != 0 || !(d = opendir(path))) return 0;
    while (n < max && (e = readdir(d))) {
        if (e->d_name[0] == '.' || strlen(e->d_name) >= DEV_TEXT || !dev_has(e->d_name, "hid.txt")) continue;
        memset(&out[n], 0, sizeof out[n]);
        strcpy(out[n].name, e->d_name);
        read_hid_txt(&out[n]);
        n++;
    }
    closedir(d);
    qsort(out, n, sizeof out[0], by_name);
    return n;
}

long dev_read(const char *dev, const char *file, void *buf, long max)
{
    char path[4096];
    FILE *f;
    long n;
    if (dev_path(path, sizeof path, dev, file) != 0 || !(f = fopen(path, "rb"))) return -1;
    n = (long)fread(buf, 1, max, f);
    fclose(f);
    return n;
}

int dev_write(const char *dev, const char *file, const void *buf, long n)
{
    char path[4096];
    FILE *f;
    int ok;
    if (dev_path(path, sizeof path, dev, file) != 0 || !(f = fopen(path, "wb"))) return -1;
    ok = fwrite(buf, 1, n, f) == (size_t)n;
    if (fclose(f) != 0) ok = 0;
    return ok ? 0 : -1;
}
