/* Stand-in: the simulated Eureca board as both of its stand-ins see it (ftd2xx.c lists its two FTDI
   channels, e9u_LSMD.c finds the camera on channel B's COM port). Not part of the library; never
   built or loaded on Windows. */
#ifndef EURECA_H
#define EURECA_H
#define EURECA_COM_A 7
#define EURECA_COM_B 8
#endif
