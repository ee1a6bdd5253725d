/* The FPGA stand-in's debug core (fpga.c), shared by the UDP stand-in and the dpcutil stand-in. */
#define FPGA_MAX_REPLY (65535 + 2)

/* Handles one request of n bytes; returns the reply's length in reply, or -1 for no reply. */
int fpga_handle(const unsigned char *req, int n, unsigned char *reply);
