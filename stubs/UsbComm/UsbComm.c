/*
 * Stand-in for the USB stick and its native UsbComm.dll, which can't be had on these machines.
 * Built as UsbComm.dll.so so that the unchanged [DllImport("UsbComm.dll")] loads it on Linux.
 * It holds one stick (VID 0x0640) whose state lasts as long as the process that loaded it. The
 * stick powers up running its application firmware (PID 0x0A10); "start updater" (0x01 0x99)
 * makes it re-enumerate as its updater bootloader (PID 0x0081), which keeps the flash
 * 0x0C000000..0x0C03FFFF in memory (erased value 0x00) and erases, programs and checks it as
 * XmcCommander asks; "reset" (0x01 0x40) brings the application back. Frames are 64 bytes.
 *
 * The application firmware runs LIN and UART schedules of frames on a simulated target: each
 * publisher frame goes to the target's bootstrap loader as a command, and each subscriber frame
 * receives the target's answer (0x55 for success, else an error code; 0xF7 where the target said
 * nothing). The target has 64 KiB of NVM at 0x11000000 (erased value 0xFF), 3 KiB of RAM at
 * 0x18000000 and eight 128-byte 100TP pages, and obeys the commands that the library's
 * BslNormalLin, BslFastLin and BslUart build. A command whose address lies outside its memory is
 * answered 0xFC; frames it does not know are passed over.
 */
#include <stdint.h>
#include <stddef.h>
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

