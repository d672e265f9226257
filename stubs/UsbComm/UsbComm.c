/*
 * Stand-in for the USB stick and its native UsbComm.dll, which can't be had on these machines.
 * Built as UsbComm.dll.so so that the unchanged [DllImport("UsbComm.dll")] loads it on Linux.
 * It holds one stick (VID 0x0640) whose state lasts as long as the process that loaded it. The
 * stick powers up running its application firmware (PID 0x0A10); "start updater" (0x01 0x99)
 * makes it re-enumerate as its updater bootloader (PID 0x0081), which keeps the flash
 * 0x0C000000..0x0C03FFFF in memory (erased value 0x00) and erases, programs and checks it as
 * XmcCommander asks; "reset" (0x01 0x40) brings the application back. Frames are 64 bytes.
 */
#include <stdint.h>
#include <string.h>

#define UC_SUCCESS 0x00u
#define UC_NODEVICE 0x01u
#define UC_RD_ERROR 0x02u
#define UC_WR_ERROR 0x03u
#define UC_EMPTY 0x11u

#define FRAME 64
#define STICK_VID 0x0640
#define PID_APPLICATION 0x0A10
#define PID_UPDATER 0x0081

#define FLASH_BASE 0x0C000000u
#define FLASH_SIZE 0x40000u
#define APP_START 0x0C004000u
#define SECTOR_SIZE 0x4000u
#define PAGE_SIZE 0x100u
#define CRC_HEADER 0x1Cu

#define FW_MAJOR 1
#define FW_MINOR 4
#define FW_BUILD 2
#define FW_DATE "2015-01-23"

static uint16_t current_pid = PID_APPLICATION;
static int opened;
static uint8_t reply[FRAME];
static int reply_ready;

static uint8_t flash[FLASH_SIZE];
static uint32_t page_address;
static uint8_t page[PAGE_SIZE];

static uint32_t get_be32(const uint8_t *p)
{
    return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3];
}

static void put_be32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)(v >> 24);
    p[1] = (uint8_t)(v >> 16);
    p[2] = (uint8_t)(v >> 8);
    p[3] = (uint8_t)v;
}

static void answer(uint8_t first, uint8_t second)
{
    memset(reply, 0, FRAME);
    reply[0] = first;
    reply[1] = second;
    reply_ready = 1;
}

static int in_flash(uint32_t start, uint32_t length)
{
    return start >= FLASH_BASE && length <= FLASH_SIZE && start - FLASH_BASE <= FLASH_SIZE - length;
}

/* CRC-32, polynomial 0x04C11DB7, MSB first, preset and final XOR 0xFFFFFFFF; the 16 header
 * bytes at 28..43 after start count as zero, since they hold the CRC itself. */
static uint32_t flash_crc(uint32_t start, uint32_t end)
{
    uint32_t crc = 0xFFFFFFFFu;
    for (uint32_t i = 0; start + i <= end; i++) {
        uint8_t b = (i >= CRC_HEADER && i < CRC_HEADER + 16) ? 0 : flash[start - FLASH_BASE + i];
        crc ^= (uint32_t)b << 24;
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 0x80000000u) ? (crc << 1) ^ 0x04C11DB7u : crc << 1;
    }
    return crc ^ 0xFFFFFFFFu;
}

