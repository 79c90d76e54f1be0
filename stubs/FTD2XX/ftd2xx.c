/*
 * Stand-in for FTD2XX.dll, the USB driver of the comms box, which these machines lack.
 * The box's chip is a USB-serial bridge, so this drives a tty instead: the one named by
 * FTD2XX_DEVICE, reported as the only device, with the serial number in FTD2XX_SERIAL.
 * Only the calls DriverUSB makes are here, in the signatures it declares.
 */
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4, FT_INVALID_PARAMETER = 6 };
#define FT_OPEN_BY_DESCRIPTION 2
#define DEVICE_DESCRIPTION "Digital Dyno"

static const char *device(void)
{
    const char *path = getenv("FTD2XX_DEVICE");
    return (path != NULL && access(path, R_OK | W_OK) == 0) ? path : NULL;
}

/* A handle is the tty's descriptor + 1, so that 0 stays "not open". */
int FT_OpenEx(void *arg, unsigned int flags, unsigned int *handle)
{
    if (flags != FT_OPEN_BY_DESCRIPTION || strcmp((const char *)arg, DEVICE_DESCRIPTION) != 0)
        return FT_DEVICE_NOT_FOUND;
    if (device() == NULL)
        return FT_DEVICE_NOT_FOUND;
    int fd = open(device(), O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        return FT_DEVICE_NOT_FOUND;
    struct termios settings;
    if (tcgetattr(fd, &settings) == 0)
    {
        cfmakeraw(&settings);
        tcsetattr(fd, TCSANOW, &settings);
    }
    *handle = (unsigned int)fd + 1;
    return FT_OK;
}

int FT_Close(unsigned int handle)
{
    return close((int)handle - 1) == 0 ? FT_OK : FT_INVALID_HANDLE;
}

int FT_GetQueueStatus(unsigned int handle, unsigned int *amountInRxQueue)
{
    int waiting = 0;
    if (ioctl((int)handle - 1, FIONREAD, &waiting) != 0)
        return FT_IO_ERROR;
    *amountInRxQueue = (unsigned int)waiting;
    return FT_OK;
}

int FT_Read(unsigned int handle, void *buffer, unsigned int bytesToRead, unsigned int *bytesReturned)
{
    ssize_t n = read((int)handle - 1, buffer, bytesToRead);
    if (n < 0)
        return FT_IO_ERROR;
    *bytesReturned = (unsigned int)n;
    return FT_OK;
}

int FT_Write(unsigned int handle, void *buffer, unsigned int bytesToWrite, unsigned int *bytesWritten)
{
    ssize_t n = write((int)handle - 1, buffer, bytesToWrite);
    if (n < 0)
        return FT_IO_ERROR;
    *bytesWritten = (unsigned int)n;
    return FT_OK;
}

int FT_Purge(unsigned int handle, unsigned int mask)
{
    return tcflush((int)handle - 1, TCIOFLUSH) == 0 ? FT_OK : FT_IO_ERROR;
}

int FT_CreateDeviceInfoList(unsigned int *numberOfDevices)
{
    *numberOfDevices = device() != NULL ? 1 : 0;
    return FT_OK;
}

/* One 100-byte node: the serial number at 16..31, the description at 32..95. */
int FT_GetDeviceInfoList(unsigned char *nodes, unsigned int *numberOfDevices)
{
    const char *serial = getenv("FTD2XX_SERIAL");
    if (device() == NULL)
        return FT_DEVICE_NOT_FOUND;
    memset(nodes, 0, 100);
    strncpy((char *)nodes + 16, serial != NULL ? serial : "", 15);
    strncpy((char *)nodes + 32, DEVICE_DESCRIPTION, 63);
    *numberOfDevices = 1;
    return FT_OK;
}

/* Line settings: a pty has no baud rate, flow control or USB transfer sizes to set. */
int FT_ResetDevice(unsigned int handle) { return FT_OK; }
int FT_SetBaudRate(unsigned int handle, unsigned int baudRate) { return FT_OK; }
int FT_SetDataCharacteristics(unsigned int handle, unsigned char wordLength, unsigned char stopBits, unsigned char parity) { return FT_OK; }
int FT_SetFlowControl(unsigned int handle, unsigned short flowControl, unsigned char xon, unsigned char xoff) { return FT_OK; }
int FT_SetRts(unsigned int handle) { return FT_OK; }
int FT_SetTimeouts(unsigned int handle, unsigned int readTimeout, unsigned int writeTimeout) { return FT_OK; }
int FT_SetResetPipeRetryCount(unsigned int handle, unsigned int count) { return FT_OK; }
int FT_SetLatencyTimer(unsigned int handle, unsigned char timer) { return FT_OK; }
int FT_SetUSBParameters(unsigned int handle, unsigned int inTransferSize, unsigned int outTransferSize) { return FT_OK; }
