/* Stand-in (Linux host) for the user32.dll functions the client P/Invokes; built as user32.dll.so.
 * There are no real windows: every window asked for exists, and none is shown or hidden; there is no input device:
 * the user's input is the file input in the stand-in folder, touched as a key press would be. */
#include <stdint.h>
#include <sys/stat.h>
#include <time.h>
#include "shim.h"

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

/* The last input is the modification time of the file input in the stand-in folder (WINDOWS_STANDIN_DIR,
 * default ~/.windows-standin), touched as a key press would be; without the file, when the client started. */
int GetLastInputInfo(LastInputInfo *plii)
{
    if (plii == 0 || plii->cbSize != sizeof(LastInputInfo))
    {
        return 0;
    }

    char path[4096];
    struct stat input;
    struct timespec now, wall;
    standin_path(path, sizeof path, "/input");
    plii->dwTime = loaded_at;
    if (stat(path, &input) == 0)
    {
        /* The tick count now, less how long ago the file was touched. */
        clock_gettime(CLOCK_MONOTONIC, &now);
        clock_gettime(CLOCK_REALTIME, &wall);
        int64_t ago = (int64_t)(wall.tv_sec - input.st_mtim.tv_sec) * 1000 + (wall.tv_nsec - input.st_mtim.tv_nsec) / 1000000;
        plii->dwTime = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000 - ago);
    }

    return 1;
}