static void updater_command(const uint8_t *f)
{
    uint16_t cmd = (uint16_t)(f[0] << 8 | f[1]);
    uint32_t a = get_be32(f + 2), b = get_be32(f + 6);

    switch (cmd) {
    case 0x0110: /* version */
        answer(0x11, 0x55);
        reply[2] = FW_MAJOR;
        reply[3] = FW_MINOR;
        reply[4] = (uint8_t)(FW_BUILD >> 8);
        reply[5] = (uint8_t)FW_BUILD;
        memcpy(reply + 6, FW_DATE, sizeof FW_DATE);
        return;
    case 0x0111: { /* memory settings; the header holds the CRC (LSB first) and end + 1 */
        uint32_t crc_at = APP_START + CRC_HEADER - FLASH_BASE;
        uint32_t reference = flash[crc_at] | flash[crc_at + 1] << 8 | flash[crc_at + 2] << 16 | (uint32_t)flash[crc_at + 3] << 24;
        uint32_t end = get_be32(flash + crc_at + 8) - 1;
        answer(0x11, 0);
        put_be32(reply + 1, FLASH_BASE);
        put_be32(reply + 5, APP_START);
        put_be32(reply + 9, FLASH_BASE + FLASH_SIZE - 1);
        put_be32(reply + 13, APP_START + CRC_HEADER);
        put_be32(reply + 17, reference);
        put_be32(reply + 21, end > APP_START && end < FLASH_BASE + FLASH_SIZE ? flash_crc(APP_START, end) : 0);
        return;
    }
    case 0x0101: /* erase every sector that start..start+length touches */
        if (b == 0 || a < APP_START || !in_flash(a, b)) {
            answer(0x11, 0x01);
            return;
        }
        for (uint32_t s = (a - FLASH_BASE) / SECTOR_SIZE; s <= (a - FLASH_BASE + b - 1) / SECTOR_SIZE; s++)
            memset(flash + s * SECTOR_SIZE, 0, SECTOR_SIZE);
        answer(0x11, 0x55);
        return;
    case 0x0102: /* program page: address, then four packets of 62 and one of 8 bytes */
        page_address = a;
        memset(page, 0, PAGE_SIZE);
        answer(0x11, 0x55);
        return;
    case 0x0201:
    case 0x0202:
    case 0x0203:
    case 0x0204:
        memcpy(page + (f[1] - 1) * 62, f + 2, 62);
        answer(0x11, 0x55);
        return;
    case 0x0301:
        memcpy(page + 4 * 62, f + 2, 8);
        if (page_address % PAGE_SIZE != 0 || page_address < APP_START || !in_flash(page_address, PAGE_SIZE)) {
            answer(0x11, 0x02);
            return;
        }
        memcpy(flash + page_address - FLASH_BASE, page, PAGE_SIZE);
        answer(0x11, 0x55);
        return;
    case 0x0103: { /* CRC over start..end, answered LSB first */
        uint32_t crc;
        if (b < a || !in_flash(a, b - a + 1)) {
            answer(0x11, 0x03);
            return;
        }
        crc = flash_crc(a, b);
        answer(0x03, (uint8_t)crc);
        reply[2] = (uint8_t)(crc >> 8);
        reply[3] = (uint8_t)(crc >> 16);
        reply[4] = (uint8_t)(crc >> 24);
        return;
    }
    case 0x0140: /* reset: the application runs again */
        current_pid = PID_APPLICATION;
        answer(0x11, 0x55);
        return;
    default: /* clear update flag and everything else */
        answer(0x11, 0x55);
        return;
    }
}

static void application_command(const uint8_t *f)
{
    if (f[0] == 0x01 && f[1] == 0x99) /* start updater */
        current_pid = PID_UPDATER;
    answer(0x11, 0x55);
}

uint32_t UC_Scan(uint16_t vid, uint16_t pid)
{
    return vid == STICK_VID && pid == current_pid ? 1 : 0;
}

uint32_t UC_Open(uint16_t vid, uint16_t pid, uint16_t ifNumber)
{
    (void)ifNumber;
    if (!UC_Scan(vid, pid))
        return UC_NODEVICE;
    opened = 1;
    reply_ready = 0;
    return UC_SUCCESS;
}

uint32_t UC_Close(void)
{
    opened = 0;
    return UC_SUCCESS;
}

void UC_Set(uint32_t flag)
{
    (void)flag;
}

uint32_t UC_Write(const uint8_t *frame)
{
    if (!opened)
        return UC_WR_ERROR;
    if (current_pid == PID_UPDATER)
        updater_command(frame);
    else
        application_command(frame);
    return UC_SUCCESS;
}

uint32_t UC_Read(uint8_t *frame)
{
    if (!opened)
        return UC_RD_ERROR;
    if (!reply_ready)
        return UC_EMPTY;
    memcpy(frame, reply, FRAME);
    reply_ready = 0;
    return UC_SUCCESS;
}
