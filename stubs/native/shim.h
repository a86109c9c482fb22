/* Stand-in for the native "shim" library (Shared.Ssl.SslWrapper, Shared.FIDO2.Fido2Wrapper,
 * Shared.Proxy.SdpProxyWrapper): declarations shared by shim.c and sdp_proxy.c, and the stand-in
 * folder's path, which user32.c takes too. */
#ifndef SHIM_H
#define SHIM_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* The path of name ("/fido2", "/input"; "" for the folder itself) in the stand-in folder:
 * WINDOWS_STANDIN_DIR, default ~/.windows-standin. */
static inline void standin_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("WINDOWS_STANDIN_DIR");
    if (dir && *dir) {
        snprintf(path, size, "%s%s", dir, name);
    } else {
        snprintf(path, size, "%s/.windows-standin%s", getenv("HOME") ? getenv("HOME") : ".", name);
    }
}

/* Shared.Vpn.VpnErrorCode */
enum { VPN_NONE = 0, VPN_BAD_CLIENT_CERT = 1, VPN_BAD_SERVER_CERT = 2, VPN_BAD_CA_CERT = 3,
       VPN_SERVER_NAME = 4, VPN_CRL_MISSING = 5, VPN_CRL_REVOKED = 6, VPN_DNS_NOT_RESOLVED = 7,
       VPN_CONNECTION_FAILED = 8 };

/* Shared.Vpn.VpnDriverError: an int code, then a ByValTStr of 256 chars (UTF-8 bytes here). */
typedef struct { int32_t vpn_error_code; char message[256]; } vpn_driver_error;

/* SslWrapper.ConnectArgs / SpaArgs: C# bool fields are 4-byte BOOLs. */
typedef struct { const char *id, *hostname, *ip; int32_t port, timeout, tunnel, dtls, no_crl;
                 const char *p12, *ca, *realip, *clientVersion; } shim_connect_args;
typedef struct { const char *mode, *name, *key; } shim_spa_args;

int shim_read_packet(uint32_t h, uint8_t *buf, int len, int timeout);

/* The log callbacks: shim's takes the text, the SDP proxy's the text and the level. */
typedef void (*log_callback)(const char *msg);
typedef void (*proxy_log_callback)(const char *msg, int32_t level);

/* Formats a log line of at most 1 KiB and hands it to the callback given (none: no line). */
void shim_log(log_callback text, proxy_log_callback leveled, int level, const char *fmt, ...) __attribute__((format(printf, 4, 5)));

#endif
