/* Stand-in for Digilent's dpcutil library and the board behind it, not the real runtime: one
 * device, whose register 0 carries the FPGA's debug requests to the core in fpga.c. Every other
 * register is a byte queue. Its state lasts as long as the process. StandinSetPresent lets a
 * test unplug the device: opens and transfers then fail with a nonzero error code. */
#include <stdlib.h>
#include <string.h>
#include "fpga.h"

#define DEV_NAME "FPGA stand-in"

typedef struct { unsigned char *buf; int len, cap; } queue;

static queue regq[256];
static unsigned char reply[1 + FPGA_MAX_REPLY];
static int present = 1;

void StandinSetPresent(int value) { present = value; }

/* Sets the error code and tells whether the device can be reached. */
static int ready(int *erc)
{
    *erc = present ? 0 : 1;
    return present;
}

static void append(queue *q, const unsigned char *data, int n)
{
    if (q->len + n > q->cap) {
        q->cap = 2 * (q->len + n);
        q->buf = realloc(q->buf, q->cap);
    }
    memcpy(q->buf + q->len, data, n);
    q->len += n;
}

/* Takes n bytes from the front; those past the queue's end read as 0. */
static void take(queue *q, unsigned char *data, int n)
{
    int k = n < q->len ? n : q->len;

    memcpy(data, q->buf, k);
    memset(data + k, 0, n - k);
    memmove(q->buf, q->buf + k, q->len - k);
    q->len -= k;
}

static void put(unsigned char reg, const unsigned char *data, int n)
{
    int len;

    if (reg != 0) {
        append(&regq[reg], data, n);
        return;
    }
    len = fpga_handle(data, n, reply + 1);
    /* Only the replies that the link reads are queued, behind one leading byte. */
    if (len > 0 && (data[0] == 0x02 || data[0] == 0x04 || data[0] == 0x06)) {
        reply[0] = 0;
        append(&regq[0], reply, len + 1);
    }
}

int DpcInit(int *erc) { *erc = 0; return 1; }
void DpcTerm(void) {}
int DvmgGetDevCount(int *erc) { *erc = 0; return 1; }
int DvmgGetDefaultDev(int *erc) { *erc = 0; return 0; }

int DvmgGetDevName(int dev, char *name, int *erc)
{
    *erc = 0;
    strcpy(name, dev == 0 ? DEV_NAME : "");
    return dev == 0;
}

int DpcOpenData(int *hif, char *name, int *erc, int trid)
{
    if (!ready(erc))
        return 0;
    *hif = 1;
    return strcmp(name, DEV_NAME) == 0;
}

int DpcCloseData(int hif, int *erc) { *erc = 0; return 1; }

int DpcPutReg(int hif, unsigned char addr, unsigned char data, int *erc, int trid)
{
    if (!ready(erc))
        return 0;
    put(addr, &data, 1);
    return 1;
}

int DpcPutRegRepeat(int hif, unsigned char addr, const unsigned char *data, int cb, int *erc, int trid)
{
    if (!ready(erc))
        return 0;
    put(addr, data, cb);
    return 1;
}

int DpcGetReg(int hif, unsigned char addr, unsigned char *data, int *erc, int trid)
{
    if (!ready(erc))
        return 0;
    take(&regq[addr], data, 1);
    return 1;
}

int DpcGetRegRepeat(int hif, unsigned char addr, unsigned char *data, int cb, int *erc, int trid)
{
    if (!ready(erc))
        return 0;
    take(&regq[addr], data, cb);
    return 1;
}
