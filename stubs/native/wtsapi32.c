/* Stand-in (Linux host) for the wtsapi32.dll functions the services P/Invoke; built as wtsapi32.dll.so.
 * The one session is the Unix session of this process (kernel32's WTSGetActiveConsoleSessionId), its
 * user the user the process runs as, in the domain of this machine's name (as .NET names it here). */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WTS_USER_NAME 5
#define WTS_DOMAIN_NAME 7
#define TOKEN_OF_SESSION 0x40000000

/* A user token of the session: a handle no process handle (a pid) can be. */
int WTSQueryUserToken(uint32_t sessionId, void **token)
{
    if (sessionId != (uint32_t)getsid(0))
    {
        errno = ENOENT;
        return 0;
    }

    *token = (void *)(intptr_t)(TOKEN_OF_SESSION | sessionId);
    return 1;
}

/* A malloc'ed UTF-16 copy of an ASCII string (user and host names are ASCII here). */
static uint16_t *to_utf16(const char *text, uint32_t *bytes)
{
    size_t length = strlen(text);
    uint16_t *wide = malloc((length + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= length; i++)
    {
        wide[i] = (unsigned char)text[i];
    }

    *bytes = (uint32_t)((length + 1) * sizeof(uint16_t));
    return wide;
}

/* The user name or the domain of the session, as a string to free with WTSFreeMemory. */
int WTSQuerySessionInformationW(void *server, uint32_t sessionId, int infoClass, uint16_t **buffer, uint32_t *bytesReturned)
{
    (void)server;
    char host[256] = {0};
    struct passwd *user = getpwuid(geteuid());
    if (sessionId != (uint32_t)getsid(0) || user == 0 || (infoClass != WTS_USER_NAME && infoClass != WTS_DOMAIN_NAME))
    {
        errno = ENOENT;
        return 0;
    }

    if (infoClass == WTS_DOMAIN_NAME)
    {
        gethostname(host, sizeof host - 1);
        host[strcspn(host, ".")] = 0;
    }

    *buffer = to_utf16(infoClass == WTS_USER_NAME ? user->pw_name : host, bytesReturned);
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
