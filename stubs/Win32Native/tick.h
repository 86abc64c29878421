/* Shared by the kernel32 and user32 stand-ins: the millisecond tick that GetTickCount answers and
   that GetLastInputInfo's dwTime is measured on. Like Windows' tick it counts from boot (here
   CLOCK_MONOTONIC) and wraps around after 49.7 days. */
#include <stdint.h>
#include <time.h>

static uint32_t tick_now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}
