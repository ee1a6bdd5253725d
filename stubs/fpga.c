/* Stand-in for the FPGA board's debug core, not the device itself: 16 MiB of shared memory and
 * 256 one-byte registers, all zero at start, answering the links' debug requests (command byte,
 * then little-endian fields). The frame is done at once: it does no image processing. */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include "fpga.h"

#define MEM_SIZE (16u << 20)

static unsigned char mem[MEM_SIZE];
static unsigned char regs[256];

/* One line per request handled, so a run shows what the link sent. */
static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vprintf(format, args);
    va_end(args);
    fflush(stdout);
}

int fpga_handle(const unsigned char *req, int n, unsigned char *reply)
{
    unsigned addr, len;

    if (n < 2)
        return -1;
    reply[0] = req[0];
    switch (req[0]) {
    case 0x01: /* write addr(4) len(2) data */
    case 0x02: /* read addr(4) len(2) */
        if (n < 7)
            return -1;
        addr = req[1] | req[2] << 8 | req[3] << 16 | (unsigned)req[4] << 24;
        len = req[5] | req[6] << 8;
        if (addr > MEM_SIZE || len > MEM_SIZE - addr)
            return -1;
        if (req[0] == 0x02) {
            say("fpga: read memory addr %u len %u\n", addr, len);
            memcpy(reply + 1, mem + addr, len);
            reply[len + 1] = 0xff;
            return len + 2;
        }
        if (n < 7 + (int)len)
            return -1;
        say("fpga: write memory addr %u len %u\n", addr, len);
        memcpy(mem + addr, req + 7, len);
        break;
    case 0x03: /* pulse signal */
        say("fpga: pulse signal %u\n", req[1]);
        break;
    case 0x04: /* wait for signal */
        say("fpga: wait for signal %u\n", req[1]);
        break;
    case 0x05: /* write register value */
        if (n < 3)
            return -1;
        say("fpga: write register %u value %u\n", req[1], req[2]);
        regs[req[1]] = req[2];
        break;
    case 0x06: /* read register */
        say("fpga: read register %u\n", req[1]);
        reply[1] = regs[req[1]];
        reply[2] = 0xff;
        return 3;
    default:
        return -1;
    }
    reply[1] = 0xff;
    return 2;
}
