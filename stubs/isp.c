/* Stand-in for the chip's ISP library AtJniIsp.dll on machines without the pad: the
   isp* functions that FWUpgrade.doDFU calls, working on the boot loader and the flash
   of the simulated pad in $DEVICE_STANDIN_DIR (files usb and flash). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define FLASH_BASE 0x80000000u
#define FLASH_SIZE 0x80000L /* AT32UC3A0512: 512 KiB */
#define BOOT_LOADER "USB\\VID_03EB&PID_2FF8\\"
#define PAD "USB\\VID_04DF&PID_0038\\"

/* ispGetLastError codes */
enum { NO_ERROR, ERR_DEVICE, ERR_HARDWARE, ERR_NO_BOOT_LOADER, ERR_MEMORY, ERR_FILE, ERR_NOT_ELF, ERR_SEGMENT, ERR_FLASH, ERR_VERIFY };

static unsigned char buffer[FLASH_SIZE];
static long lo = -1, hi = -1; /* first and last flash offset loaded into the buffer */
static int port_open, last_error;
static volatile int percent;
static char result[32];

static int fail(int error) { last_error = error; return 0; }

static FILE *pad_file(const char *name, const char *mode)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", getenv("DEVICE_STANDIN_DIR") ? getenv("DEVICE_STANDIN_DIR") : "", name);
    return fopen(path, mode);
}

/* Reads the usb file; with from and to, changes the first line that starts with from. */
static int usb_find(const char *from, const char *to)
{
    char bus[65536], *line;
    FILE *f = pad_file("usb", "rb");
    size_t n = f ? fread(bus, 1, sizeof bus - 1, f) : 0;
    if (f) fclose(f);
    bus[n] = 0;
    for (line = bus; *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : line + strlen(line))
        if (strncasecmp(line, from, strlen(from)) == 0) {
            if (to && (f = pad_file("usb", "wb"))) {
                memcpy(line, to, strlen(to)); /* the two IDs are of one length */
                fwrite(bus, 1, n, f);
                fclose(f);
            }
            return 1;
        }
    return 0;
}

static int erase(void)
{
    FILE *f = pad_file("flash", "wb");
    if (!f) return fail(ERR_FLASH);
    for (long i = 0; i < FLASH_SIZE; i++) fputc(0xFF, f);
    fclose(f);
    return 1;
}

int ispInit(void) { port_open = 0; last_error = NO_ERROR; percent = 0; return 1; }
int ispSelectDevice(const char *name) { return strcmp(name, "AT32UC3A0512") == 0 ? 1 : fail(ERR_DEVICE); }
int ispSelectCommHardware(int hw) { return hw == 2 /* USB_PORT */ ? 1 : fail(ERR_HARDWARE); }
int ispOpenUsbPort(void) { return (port_open = usb_find(BOOT_LOADER, NULL)) ? 1 : fail(ERR_NO_BOOT_LOADER); }
int ispSelectMemory(int memory) { return port_open && memory == 0 /* flash */ ? 1 : fail(ERR_MEMORY); }
int ispGetTaskCompletionPercent(void) { return percent; }
int ispGetLastError(void) { return last_error; }
const char *ispGetLastResult(void) { return result; }
int ispGetBufferAddrLo(void) { snprintf(result, sizeof result, "%lX", lo); return lo >= 0; }
int ispGetBufferAddrHi(void) { snprintf(result, sizeof result, "%lX", hi); return hi >= 0; }
void ispExit(void) { port_open = 0; }

static unsigned long be(const unsigned char *p, int size)
{
    unsigned long v = 0;
    while (size--) v = v << 8 | *p++;
    return v;
}

/* Loads the PT_LOAD segments of a big-endian ELF32 file into the buffer by address. */
int ispParseElfFile(const char *name)
{
    static unsigned char elf[2 * FLASH_SIZE];
    char path[4096], *c;
    FILE *f;
    size_t size;
    snprintf(path, sizeof path, "%s", name);
    for (c = path; *c; c++) if (*c == '\\') *c = '/';
    if (!(f = fopen(path, "rb"))) return fail(ERR_FILE);
    size = fread(elf, 1, sizeof elf, f);
    fclose(f);
    if (size < 52 || memcmp(elf, "\177ELF\1\2", 6) != 0) return fail(ERR_NOT_ELF);
    memset(buffer, 0xFF, sizeof buffer);
    lo = hi = -1;
    for (unsigned long i = 0, ph = be(elf + 28, 4); i < be(elf + 44, 2); i++, ph += be(elf + 42, 2)) {
        if (ph + 32 > size) return fail(ERR_NOT_ELF);
        unsigned char *p = elf + ph;
        unsigned long offset = be(p + 4, 4), addr = be(p + 12, 4) - FLASH_BASE, length = be(p + 16, 4);
        if (be(p, 4) != 1 /* PT_LOAD */ || length == 0) continue;
        if (be(p + 12, 4) < FLASH_BASE || addr + length > FLASH_SIZE || offset + length > size) return fail(ERR_SEGMENT);
        memcpy(buffer + addr, elf + offset, length);
        if (lo < 0 || (long)addr < lo) lo = addr;
        if ((long)(addr + length - 1) > hi) hi = addr + length - 1;
    }
    return lo >= 0 ? 1 : fail(ERR_SEGMENT);
}

int ispEraseDevice(void) { return port_open ? erase() : fail(ERR_FLASH); }

/* Programs (or, with verify, compares) the buffer's bytes from first to last in a hundred steps. */
static int flash_task(long first, long last, int verify)
{
    static unsigned char chunk[FLASH_SIZE];
    long step = (last - first) / 100 + 1, at, n;
    FILE *f;
    percent = 0;
    if (!port_open || first < 0 || last >= FLASH_SIZE || first > last) return fail(ERR_FLASH);
    if (!(f = pad_file("flash", "r+b")) && !(erase() && (f = pad_file("flash", "r+b")))) return fail(ERR_FLASH);
    for (at = first; at <= last; at += n) {
        n = last - at + 1 < step ? last - at + 1 : step;
        fseek(f, at, SEEK_SET);
        if (!verify) fwrite(buffer + at, 1, n, f);
        else if (fread(chunk, 1, n, f) != (size_t)n || memcmp(chunk, buffer + at, n) != 0) {
            fclose(f);
            return fail(ERR_VERIFY);
        }
        percent = (int)((at + n - first) * 100 / (last - first + 1));
        usleep(20000);
    }
    fclose(f);
    return 1;
}

int ispProgramDevice(void) { return flash_task(lo, hi, 0); }
int ispVerifyDevice(unsigned int addr_lo, unsigned int addr_hi) { return flash_task(addr_lo, addr_hi, 1); }

/* Starts the application: the boot loader leaves the bus and the pad comes back. */
int ispEnterAppliMode(int reset_pulse, unsigned int address)
{
    (void)reset_pulse, (void)address;
    return port_open && usb_find(BOOT_LOADER, PAD) ? 1 : fail(ERR_NO_BOOT_LOADER);
}
