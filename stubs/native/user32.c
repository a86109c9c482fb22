/* Stand-in (Linux host) for the user32.dll functions the client P/Invokes; built as user32.dll.so.
 * A top-level window of class C exists while the file windows/C exists in the stand-in folder
 * (WINDOWS_STANDIN_DIR, default ~/.windows-standin); there are no real windows to show or hide. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <unistd.h>

/* Shows or hides nothing; answers that the window was visible before. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)nCmdShow;
    return hWnd != 0;
}

/* A pseudo-handle when a window of the class is open, else none; the window name is not matched. */
void *FindWindowW(const uint16_t *lpClassName, const uint16_t *lpWindowName)
{
    char name[256], path[4096];
    size_t i = 0;
    const char *root = getenv("WINDOWS_STANDIN_DIR");
    (void)lpWindowName;
    if (lpClassName == 0)
        return 0;
    for (; lpClassName[i] != 0 && i < sizeof(name) - 1; i++)
        name[i] = lpClassName[i] < 128 ? (char)lpClassName[i] : '_';
    name[i] = 0;
    if (root != 0 && root[0] != 0)
        snprintf(path, sizeof(path), "%s/windows/%s", root, name);
    else
        snprintf(path, sizeof(path), "%s/.windows-standin/windows/%s", getenv("HOME"), name);
    return access(path, F_OK) == 0 ? (void *)1 : (void *)0;
}
