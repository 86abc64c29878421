/* Stand-in for the few kernel32.dll entry points the program calls, which cannot be had here.
   Built as libkernel32.so: Mono finds it next to the program for [DllImport("kernel32")]. */
#include "tick.h"

uint32_t GetTickCount(void)
{
	return tick_now();
}
