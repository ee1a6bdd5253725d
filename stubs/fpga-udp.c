/* Stand-in for the FPGA board on the far end of ivFpgaEthernetLink, not the device itself: it
 * answers each datagram on PORT with the debug core in fpga.c. Usage: fpga-udp PORT */
#include <stdio.h>
#include <stdlib.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include "fpga.h"

int main(int argc, char **argv)
{
    static unsigned char req[65536], reply[FPGA_MAX_REPLY];
    struct sockaddr_in me = { .sin_family = AF_INET }, peer;
    socklen_t peerlen;
    int s = socket(AF_INET, SOCK_DGRAM, 0), n;

    if (argc > 1)
        me.sin_port = htons(atoi(argv[1]));
    if (argc < 2 || bind(s, (struct sockaddr *)&me, sizeof me) < 0) {
        perror("fpga-udp PORT");
        return 1;
    }
    for (;;) {
        peerlen = sizeof peer;
        n = recvfrom(s, req, sizeof req, 0, (struct sockaddr *)&peer, &peerlen);
        if (n > 0 && (n = fpga_handle(req, n, reply)) > 0)
            sendto(s, reply, n, 0, (struct sockaddr *)&peer, peerlen);
    }
}
