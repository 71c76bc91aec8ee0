/* A stand-in for an Android phone on a USB bus: built by gcc into a libusb-1.0.so.0 that is loaded
 * first through LD_LIBRARY_PATH, in place of libusb-1.0 on machines with no USB bus and no phone.
 * It exports the libusb-1.0 functions that stubs/LibUsbDotNet calls, with libusb's signatures and
 * error numbers. The phone is vendor 0x18D1 on bus 1 and starts in normal mode (product 0x4EE8).
 * Vendor requests 0x33 (protocol, answers 2), 0x34 (identity string wIndex 0 to 5) and 0x35 (start)
 * switch it: it leaves the bus and comes back as product 0x2D01 at a new address, PHONE_SWITCH_DELAY_MS
 * milliseconds later. PHONE_PLUGGED=0 takes it off the bus; plugged in again it is back in normal mode.
 * PHONE_REFUSE=open refuses to open the phone, PHONE_REFUSE=start refuses the start request.
 * Each thing it receives is a line in the file PHONE_LOG names, else on standard output. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <time.h>

#define LIBUSB_ERROR_ACCESS -3
#define LIBUSB_ERROR_NO_DEVICE -4
#define LIBUSB_ERROR_NOT_FOUND -5
#define LIBUSB_ERROR_TIMEOUT -7
#define LIBUSB_ERROR_PIPE -9

struct libusb_device_descriptor
{
    uint8_t bLength, bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    uint16_t idVendor, idProduct, bcdDevice;
    uint8_t iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
};

typedef struct libusb_device { int address, product; } libusb_device;
typedef struct libusb_device_handle { int address; } libusb_device_handle;
typedef struct libusb_context libusb_context;

static int address;          /* 0 while the phone is off the bus */
static int last_address;
static int accessory;        /* 1 from the start on: product 0x2D01 */
static long long back_at = -1; /* when the phone comes back from the switch */

static long long now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000LL + now.tv_nsec / 1000000;
}

static void say(const char *format, ...)
{
    const char *path = getenv("PHONE_LOG");
    FILE *out = path ? fopen(path, "a") : stdout;
    va_list args;
    va_start(args, format);
    fputs("phone: ", out);
    vfprintf(out, format, args);
    fputc('\n', out);
    va_end(args);
    if (path) fclose(out); else fflush(out);
}

/* Reads the plug and the switch anew at each call. */
static void update(void)
{
    const char *plugged = getenv("PHONE_PLUGGED");
    if (plugged && strcmp(plugged, "0") == 0)
    {
        address = 0;
        accessory = 0;
        back_at = -1;
    }
    else if (back_at >= 0 && now_ms() >= back_at)
    {
        back_at = -1;
        address = ++last_address;
    }
    else if (address == 0 && back_at < 0)
    {
        accessory = 0;
        address = ++last_address;
    }
}

static int refused(const char *request)
{
    const char *refuse = getenv("PHONE_REFUSE");
    return refuse && strcmp(refuse, request) == 0;
}

static int gone(libusb_device_handle *handle)
{
    update();
    return handle->address != address;
}

int libusb_init(libusb_context **context)
{
    if (context) *context = (libusb_context *)&address;
    return 0;
}

void libusb_exit(libusb_context *context)
{
}

ssize_t libusb_get_device_list(libusb_context *context, libusb_device ***list)
{
    update();
    int count = address ? 1 : 0;
    *list = calloc(count + 1, sizeof(libusb_device *));
    if (count)
    {
        (*list)[0] = malloc(sizeof(libusb_device));
        (*list)[0]->address = address;
        (*list)[0]->product = accessory ? 0x2D01 : 0x4EE8;
    }
    return count;
}

void libusb_free_device_list(libusb_device **list, int unref_devices)
{
    if (!list) return;
    for (libusb_device **device = list; unref_devices && *device; device++) free(*device);
    free(list);
}

int libusb_get_device_descriptor(libusb_device *device, struct libusb_device_descriptor *descriptor)
{
    struct libusb_device_descriptor phone = { 18, 1, 0x0200, 0, 0, 0, 64, 0x18D1, device->product, 0x0100, 1, 2, 3, 1 };
    *descriptor = phone;
    return 0;
}

uint8_t libusb_get_bus_number(libusb_device *device)
{
    return 1;
}

uint8_t libusb_get_device_address(libusb_device *device)
{
    return device->address;
}

int libusb_open(libusb_device *device, libusb_device_handle **handle)
{
    update();
    if (device->address != address) return LIBUSB_ERROR_NO_DEVICE;
    if (refused("open")) return LIBUSB_ERROR_ACCESS;
    *handle = malloc(sizeof(libusb_device_handle));
    (*handle)->address = address;
    return 0;
}

void libusb_close(libusb_device_handle *handle)
{
    free(handle);
}

int libusb_set_configuration(libusb_device_handle *handle, int configuration)
{
    if (gone(handle)) return LIBUSB_ERROR_NO_DEVICE;
    return configuration == 1 ? 0 : LIBUSB_ERROR_NOT_FOUND;
}

int libusb_claim_interface(libusb_device_handle *handle, int interface_number)
{
    if (gone(handle)) return LIBUSB_ERROR_NO_DEVICE;
    return interface_number == 0 ? 0 : LIBUSB_ERROR_NOT_FOUND;
}

int libusb_release_interface(libusb_device_handle *handle, int interface_number)
{
    return libusb_claim_interface(handle, interface_number);
}

int libusb_control_transfer(libusb_device_handle *handle, uint8_t request_type, uint8_t request,
    uint16_t value, uint16_t index, unsigned char *data, uint16_t length, unsigned int timeout)
{
    if (gone(handle)) return LIBUSB_ERROR_NO_DEVICE;
    if (accessory) return LIBUSB_ERROR_PIPE;
    if (request_type == 0xC0 && request == 0x33 && length >= 2)
    {
        say("protocol query");
        data[0] = 2;
        data[1] = 0;
        return 2;
    }
    if (request_type == 0x40 && request == 0x34 && index <= 5)
    {
        say("string %d: %.*s", index, length, data);
        return length;
    }
    if (request_type == 0x40 && request == 0x35)
    {
        say("start");
        if (refused("start")) return LIBUSB_ERROR_PIPE;
        const char *delay = getenv("PHONE_SWITCH_DELAY_MS");
        address = 0;
        accessory = 1;
        back_at = now_ms() + (delay ? atoi(delay) : 0);
        return 0;
    }
    return LIBUSB_ERROR_PIPE;
}

int libusb_bulk_transfer(libusb_device_handle *handle, unsigned char endpoint, unsigned char *data,
    int length, int *transferred, unsigned int timeout)
{
    *transferred = 0;
    if (gone(handle)) return LIBUSB_ERROR_NO_DEVICE;
    if (!accessory || (endpoint != 0x01 && endpoint != 0x82)) return LIBUSB_ERROR_NOT_FOUND;
    if (endpoint == 0x82) return LIBUSB_ERROR_TIMEOUT;
    say("message: %.*s", length, data);
    *transferred = length;
    return 0;
}
