/* Stand-in (Linux host) for the kernel32.dll functions the client P/Invokes; built as kernel32.dll.so. */
#include <unistd.h>

/* The console of this process: a pseudo-handle when it runs in a terminal, else none. */
void *GetConsoleWindow(void)
{
    return isatty(STDOUT_FILENO) ? (void *)1 : (void *)0;
}
