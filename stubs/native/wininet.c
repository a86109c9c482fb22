/* Stand-in (Linux host) for the wininet.dll functions the client P/Invokes; built as wininet.dll.so.
 * There is no WinInet here: the settings the client writes stay in the registry stand-in. */

/* Every option is taken (the refresh of the proxy settings, the end of the browser session). */
int InternetSetOption(void *internet, int option, void *buffer, int bufferLength)
{
    (void)internet;
    (void)option;
    (void)buffer;
    (void)bufferLength;
    return 1;
}
