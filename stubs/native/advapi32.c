/* Stand-in (Linux host) for the advapi32.dll functions the services P/Invoke; built as advapi32.dll.so.
 * Every token is the user the process runs as (the console user, see wtsapi32.c), so a process started
 * "as the user" is a child of this process: its handle is its pid (see kernel32.c). */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

typedef struct
{
    void *hProcess;
    void *hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} ProcessInformation;

int DuplicateTokenEx(void *existingToken, uint32_t desiredAccess, void *tokenAttributes, int impersonationLevel, int tokenType, void **newToken)
{
    (void)desiredAccess;
    (void)tokenAttributes;
    (void)impersonationLevel;
    (void)tokenType;
    *newToken = existingToken;
    return 1;
}

/* A malloc'ed UTF-8 copy of a UTF-16 string, or NULL for NULL. */
static char *to_utf8(const uint16_t *wide)
{
    if (wide == 0)
    {
        return 0;
    }

    size_t length = 0;
    while (wide[length])
    {
        length++;
    }

    char *text = malloc(length * 3 + 1), *out = text;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t code = wide[i];
        if (code >= 0xD800 && code < 0xDC00 && i + 1 < length)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (wide[++i] - 0xDC00);
        }

        if (code < 0x80) { *out++ = (char)code; }
        else if (code < 0x800) { *out++ = (char)(0xC0 | code >> 6); *out++ = (char)(0x80 | (code & 0x3F)); }
        else if (code < 0x10000) { *out++ = (char)(0xE0 | code >> 12); *out++ = (char)(0x80 | (code >> 6 & 0x3F)); *out++ = (char)(0x80 | (code & 0x3F)); }
        else { *out++ = (char)(0xF0 | code >> 18); *out++ = (char)(0x80 | (code >> 12 & 0x3F)); *out++ = (char)(0x80 | (code >> 6 & 0x3F)); *out++ = (char)(0x80 | (code & 0x3F)); }
    }

    *out = 0;
    return text;
}

/* Splits a command line as Windows programs do (the first word is the program's name, taken as is;
 * then words split at blanks outside quotes, 2n backslashes before a quote are n and the quote
 * counts, 2n+1 are n and a plain quote) and puts the program's path in place of its name. */
static char **split_command_line(char *line, char *program)
{
    char **argv = calloc(strlen(line) + 2, sizeof(char *));
    int argc = 0;
    argv[argc++] = program;
    char *in = line;
    int quoted = *in == '"';
    for (in += quoted; *in && (quoted ? *in != '"' : *in != ' ' && *in != '\t'); in++)
    {
    }

    in += *in == '"';
    char *out = line;
    while (*in)
    {
        while (*in == ' ' || *in == '\t')
        {
            in++;
        }

        if (!*in)
        {
            break;
        }

        argv[argc++] = out;
        quoted = 0;
        while (*in && (quoted || (*in != ' ' && *in != '\t')))
        {
            size_t backslashes = strspn(in, "\\");
            if (in[backslashes] == '"')
            {
                memset(out, '\\', backslashes / 2);
                out += backslashes / 2;
                in += backslashes;
                if (backslashes % 2)
                {
                    *out++ = *in++;
                }
                else if (quoted && in[1] == '"')
                {
                    *out++ = '"';
                    in += 2;
                }
                else
                {
                    quoted = !quoted;
                    in++;
                }
            }
            else if (backslashes)
            {
                memmove(out, in, backslashes);
                out += backslashes;
                in += backslashes;
            }
            else
            {
                *out++ = *in++;
            }
        }

        *out++ = 0;
    }

    return argv;
}

/* Starts the program with the command line's words, in the folder given, with the environment of
 * userenv.c's CreateEnvironmentBlock (or this process's); its signals as a new process has them. */
int CreateProcessAsUserW(void *token, const uint16_t *applicationName, uint16_t *commandLine, void *processAttributes,
                         void *threadAttributes, int inheritHandles, uint32_t creationFlags, char **environment,
                         const uint16_t *currentDirectory, void *startupInfo, ProcessInformation *processInformation)
{
    (void)token;
    (void)processAttributes;
    (void)threadAttributes;
    (void)inheritHandles;
    (void)creationFlags;
    (void)startupInfo;
    char *program = to_utf8(applicationName), *line = to_utf8(commandLine), *directory = to_utf8(currentDirectory);
    line = line ? line : strdup("");
    char **argv = split_command_line(line, program);
    posix_spawn_file_actions_t actions;
    posix_spawnattr_t attributes;
    sigset_t all, none;
    sigfillset(&all);
    sigemptyset(&none);
    posix_spawn_file_actions_init(&actions);
    posix_spawnattr_init(&attributes);
    posix_spawnattr_setflags(&attributes, POSIX_SPAWN_SETSIGDEF | POSIX_SPAWN_SETSIGMASK);
    posix_spawnattr_setsigdefault(&attributes, &all);
    posix_spawnattr_setsigmask(&attributes, &none);
    if (directory)
    {
        posix_spawn_file_actions_addchdir_np(&actions, directory);
    }

    pid_t pid;
    int error = program ? posix_spawn(&pid, program, &actions, &attributes, argv, environment ? environment : environ) : EINVAL;
    posix_spawn_file_actions_destroy(&actions);
    posix_spawnattr_destroy(&attributes);
    free(argv);
    free(line);
    free(directory);
    free(program);
    if (error != 0)
    {
        errno = error;
        return 0;
    }

    processInformation->hProcess = (void *)(intptr_t)pid;
    processInformation->hThread = 0;
    processInformation->dwProcessId = (uint32_t)pid;
    processInformation->dwThreadId = 0;
    return 1;
}
