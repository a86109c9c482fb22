/* Stand-in (Linux host) for the kernel32.dll functions the client and the services P/Invoke; built as
 * kernel32.dll.so. */
#include <signal.h>
#include <stdint.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

/* The console of this process: a pseudo-handle when it runs in a terminal, else none. */
void *GetConsoleWindow(void)
{
    return isatty(STDOUT_FILENO) ? (void *)1 : (void *)0;
}

/* Processes: a process handle is the child's pid (see advapi32.c's CreateProcessAsUserW); the process
 * stays a zombie after it ends until its handle is closed, as a Windows process object does. */

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

/* The console session is the Unix session of this process. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return (uint32_t)getsid(0);
}

/* Whether the child has ended, without reaping it; -1 when it is none of ours. */
static int has_ended(pid_t pid)
{
    siginfo_t info = {0};
    if (waitid(P_PID, (id_t)pid, &info, WEXITED | WNOHANG | WNOWAIT) != 0)
    {
        return -1;
    }

    return info.si_pid == pid;
}

/* Waits for a process to end, polling every 10 ms. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    pid_t pid = (pid_t)(intptr_t)handle;
    struct timespec step = {0, 10 * 1000 * 1000};
    for (uint64_t waited = 0;; waited += 10)
    {
        int ended = has_ended(pid);
        if (ended < 0)
        {
            return WAIT_FAILED;
        }

        if (ended)
        {
            return WAIT_OBJECT_0;
        }

        if (milliseconds != INFINITE && waited >= milliseconds)
        {
            return WAIT_TIMEOUT;
        }

        nanosleep(&step, 0);
    }
}

/* Kills the process and waits until it has ended. */
int TerminateProcess(void *process, uint32_t exitCode)
{
    (void)exitCode;
    pid_t pid = (pid_t)(intptr_t)process;
    if (kill(pid, SIGKILL) != 0)
    {
        return 0;
    }

    siginfo_t info;
    return waitid(P_PID, (id_t)pid, &info, WEXITED | WNOWAIT) == 0;
}

/* Closing a process handle reaps the process if it has ended; other handles hold nothing. */
int CloseHandle(void *handle)
{
    pid_t pid = (pid_t)(intptr_t)handle;
    if (pid > 0 && has_ended(pid) == 1)
    {
        waitpid(pid, 0, WNOHANG);
    }

    return 1;
}
