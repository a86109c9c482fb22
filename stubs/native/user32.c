/* Stand-in (Linux host) for the user32.dll functions the client P/Invokes; built as user32.dll.so.
 * There are no real windows: every window asked for exists, and none is shown or hidden; there is no input device. */
#include <stdint.h>
#include <time.h>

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

/* LASTINPUTINFO: its size, and the tick count (ms since boot) of the last input. */
typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LastInputInfo;

static uint32_t loaded_at;

/* Ticks as GetTickCount counts them: milliseconds since boot. */
__attribute__((constructor)) static void remember_load_time(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    loaded_at = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

/* There is no keyboard or mouse here: the last input was when the client started. */
int GetLastInputInfo(LastInputInfo *plii)
{
    if (plii == 0 || plii->cbSize != sizeof(LastInputInfo))
    {
        return 0;
    }

    plii->dwTime = loaded_at;
    return 1;
}