/* version: major, minor, 16-bit build and the build date */
static void version_answer(void)
{
    answer(0x11, 0x55);
    reply[2] = FW_MAJOR;
    reply[3] = FW_MINOR;
    reply[4] = (uint8_t)(FW_BUILD >> 8);
    reply[5] = (uint8_t)FW_BUILD;
    memcpy(reply + 6, FW_DATE, sizeof FW_DATE);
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
    case 0x0110:
        version_answer();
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

/* ---- the simulated target's bootstrap loader ---- */

#define NVM_BASE 0x11000000u
#define NVM_SIZE 0x10000u
#define RAM_BASE 0x18000000u
#define RAM_SIZE 0xC00u
#define TP_PAGES 8
#define TP_SIZE 128
#define BSL_ACK 0x55
#define BSL_ADDRESS_ERROR 0xFC
#define BSL_DATA_BLOCK_ERROR 0xF6
#define BSL_NO_ANSWER 0xF7

static int target_powered;
static int bsl_active;
static uint8_t nvm[NVM_SIZE];
static uint8_t ram[RAM_SIZE];
static uint8_t tp[TP_PAGES][TP_SIZE];
static uint8_t protection_level;
static uint8_t password[5];

static uint8_t response[1 + TP_SIZE];
static int response_length;

/* an open download: UART streams write each data frame at once, LIN collects a 128-byte block */
static uint8_t *stream_base;
static uint32_t stream_size, stream_pos;
static int lin_block_open;
static uint8_t lin_block[128];
static int lin_block_fill;

static void respond(uint8_t code)
{
    response[0] = code;
    response_length = 1;
}

static void target_reset(void)
{
    if (!target_powered) {
        memset(nvm, 0xFF, NVM_SIZE);
        target_powered = 1;
    }
    bsl_active = 0;
    response_length = 0;
    stream_base = NULL;
    lin_block_open = 0;
}

/* opens a download at addr in the NVM (nvm_only) or in the NVM or RAM; false if outside */
static int open_download(uint32_t addr, int nvm_only)
{
    stream_base = NULL;
    lin_block_open = 0;
    if (addr >= NVM_BASE && addr - NVM_BASE < NVM_SIZE) {
        stream_base = nvm;
        stream_size = NVM_SIZE;
        stream_pos = addr - NVM_BASE;
    } else if (!nvm_only && addr >= RAM_BASE && addr - RAM_BASE < RAM_SIZE) {
        stream_base = ram;
        stream_size = RAM_SIZE;
        stream_pos = addr - RAM_BASE;
    }
    respond(stream_base ? BSL_ACK : BSL_ADDRESS_ERROR);
    return stream_base != NULL;
}

/* opens a LIN download of one 128-byte block at addr */
static void open_block(uint32_t addr, int nvm_only)
{
    if (open_download(addr, nvm_only) && stream_pos + 128 <= stream_size) {
        lin_block_open = 1;
        lin_block_fill = 0;
    } else {
        stream_base = NULL;
        respond(BSL_ADDRESS_ERROR);
    }
}

static void erase(uint32_t addr, uint8_t kind)
{
    uint32_t size = kind == 0xC0 ? NVM_SIZE : kind == 0x40 ? 0x1000 : 0x80;
    if (kind == 0xC0)
        addr = NVM_BASE;
    addr &= ~(size - 1);
    if (addr < NVM_BASE || addr - NVM_BASE >= NVM_SIZE) {
        respond(BSL_ADDRESS_ERROR);
        return;
    }
    memset(nvm + (addr - NVM_BASE), 0xFF, size);
    respond(BSL_ACK);
}

static void read_page(const uint8_t *page)
{
    if (page == NULL) {
        respond(BSL_ADDRESS_ERROR);
        return;
    }
    respond(BSL_ACK);
    memcpy(response + 1, page, TP_SIZE);
    response_length = 1 + TP_SIZE;
}

/* a header frame: 0x00, command, address or parameters, mode */
static void header(const uint8_t *d)
{
    uint32_t address = get_be32(d + 2), address24 = address >> 8, offset;
    switch (d[1]) {
    case 0x04: /* erase: 0xC0 all, 0x40 the 4 KiB sector, 0x00 the 128-byte page at the address */
        if (d[6] == 0xC0 || d[6] == 0x40 || d[6] == 0x00)
            erase(address, d[6]);
        return;
    case 0x02: /* NVM download: UART stream (mode 0x82, 32-bit address) or LIN block of 21 frames */
        if (d[6] == 0x82)
            open_download(address, 1);
        else if (d[5] == 21)
            open_block(NVM_BASE | address24, 1);
        return;
    case 0x00: /* RAM download (LIN block or 16-bit offset and length) or 100TP page (mode 0xF0) */
        if (d[6] == 0xF0) {
            stream_base = d[5] > 0x10 && d[5] <= 0x10 + TP_PAGES ? tp[d[5] - 0x11] : NULL;
            stream_size = TP_SIZE;
            stream_pos = 0;
            lin_block_open = 0;
            respond(stream_base ? BSL_ACK : BSL_ADDRESS_ERROR);
        } else if (d[5] == 21) {
            open_block(RAM_BASE | address24, 0);
        } else if (d[4] != 0 && (!open_download(RAM_BASE + (uint32_t)(d[2] << 8 | d[3]), 0) || stream_pos + d[4] > stream_size)) {
            stream_base = NULL;
            respond(BSL_ADDRESS_ERROR);
        }
        return;
    case 0x0A: /* read: NVM page by number (0xC0) or 100TP page 0x11..0x18 (0xF0) */
        offset = (uint32_t)(d[2] << 8 | d[3]) * 128;
        if (d[6] == 0xC0)
            read_page(offset < NVM_SIZE ? nvm + offset : NULL);
        else if (d[6] == 0xF0)
            read_page(d[5] > 0x10 && d[5] <= 0x10 + TP_PAGES ? tp[d[5] - 0x11] : NULL);
        return;
    case 0x01: /* run in RAM */
    case 0x03: /* run in NVM: the application starts and the bootstrap loader is left */
        respond(BSL_ACK);
        bsl_active = 0;
        return;
    case 0x06: /* protection level */
        protection_level = d[2];
        respond(BSL_ACK);
        return;
    case 0x89: /* password: bytes 2..5 and a packed byte 6 */
        memcpy(password, d + 2, sizeof password);
        respond(BSL_ACK);
        return;
    default:
        return;
    }
}

/* a data frame (0x01 and its bytes) of the open download */
static void data(const uint8_t *d, int n)
{
    if (lin_block_open) {
        if (lin_block_fill + n <= 126) {
            memcpy(lin_block + lin_block_fill, d, (size_t)n);
            lin_block_fill += n;
        }
        return;
    }
    if (stream_base == NULL) {
        respond(BSL_DATA_BLOCK_ERROR);
        return;
    }
    if (stream_pos + (uint32_t)n > stream_size) {
        respond(BSL_ADDRESS_ERROR);
        return;
    }
    memcpy(stream_base + stream_pos, d, (size_t)n);
    stream_pos += (uint32_t)n;
    respond(BSL_ACK);
}

/* end of transmission: a LIN block gets its last two bytes and is written; a stream ends */
static void end_of_transmission(const uint8_t *d, int n)
{
    if (lin_block_open) {
        lin_block_open = 0;
        if (lin_block_fill != 126 || n < 4) {
            respond(BSL_DATA_BLOCK_ERROR);
            return;
        }
        lin_block[126] = d[2];
        lin_block[127] = d[3];
        memcpy(stream_base + stream_pos, lin_block, 128);
    }
    stream_base = NULL;
    respond(BSL_ACK);
}

static void target_frame(const uint8_t *d, int n)
{
    if (!target_powered)
        target_reset();
    /* entering the bootstrap loader: UART sync byte, LIN request, or the switch to fast LIN */
    if ((n == 1 && d[0] == 0x80) || (n >= 7 && d[0] == 0x00 && ((d[1] == 0x0A && d[6] == 0x00) || (d[1] == 0x02 && d[6] == 0x01)))) {
        bsl_active = 1;
        stream_base = NULL;
        lin_block_open = 0;
        respond(BSL_ACK);
        return;
    }
    if (!bsl_active || n < 1)
        return;
    if (d[0] == 0x00 && n >= 7)
        header(d);
    else if (d[0] == 0x01)
        data(d + 1, n - 1);
    else if (d[0] == 0x02)
        end_of_transmission(d, n);
}

/* a subscriber frame receives the target's answer, cut or padded with zeros to its length */
static void target_answer(uint8_t *dst, int length)
{
    memset(dst, 0, (size_t)length);
    if (response_length == 0)
        dst[0] = BSL_NO_ANSWER;
    else
        memcpy(dst, response, (size_t)(response_length < length ? response_length : length));
    response_length = 0;
}

/* ---- the stick's application firmware: configuration and schedules ---- */

#define MAX_LIN_FRAMES 60
#define MAX_UART_FRAMES 128
#define SCHEDULE_NOT_STARTED 0
#define SCHEDULE_SUCCESSFUL 2
#define REFUSED 0x40

struct lin_frame { uint8_t descriptor; uint8_t data[7]; };
struct uart_frame { uint8_t descriptor[3]; uint8_t data[256]; };

static uint8_t protocol, delay_table[8];
static uint32_t baudrate;
static struct lin_frame lin[MAX_LIN_FRAMES];
static int lin_count;
static uint8_t lin_state;
static struct uart_frame uart[MAX_UART_FRAMES];
static int uart_count;
static uint8_t uart_state;

/* bytes a UART frame carries: a publisher's sent length, a subscriber's answer length */
static int uart_length(int i)
{
    return uart[i].descriptor[0] & 0x80 ? uart[i].descriptor[2] : uart[i].descriptor[1];
}

static void run_lin_frame(int i)
{
    uint8_t descriptor = lin[i].descriptor;
    if (descriptor & 0x80)
        target_answer(lin[i].data, 7);
    else if (descriptor & 0x10)
        target_reset();
    else if (!(descriptor & 0x20)) /* the fast-LIN switch is the stick's own */
        target_frame(lin[i].data, 7);
}

static void run_uart_schedule(void)
{
    for (int i = 0; i < uart_count; i++) {
        if (uart[i].descriptor[0] & 0x80)
            target_answer(uart[i].data, uart_length(i));
        else if ((uart[i].descriptor[0] & 0x70) == 0x10)
            target_reset();
        else
            target_frame(uart[i].data, uart_length(i));
    }
    uart_state = SCHEDULE_SUCCESSFUL;
}

static void lin_command(const uint8_t *f)
{
    int count = f[2];
    switch (f[1]) {
    case 0x10: /* init: count and a descriptor byte a frame */
        if (count > MAX_LIN_FRAMES)
            break;
        memset(lin, 0, sizeof lin);
        for (int i = 0; i < count; i++)
            lin[i].descriptor = f[3 + i];
        lin_count = count;
        lin_state = SCHEDULE_NOT_STARTED;
        answer(0x11, 0x55);
        return;
    case 0x12: /* set data: count, start, 7 bytes a frame */
        if (count > 8 || f[3] + count > lin_count)
            break;
        for (int i = 0; i < count; i++)
            memcpy(lin[f[3] + i].data, f + 4 + 7 * i, 7);
        answer(0x11, 0x55);
        return;
    case 0x13: /* get: count and indices, answered with the count and 7 bytes a frame */
        if (count > 8)
            break;
        for (int i = 0; i < count; i++)
            if (f[3 + i] >= lin_count)
                count = 0;
        answer(0x11, 0x55);
        reply[2] = (uint8_t)count;
        for (int i = 0; i < count; i++)
            memcpy(reply + 3 + 7 * i, lin[f[3 + i]].data, 7);
        return;
    case 0x14: /* start */
        for (int i = 0; i < lin_count; i++)
            run_lin_frame(i);
        lin_state = SCHEDULE_SUCCESSFUL;
        answer(0x11, 0x55);
        return;
    case 0x16: /* a single frame */
        if (f[2] >= lin_count)
            break;
        run_lin_frame(f[2]);
        answer(0x11, 0x55);
        return;
    case 0x15: /* stop */
        answer(0x11, 0x55);
        return;
    }
    answer(0x11, REFUSED);
}

static void uart_command(const uint8_t *f)
{
    int start = f[2], count = f[3], index = f[2], length = 0;
    switch (f[1]) {
    case 0x20: /* init: count */
        if (f[2] > MAX_UART_FRAMES)
            break;
        uart_count = f[2];
        memset(uart, 0, sizeof(struct uart_frame) * (size_t)uart_count);
        uart_state = SCHEDULE_NOT_STARTED;
        answer(0x11, 0x55);
        return;
    case 0x21: /* add descriptors: start, count, 3 bytes a frame */
        if (count > 20 || start + count > uart_count)
            break;
        for (int i = 0; i < count; i++)
            memcpy(uart[start + i].descriptor, f + 4 + 3 * i, 3);
        answer(0x11, 0x55);
        return;
    case 0x22: /* set data: count, start, the frames' bytes one after another */
        start = f[3];
        count = f[2];
        if (start + count > uart_count)
            break;
        for (int i = start; i < start + count; i++)
            length += uart_length(i);
        if (length > FRAME - 4)
            break;
        for (int i = start, at = 4; i < start + count; at += uart_length(i), i++)
            memcpy(uart[i].data, f + at, (size_t)uart_length(i));
        answer(0x11, 0x55);
        return;
    case 0x23: { /* get: count and indices, answered with the byte count and as many answers as fit */
        uint8_t ids[FRAME];
        memcpy(ids, f + 3, FRAME - 3);
        answer(0x11, 0x55);
        for (int i = 0; i < f[2] && i < FRAME - 3; i++) {
            if (ids[i] >= MAX_UART_FRAMES || length + uart_length(ids[i]) > FRAME - 3)
                break;
            memcpy(reply + 3 + length, uart[ids[i]].data, (size_t)uart_length(ids[i]));
            length += uart_length(ids[i]);
        }
        reply[2] = (uint8_t)length;
        return;
    }
    case 0x24: /* start */
        run_uart_schedule();
        answer(0x11, 0x55);
        return;
    case 0x25: /* stop */
        answer(0x11, 0x55);
        return;
    case 0x26: /* long set: index, offset, length, bytes */
        if (index >= MAX_UART_FRAMES || f[3] + f[4] > 256 || f[4] > FRAME - 5)
            break;
        memcpy(uart[index].data + f[3], f + 5, f[4]);
        answer(0x11, 0x55);
        return;
    case 0x27: /* long get: the first 60 bytes of the frame */
        if (index >= MAX_UART_FRAMES)
            break;
        answer(0x11, 0x55);
        memcpy(reply + 2, uart[index].data, 60);
        return;
    case 0x30: /* schedule state of LIN (1) or UART (2) */
        answer(0x11, 0x55);
        reply[2] = f[2] == 1 ? lin_state : uart_state;
        return;
    }
    answer(0x11, REFUSED);
}

static void application_command(const uint8_t *f)
{
    switch (f[0] << 8 | f[1]) {
    case 0x0102: /* configure: NAD, protocol, baud rate (LSB first), power-off flag */
        if (f[3] < 1 || f[3] > 3) {
            answer(0x11, REFUSED);
            return;
        }
        protocol = f[3];
        baudrate = f[4] | f[5] << 8 | f[6] << 16 | (uint32_t)f[7] << 24;
        answer(0x11, 0x55);
        return;
    case 0x0103: /* delay table */
        memcpy(delay_table, f + 2, 8);
        answer(0x11, 0x55);
        return;
    case 0x0110:
        version_answer();
        return;
    case 0x0199: /* start updater */
        current_pid = PID_UPDATER;
        answer(0x11, 0x55);
        return;
    case 0x2701: /* long get follow-ups: bytes 60..119 and 120..128 */
    case 0x2702:
        if (f[2] >= MAX_UART_FRAMES) {
            answer(0x11, REFUSED);
            return;
        }
        answer(0x11, 0x55);
        memcpy(reply + 2, uart[f[2]].data + (f[1] == 1 ? 60 : 120), f[1] == 1 ? 60 : 9);
        return;
    }
    if (f[0] == 0x03 && f[1] >= 0x10 && f[1] < 0x20)
        lin_command(f);
    else if (f[0] == 0x03)
        uart_command(f);
    else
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
