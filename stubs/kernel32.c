/* Stand-in for Windows' kernel32 on Linux: only Sleep, which modMain.StartProcess calls while it waits for 7-Zip. */
#include <time.h>

void Sleep(int dwMilliseconds)
{
	struct timespec tsWait = { dwMilliseconds / 1000, (dwMilliseconds % 1000) * 1000000L };
	nanosleep(&tsWait, NULL);
}
