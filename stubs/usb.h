/* Stand-in for Windows' USB stack: the simulated USB devices behind setupapi.dll, kernel32.dll and
   winusb.dll (winapi.c). Each device has descriptors, bulk pipes and the handlers that compute its
   answers. Not part of the library; never built or loaded on Windows. */
#ifndef USB_H
#define USB_H
#include <stdint.h>

#define GUID_USB_DEVICE "{a5dcbf10-6530-11d2-901f-00c04fb951ed}"

typedef struct __attribute__((packed)) {
	uint8_t RequestType, Request;
	uint16_t Value, Index, Length;
} WINUSB_SETUP_PACKET;

typedef struct usb_message usb_message;
typedef struct usb_device usb_device;

struct usb_device {
	const char *guid;          /* its own interface class, besides GUID_USB_DEVICE */
	uint16_t vid, pid, bcd;
	const char *manufacturer, *product, *serial;
	uint8_t if_class, if_subclass;
	uint8_t pipes[4];          /* bulk pipes, 0 ends the list */
	uint16_t packet_size;
	/* a transfer on a bulk-out pipe; the answers go to usb_reply */
	void (*bulk_out)(usb_device *dev, uint8_t pipe, const uint8_t *data, uint32_t len);
	/* a control transfer; returns 0 where the device stalls */
	int (*control)(usb_device *dev, WINUSB_SETUP_PACKET setup, uint8_t *data, uint32_t *len);
	void (*opened)(usb_device *dev);
	void *state;
	usb_message *queue;
};

/* Queues an answer on a bulk-in pipe, readable from time ready_us on. */
void usb_reply(usb_device *dev, uint8_t pipe, const void *data, uint32_t len, int64_t ready_us);

extern usb_device *usb_devices[];
#endif
