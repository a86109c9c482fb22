/* Stand-in (Linux host) for the userenv.dll functions the services P/Invoke; built as userenv.dll.so.
 * The user's environment is the environment of this process (its user is the console user): a
 * NULL-terminated copy of its "NAME=value" strings, which advapi32's CreateProcessAsUserW takes. */
#include <stdlib.h>
#include <string.h>

extern char **environ;

int CreateEnvironmentBlock(char ***environment, void *token, int inherit)
{
    (void)token;
    (void)inherit;
    size_t count = 0;
    while (environ[count])
    {
        count++;
    }

    char **copy = malloc((count + 1) * sizeof(char *));
    for (size_t i = 0; i < count; i++)
    {
        copy[i] = strdup(environ[i]);
    }

    copy[count] = 0;
    *environment = copy;
    return 1;
}

int DestroyEnvironmentBlock(char **environment)
{
    for (char **entry = environment; *entry; entry++)
    {
        free(*entry);
    }

    free(environment);
    return 1;
}
