/* Stand-in (Linux host) for the user32.dll functions the client P/Invokes; built as user32.dll.so.
 * There are no real windows: every window asked for exists, and none is shown or hidden. */
#include <stdint.h>

/* Shows or hides nothing; answers that the window was visible before. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)nCmdShow;
    return hWnd != 0;
}

/* A pseudo-handle for any window class: the session's shell is always loaded. */
void *FindWindowW(const uint16_t *lpClassName, const uint16_t *lpWindowName)
{
    (void)lpWindowName;
    return lpClassName != 0 ? (void *)1 : (void *)0;
}
