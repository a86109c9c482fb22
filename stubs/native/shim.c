/* Stand-in for the native "shim" library that Shared.Ssl.SslWrapper and Shared.FIDO2.Fido2Wrapper
 * load: TLS and DTLS client connections with a pinned CA (OpenSSL), reads and writes with
 * timeouts in seconds, tunnel packet framing, zlib pack/unpack, RSA keys and PKCS#12, and a FIDO2
 * security key on USB. The SDP proxy part of the same library is in sdp_proxy.c. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#include <zlib.h>
#include "shim.h"

#define PKT_MAX 70000 /* largest framed packet: IPv6 40 + 65535 */

static log_callback g_log;
static int g_log_level = -1;

#define shim_logf(level, ...) shim_log((level) <= g_log_level ? g_log : NULL, NULL, level, __VA_ARGS__)

void shim_log(log_callback text, proxy_log_callback leveled, int level, const char *fmt, ...)
{
    if (!text && !leveled) {
        return;
    }
    char msg[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    if (text) {
        text(msg);
    } else {
        leveled(msg, level);
    }
}

void shim_set_log_callback(log_callback cb, int level)
{
    g_log_level = level;
    g_log = cb;
}

static log_callback g_fido2_log;

void shim_fido2_set_log_callback(log_callback cb, int level)
{
    g_fido2_log = level > 0 ? cb : NULL;
}

void shim_log_device(const char *msg)
{
    if (g_log) {
        g_log(msg ? msg : "");
    } else {
        fprintf(stderr, "shim: %s\n", msg ? msg : "");
    }
}

char *shim_get_ssl_version(void)
{
    return strdup(OpenSSL_version(OPENSSL_VERSION));
}

/* ---- handles ---------------------------------------------------------------------------- */

typedef struct conn {
    struct conn *next;
    uint32_t id;
    int fd, tunnel, dtls, refs;
    volatile int closing;
    SSL_CTX *ctx;
    SSL *ssl;
    pthread_mutex_t ssl_lock;   /* held only around one SSL_* call, never while waiting */
    pthread_mutex_t write_lock; /* one whole write at a time, so frames never interleave */
    pthread_mutex_t read_lock;
    vpn_driver_error last;
    uint8_t *pkt; /* stream bytes not yet returned by shim_read_packet */
    int pkt_len;
} conn;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static conn *g_conns;
static uint32_t g_next_id = 1;

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void set_err(vpn_driver_error *e, int code, const char *fmt, ...)
{
    e->vpn_error_code = code;
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(e->message, sizeof e->message, fmt, ap);
    va_end(ap);
    shim_logf(1, "error %d: %s", code, e->message);
}

static void conn_free(conn *c)
{
    if (c->ssl) {
        SSL_free(c->ssl);
    }
    SSL_CTX_free(c->ctx);
    if (c->fd >= 0) {
        close(c->fd);
    }
    pthread_mutex_destroy(&c->ssl_lock);
    pthread_mutex_destroy(&c->write_lock);
    pthread_mutex_destroy(&c->read_lock);
    free(c->pkt);
    free(c);
}

static conn *conn_get(uint32_t h)
{
    pthread_mutex_lock(&g_lock);
    conn *c = g_conns;
    while (c && c->id != h) {
        c = c->next;
    }
    if (c) {
        c->refs++;
    }
    pthread_mutex_unlock(&g_lock);
    return c;
}

static void conn_put(conn *c)
{
    pthread_mutex_lock(&g_lock);
    int last = --c->refs == 0;
    pthread_mutex_unlock(&g_lock);
    if (last) {
        conn_free(c);
    }
}

static void conn_error(conn *c, int code, const char *what)
{
    pthread_mutex_lock(&g_lock);
    set_err(&c->last, code, "H%u: %s", c->id, what);
    pthread_mutex_unlock(&g_lock);
}

/* One SSL_read or SSL_write that makes progress. It waits in poll() without the SSL lock, so one
 * reader and several writers share the handle. Returns bytes, 0 at the deadline (<0: none), or -1
 * on error or close (recorded as the handle's last error). */
static int ssl_io(conn *c, int writing, void *buf, int len, int64_t deadline)
{
    for (;;) {
        if (c->closing) {
            conn_error(c, VPN_CONNECTION_FAILED, "the connection was closed");
            return -1;
        }
        pthread_mutex_lock(&c->ssl_lock);
        ERR_clear_error();
        int n = writing ? SSL_write(c->ssl, buf, len) : SSL_read(c->ssl, buf, len);
        int e = n > 0 ? SSL_ERROR_NONE : SSL_get_error(c->ssl, n);
        char reason[160] = "";
        if (e == SSL_ERROR_SSL) {
            ERR_error_string_n(ERR_peek_last_error(), reason, sizeof reason);
        }
        pthread_mutex_unlock(&c->ssl_lock);
        if (n > 0) {
            return n;
        }
        short events;
        if (e == SSL_ERROR_WANT_READ) {
            events = POLLIN;
        } else if (e == SSL_ERROR_WANT_WRITE) {
            events = POLLOUT;
        } else {
            char what[256];
            snprintf(what, sizeof what, "%s failed: %s", writing ? "write" : "read",
                     e == SSL_ERROR_ZERO_RETURN ? "closed by the peer"
                     : e == SSL_ERROR_SSL ? reason
                     : errno ? strerror(errno) : "connection lost");
            conn_error(c, VPN_CONNECTION_FAILED, what);
            return -1;
        }
        int wait = 200; /* bounded, so that a disconnect is noticed */
        if (deadline >= 0) {
            int64_t left = deadline - now_ms();
            if (left <= 0) {
                return 0;
            }
            if (left < wait) {
                wait = (int)left;
            }
        }
        struct pollfd p = { .fd = c->fd, .events = events };
        poll(&p, 1, wait);
    }
}

static int64_t deadline_of(int timeout)
{
    return timeout > 0 ? now_ms() + (int64_t)timeout * 1000 : -1;
}

/* ---- certificates ----------------------------------------------------------------------- */

static unsigned char *b64_decode(const char *s, int *out_len)
{
    size_t n = strlen(s), m = 0;
    char *clean = malloc(n + 1);
    for (size_t i = 0; i < n; i++) {
        if (s[i] != ' ' && s[i] != '\n' && s[i] != '\r' && s[i] != '\t') {
            clean[m++] = s[i];
        }
    }
    clean[m] = 0;
    unsigned char *out = malloc(m / 4 * 3 + 1);
    int r = m % 4 == 0 ? EVP_DecodeBlock(out, (unsigned char *)clean, (int)m) : -1;
    if (r >= 0) {
        r -= (m > 0 && clean[m - 1] == '=') + (m > 1 && clean[m - 2] == '=');
    }
    free(clean);
    if (r <= 0) {
        free(out);
        return NULL;
    }
    *out_len = r;
    return out;
}

/* Certificates given as PEM or as base64 DER (what the client stores), one or more. */
static STACK_OF(X509) *load_certs(const char *text)
{
    STACK_OF(X509) *certs = sk_X509_new_null();
    X509 *x;
    if (strstr(text, "-----BEGIN")) {
        BIO *bio = BIO_new_mem_buf(text, -1);
        while ((x = PEM_read_bio_X509(bio, NULL, NULL, NULL))) {
            sk_X509_push(certs, x);
        }
        BIO_free(bio);
    } else {
        int len;
        unsigned char *der = b64_decode(text, &len);
        const unsigned char *p = der;
        while (der && p < der + len && (x = d2i_X509(NULL, &p, der + len - p))) {
            sk_X509_push(certs, x);
        }
        free(der);
    }
    ERR_clear_error();
    if (sk_X509_num(certs) == 0) {
        sk_X509_free(certs);
        return NULL;
    }
    return certs;
}

static int use_ca(SSL_CTX *ctx, const char *ca)
{
    STACK_OF(X509) *certs = load_certs(ca);
    if (!certs) {
        return 0;
    }
    X509_STORE *store = SSL_CTX_get_cert_store(ctx);
    for (int i = 0; i < sk_X509_num(certs); i++) {
        X509_STORE_add_cert(store, sk_X509_value(certs, i));
    }
    sk_X509_pop_free(certs, X509_free);
    SSL_CTX_set_verify(ctx, SSL_VERIFY_PEER, NULL);
    return 1;
}

/* The client certificate: base64 PKCS#12 with an empty password. */
static int use_p12(SSL_CTX *ctx, const char *b64)
{
    int len, ok = 0;
    unsigned char *der = b64_decode(b64, &len);
    const unsigned char *p = der;
    PKCS12 *p12 = der ? d2i_PKCS12(NULL, &p, len) : NULL;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *chain = NULL;
    if (p12 && (PKCS12_parse(p12, "", &key, &cert, &chain) || PKCS12_parse(p12, NULL, &key, &cert, &chain))) {
        ok = cert && key && SSL_CTX_use_certificate(ctx, cert) == 1 && SSL_CTX_use_PrivateKey(ctx, key) == 1;
        for (int i = 0; ok && chain && i < sk_X509_num(chain); i++) {
            SSL_CTX_add1_chain_cert(ctx, sk_X509_value(chain, i));
        }
    }
    sk_X509_pop_free(chain, X509_free);
    X509_free(cert);
    EVP_PKEY_free(key);
    PKCS12_free(p12);
    free(der);
    ERR_clear_error();
    return ok;
}

static int verify_error_code(long v)
{
    switch (v) {
    case X509_V_ERR_HOSTNAME_MISMATCH:
    case X509_V_ERR_IP_ADDRESS_MISMATCH:
        return VPN_SERVER_NAME;
    case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
    case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
    case X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
    case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
    case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
    case X509_V_ERR_CERT_SIGNATURE_FAILURE: /* another CA of the same name */
    case X509_V_ERR_CERT_UNTRUSTED:
    case X509_V_ERR_INVALID_CA:
        return VPN_BAD_CA_CERT;
    default:
        return VPN_BAD_SERVER_CERT;
    }
}

/* A handshake alert from the server that refuses the client certificate. */
static int is_client_cert_alert(unsigned long e)
{
    switch (ERR_GET_REASON(e)) {
    case SSL_R_SSLV3_ALERT_BAD_CERTIFICATE:
    case SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN:
    case SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED:
    case SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED:
    case SSL_R_SSLV3_ALERT_UNSUPPORTED_CERTIFICATE:
    case SSL_R_TLSV1_ALERT_UNKNOWN_CA:
    case SSL_R_TLSV1_ALERT_ACCESS_DENIED:
    case SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED:
        return 1;
    default:
        return 0;
    }
}

/* ---- connect ---------------------------------------------------------------------------- */

static int tcp_or_udp_connect(struct addrinfo *ai, int64_t deadline, char *why, size_t why_len)
{
    int fd = socket(ai->ai_family, ai->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, ai->ai_protocol);
    if (fd < 0) {
        snprintf(why, why_len, "socket: %s", strerror(errno));
        return -1;
    }
    if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0) {
        return fd;
    }
    if (errno == EINPROGRESS) {
        int left = (int)(deadline - now_ms());
        struct pollfd p = { .fd = fd, .events = POLLOUT };
        int soerr = ETIMEDOUT;
        socklen_t sl = sizeof soerr;
        if (left > 0 && poll(&p, 1, left) == 1) {
            getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &sl);
        }
        if (soerr == 0) {
            return fd;
        }
        errno = soerr;
    }
    snprintf(why, why_len, "connect: %s", strerror(errno));
    close(fd);
    return -1;
}

uint32_t shim_connect(shim_connect_args *a, shim_spa_args *spa, vpn_driver_error *err)
{
    memset(err, 0, sizeof *err);
    const char *hostname = a->hostname && *a->hostname ? a->hostname : NULL;
    const char *target = a->ip && *a->ip ? a->ip : hostname;
    int64_t deadline = now_ms() + (int64_t)(a->timeout > 0 ? a->timeout : 10) * 1000;
    shim_logf(1, "connect id='%s' host='%s' ip='%s' port=%d tunnel=%d dtls=%d realip='%s' version='%s'",
              a->id ? a->id : "", hostname ? hostname : "", a->ip ? a->ip : "", a->port, a->tunnel, a->dtls,
              a->realip ? a->realip : "", a->clientVersion ? a->clientVersion : "");
    if (spa && spa->mode && *spa->mode && strcmp(spa->mode, "none") != 0) {
        /* No SPA knock: its packet format is not known here, and the stand-in gateways and
         * controller do not ask for one. */
        shim_logf(1, "SPA mode '%s' (key name '%s'): no knock is sent", spa->mode, spa->name ? spa->name : "");
    }
    if (!target) {
        set_err(err, VPN_DNS_NOT_RESOLVED, "no address to connect to");
        return 0;
    }

    char port[16];
    snprintf(port, sizeof port, "%d", a->port);
    struct addrinfo hints = { .ai_socktype = a->dtls ? SOCK_DGRAM : SOCK_STREAM,
                              .ai_flags = a->ip && *a->ip ? AI_NUMERICHOST : 0 }, *res;
    int gai = getaddrinfo(target, port, &hints, &res);
    if (gai != 0) {
        set_err(err, VPN_DNS_NOT_RESOLVED, "cannot resolve '%s': %s", target, gai_strerror(gai));
        return 0;
    }

    SSL_CTX *ctx = SSL_CTX_new(a->dtls ? DTLS_client_method() : TLS_client_method());
    if (a->ca && *a->ca && !use_ca(ctx, a->ca)) {
        set_err(err, VPN_BAD_CA_CERT, "the CA certificate cannot be read");
        goto fail_ctx;
    }
    if (a->p12 && *a->p12 && !use_p12(ctx, a->p12)) {
        set_err(err, VPN_BAD_CLIENT_CERT, "the client PKCS#12 cannot be read");
        goto fail_ctx;
    }

    char why[200] = "no address";
    int fd = -1;
    struct addrinfo *ai;
    for (ai = res; ai; ai = ai->ai_next) {
        if ((fd = tcp_or_udp_connect(ai, deadline, why, sizeof why)) >= 0) {
            break;
        }
    }
    if (fd < 0) {
        set_err(err, VPN_CONNECTION_FAILED, "%s port %s: %s", target, port, why);
        goto fail_ctx;
    }

    SSL *ssl = SSL_new(ctx);
    if (a->dtls) {
        BIO *bio = BIO_new_dgram(fd, BIO_NOCLOSE);
        BIO_ctrl(bio, BIO_CTRL_DGRAM_SET_CONNECTED, 0, ai->ai_addr);
        SSL_set_bio(ssl, bio, bio);
    } else {
        SSL_set_fd(ssl, fd);
        SSL_set_mode(ssl, SSL_MODE_ENABLE_PARTIAL_WRITE | SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER);
    }
    if (hostname) {
        SSL_set_tlsext_host_name(ssl, hostname);
        if (a->ca && *a->ca) {
            SSL_set1_host(ssl, hostname);
        }
    }

    for (;;) {
        ERR_clear_error();
        int r = SSL_connect(ssl);
        if (r == 1) {
            break;
        }
        int e = SSL_get_error(ssl, r);
        int64_t left = deadline - now_ms();
        if ((e == SSL_ERROR_WANT_READ || e == SSL_ERROR_WANT_WRITE) && left > 0) {
            struct timeval tv;
            if (a->dtls && DTLSv1_get_timeout(ssl, &tv) && tv.tv_sec * 1000 + tv.tv_usec / 1000 < left) {
                left = tv.tv_sec * 1000 + tv.tv_usec / 1000;
            }
            struct pollfd p = { .fd = fd, .events = e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT };
            if (poll(&p, 1, (int)left) == 0 && a->dtls) {
                DTLSv1_handle_timeout(ssl);
            }
            continue;
        }
        long v = SSL_get_verify_result(ssl);
        unsigned long ssl_err = ERR_peek_last_error();
        if (v != X509_V_OK) {
            set_err(err, verify_error_code(v), "certificate of %s refused: %s", target,
                    X509_verify_cert_error_string(v));
        } else if (is_client_cert_alert(ssl_err)) {
            set_err(err, VPN_BAD_CLIENT_CERT, "the server refused the client certificate: %s",
                    ERR_reason_error_string(ssl_err));
        } else {
            set_err(err, VPN_CONNECTION_FAILED, "handshake with %s failed: %s", target,
                    left <= 0 ? "timed out" : ssl_err ? ERR_reason_error_string(ssl_err) : "connection lost");
        }
        SSL_free(ssl);
        close(fd);
        goto fail_ctx;
    }
    /* TLS 1.3 servers refuse a client certificate only after the handshake: wait briefly for
     * their first bytes (SSL_peek leaves them in place) so that the refusal is reported here. */
    if (a->p12 && *a->p12 && SSL_version(ssl) == TLS1_3_VERSION) {
        struct pollfd p = { .fd = fd, .events = POLLIN };
        char byte;
        ERR_clear_error();
        if (poll(&p, 1, 500) == 1 && SSL_peek(ssl, &byte, 1) <= 0 && is_client_cert_alert(ERR_peek_last_error())) {
            set_err(err, VPN_BAD_CLIENT_CERT, "the server refused the client certificate: %s",
                    ERR_reason_error_string(ERR_peek_last_error()));
            SSL_free(ssl);
            close(fd);
            goto fail_ctx;
        }
    }
    freeaddrinfo(res);

    conn *c = calloc(1, sizeof *c);
    c->fd = fd;
    c->ssl = ssl;
    c->ctx = ctx;
    c->tunnel = a->tunnel;
    c->dtls = a->dtls;
    c->refs = 1;
    c->pkt = malloc(PKT_MAX);
    pthread_mutex_init(&c->ssl_lock, NULL);
    pthread_mutex_init(&c->write_lock, NULL);
    pthread_mutex_init(&c->read_lock, NULL);
    pthread_mutex_lock(&g_lock);
    do {
        c->id = g_next_id++;
    } while (c->id == 0);
    c->next = g_conns;
    g_conns = c;
    pthread_mutex_unlock(&g_lock);
    shim_logf(1, "H%u: connected to %s port %s with %s", c->id, target, port, SSL_get_version(ssl));
    return c->id;

fail_ctx:
    SSL_CTX_free(ctx);
    freeaddrinfo(res);
    ERR_clear_error();
    return 0;
}

void shim_disconnect(uint32_t h)
{
    pthread_mutex_lock(&g_lock);
    conn **pp = &g_conns;
    while (*pp && (*pp)->id != h) {
        pp = &(*pp)->next;
    }
    conn *c = *pp;
    if (c) {
        *pp = c->next;
        c->closing = 1;
    }
    pthread_mutex_unlock(&g_lock);
    if (!c) {
        return;
    }
    shim_logf(1, "H%u: disconnect", h);
    pthread_mutex_lock(&c->ssl_lock);
    SSL_shutdown(c->ssl); /* best effort close_notify; the socket is non-blocking */
    pthread_mutex_unlock(&c->ssl_lock);
    shutdown(c->fd, SHUT_RDWR); /* wakes a reader waiting in poll() */
    conn_put(c);
}

void shim_get_last_error(uint32_t h, vpn_driver_error *err)
{
    memset(err, 0, sizeof *err);
    conn *c = conn_get(h);
    if (c) {
        pthread_mutex_lock(&g_lock);
        *err = c->last;
        pthread_mutex_unlock(&g_lock);
        conn_put(c);
    }
}

int shim_read(uint32_t h, uint8_t *buf, int len, int timeout)
{
    conn *c = conn_get(h);
    if (!c) {
        return -1;
    }
    pthread_mutex_lock(&c->read_lock);
    int n = ssl_io(c, 0, buf, len, deadline_of(timeout));
    if (n == 0) {
        conn_error(c, VPN_CONNECTION_FAILED, "read timed out");
        n = -1;
    }
    pthread_mutex_unlock(&c->read_lock);
    conn_put(c);
    return n;
}

int shim_write(uint32_t h, uint8_t *buf, int len, int timeout)
{
    conn *c = conn_get(h);
    if (!c) {
        return -1;
    }
    int64_t deadline = deadline_of(timeout);
    int sent = 0;
    pthread_mutex_lock(&c->write_lock);
    while (sent < len) {
        int n = ssl_io(c, 1, buf + sent, len - sent, deadline);
        if (n <= 0) {
            if (n == 0) {
                conn_error(c, VPN_CONNECTION_FAILED, "write timed out");
            }
            sent = -1;
            break;
        }
        sent += n;
    }
    pthread_mutex_unlock(&c->write_lock);
    conn_put(c);
    return sent;
}

/* Length of the framed packet at p (see the gateway protocol), 0 if more bytes are needed to
 * know, -1 if it is no packet. */
static int framed_length(const uint8_t *p, int have)
{
    if (have < 1) {
        return 0;
    }
    if (p[0] == 250) {
        return have < 4 ? 0 : 4 + (p[2] << 8 | p[3]);
    }
    if (p[0] >> 4 == 4) {
        return have < 4 ? 0 : (p[2] << 8 | p[3]) >= 20 ? (p[2] << 8 | p[3]) : -1;
    }
    if (p[0] >> 4 == 6) {
        return have < 6 ? 0 : 40 + (p[4] << 8 | p[5]);
    }
    return -1;
}

int shim_read_packet(uint32_t h, uint8_t *buf, int len, int timeout)
{
    conn *c = conn_get(h);
    if (!c) {
        return -1;
    }
    int64_t deadline = deadline_of(timeout);
    int result;
    pthread_mutex_lock(&c->read_lock);
    for (;;) {
        int need = c->dtls ? 0 : framed_length(c->pkt, c->pkt_len);
        if (need < 0 || need > len) {
            conn_error(c, VPN_CONNECTION_FAILED, need < 0 ? "bad packet framing" : "packet larger than the buffer");
            result = -1;
            break;
        }
        if (need > 0 && c->pkt_len >= need) {
            memcpy(buf, c->pkt, need);
            memmove(c->pkt, c->pkt + need, c->pkt_len - need);
            c->pkt_len -= need;
            result = need;
            break;
        }
        /* DTLS: one datagram is one packet. */
        int n = c->dtls ? ssl_io(c, 0, buf, len, deadline)
                        : ssl_io(c, 0, c->pkt + c->pkt_len, PKT_MAX - c->pkt_len, deadline);
        if (n <= 0 || c->dtls) {
            result = n;
            break;
        }
        c->pkt_len += n;
    }
    pthread_mutex_unlock(&c->read_lock);
    conn_put(c);
    return result;
}

/* ---- zlib ------------------------------------------------------------------------------- */

int shim_pack(uint8_t alg, const uint8_t *in, int inlen, uint8_t *out, int outpos, int outlen)
{
    if (alg != 2 || inlen < 0 || outlen <= 0) {
        return -1;
    }
    uLongf n = compressBound(inlen);
    uint8_t *scratch = malloc(n);
    int r = compress2(scratch, &n, in, inlen, Z_DEFAULT_COMPRESSION) == Z_OK && n <= (uLongf)outlen ? (int)n : -1;
    if (r > 0) {
        memcpy(out + outpos, scratch, n); /* out is touched only on success */
    }
    free(scratch);
    return r;
}

int shim_unpack(uint8_t alg, const uint8_t *in, int inpos, int inlen, uint8_t *out, int outlen)
{
    if (alg != 2 || inlen < 0 || outlen < 0) {
        return -1;
    }
    uLongf n = outlen;
    return uncompress(out, &n, in + inpos, inlen) == Z_OK ? (int)n : -1;
}

/* ---- keys ------------------------------------------------------------------------------- */

static char *bio_to_string(BIO *bio)
{
    char *data;
    long n = BIO_get_mem_data(bio, &data);
    char *s = malloc(n + 1);
    memcpy(s, data, n);
    s[n] = 0;
    return s;
}

/* The private key PEM (PKCS#8) followed by the public key PEM; malloc'ed. */
char *shim_rsa_keygen(int bits)
{
    EVP_PKEY *key = EVP_RSA_gen((unsigned int)bits);
    if (!key) {
        ERR_clear_error();
        return NULL;
    }
    BIO *bio = BIO_new(BIO_s_mem());
    char *pem = PEM_write_bio_PrivateKey(bio, key, NULL, NULL, 0, NULL, NULL) && PEM_write_bio_PUBKEY(bio, key)
                ? bio_to_string(bio) : NULL;
    BIO_free(bio);
    EVP_PKEY_free(key);
    return pem;
}

/* The certificate (PEM or base64 DER, further certificates become the chain) with the PEM private
 * key as base64 PKCS#12 with an empty password; malloc'ed, NULL on error. */
char *shim_pkcs12_create(const char *cert_text, const char *key_pem)
{
    if (!cert_text || !key_pem) {
        return NULL;
    }
    STACK_OF(X509) *certs = load_certs(cert_text);
    BIO *kbio = BIO_new_mem_buf(key_pem, -1);
    EVP_PKEY *key = PEM_read_bio_PrivateKey(kbio, NULL, NULL, NULL);
    BIO_free(kbio);
    char *b64 = NULL;
    if (certs && key) {
        X509 *cert = sk_X509_shift(certs);
        PKCS12 *p12 = X509_check_private_key(cert, key) ? PKCS12_create("", NULL, key, cert, certs, 0, 0, 0, 0, 0) : NULL;
        unsigned char *der = NULL;
        int n = p12 ? i2d_PKCS12(p12, &der) : -1;
        if (n > 0) {
            b64 = malloc(4 * ((n + 2) / 3) + 1);
            EVP_EncodeBlock((unsigned char *)b64, der, n);
        }
        OPENSSL_free(der);
        PKCS12_free(p12);
        X509_free(cert);
    }
    sk_X509_pop_free(certs, X509_free);
    EVP_PKEY_free(key);
    ERR_clear_error();
    return b64;
}

/* ---- multi-user mapping and DNS rewriting: not on this host ------------------------------ */

int shim_mum_enable(void)
{
    return -2; /* NO_DLL: single-user host */
}

/* ---- FIDO2 security key ------------------------------------------------------------------ */

/* The key stand-in: one EC P-256 credential, its private key made on first use and kept as
 * fido2/key.pem in the stand-in folder (WINDOWS_STANDIN_DIR, default ~/.windows-standin); its PIN
 * is FIDO2_PIN. Failures are CTAP2 status codes. */
#define FIDO2_PIN "1234"
enum { CTAP2_ERR_PIN_INVALID = 0x31, CTAP2_ERR_PIN_REQUIRED = 0x36, CTAP2_ERR_OTHER = 0x7F };

static EVP_PKEY *fido2_key(void)
{
    char path[4096];
    standin_path(path, sizeof path, "");
    mkdir(path, 0700);
    strncat(path, "/fido2", sizeof path - strlen(path) - 1);
    mkdir(path, 0700);
    strncat(path, "/key.pem", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "r");
    EVP_PKEY *key = f ? PEM_read_PrivateKey(f, NULL, NULL, NULL) : NULL;
    if (f) {
        fclose(f);
    }
    if (!key && (key = EVP_EC_gen("P-256"))) {
        int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        f = fd >= 0 ? fdopen(fd, "w") : NULL;
        if (!f || !PEM_write_PrivateKey(f, key, NULL, NULL, 0, NULL, NULL)) {
            EVP_PKEY_free(key);
            key = NULL;
        }
        if (f) {
            fclose(f);
        }
    }
    ERR_clear_error();
    return key;
}

/* base64url without padding into out (4 * ((n + 2) / 3) + 1 bytes). */
static char *b64url(char *out, const unsigned char *in, int n)
{
    int len = EVP_EncodeBlock((unsigned char *)out, in, n);
    while (len > 0 && out[len - 1] == '=') {
        out[--len] = 0;
    }
    for (char *p = out; *p; p++) {
        *p = *p == '+' ? '-' : *p == '/' ? '_' : *p;
    }
    return out;
}

/* The key's answer for rp_id and the 32-byte client data hash, once the user touched it; JSON with
 * base64url fields, malloc'ed: credentialId (SHA-256 of the public key), authenticatorData (rpIdHash,
 * flags UP, UV when the PIN was given, AT for a new credential, counter 0, then for a new credential
 * AAGUID 0, the credential id and its COSE key), signature (ECDSA with SHA-256 over
 * authenticatorData + clientDataHash; for a new credential its self-attestation) and for a new
 * credential publicKey (DER SubjectPublicKeyInfo). NULL with *error set on failure. */
static char *fido2_answer(int make_credential, const char *rp_id, const unsigned char *hash, int hash_len, const char *pin, int *error)
{
    int pin_given = pin && *pin;
    *error = pin_given && strcmp(pin, FIDO2_PIN) ? CTAP2_ERR_PIN_INVALID
             : make_credential && !pin_given ? CTAP2_ERR_PIN_REQUIRED
             : !rp_id || !hash || hash_len != 32 ? CTAP2_ERR_OTHER : 0;
    EVP_PKEY *key = *error ? NULL : fido2_key();
    unsigned char *spki = NULL;
    int spki_len = key ? i2d_PUBKEY(key, &spki) : -1;
    unsigned char data[164 + 32], signature[80];
    size_t data_len = 37, signature_len = sizeof signature;
    if (spki_len == 91) {
        SHA256((const unsigned char *)rp_id, strlen(rp_id), data);
        data[32] = 0x01 | (pin_given ? 0x04 : 0) | (make_credential ? 0x40 : 0);
        memset(data + 33, 0, 4);
        if (make_credential) {
            static const unsigned char cose_x[] = { 0xa5, 0x01, 0x02, 0x03, 0x26, 0x20, 0x01, 0x21, 0x58, 0x20 };
            static const unsigned char cose_y[] = { 0x22, 0x58, 0x20 };
            memset(data + 37, 0, 16);
            data[53] = 0, data[54] = 32;
            SHA256(spki, spki_len, data + 55);
            memcpy(data + 87, cose_x, sizeof cose_x);
            memcpy(data + 97, spki + 27, 32);
            memcpy(data + 129, cose_y, sizeof cose_y);
            memcpy(data + 132, spki + 59, 32);
            data_len = 164;
        }
        memcpy(data + data_len, hash, 32);
    }
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    char *json = NULL;
    if (spki_len == 91 && EVP_DigestSignInit(md, NULL, EVP_sha256(), NULL, key) == 1
        && EVP_DigestSign(md, signature, &signature_len, data, data_len + 32) == 1) {
        unsigned char credential[32];
        char c[45], a[221], s[109], k[125] = "";
        SHA256(spki, spki_len, credential);
        if (asprintf(&json, "{\"credentialId\":\"%s\",\"authenticatorData\":\"%s\",\"signature\":\"%s\"%s%s%s}",
                     b64url(c, credential, 32), b64url(a, data, (int)data_len), b64url(s, signature, (int)signature_len),
                     make_credential ? ",\"publicKey\":\"" : "", make_credential ? b64url(k, spki, spki_len) : "",
                     make_credential ? "\"" : "") < 0) {
            json = NULL;
        }
    } else if (!*error) {
        *error = CTAP2_ERR_OTHER;
    }
    if (g_fido2_log) {
        char msg[512];
        snprintf(msg, sizeof msg, "security key: %s for %s: %s", make_credential ? "new credential" : "assertion", rp_id ? rp_id : "", json ? "done" : "refused");
        g_fido2_log(msg);
    }
    EVP_MD_CTX_free(md);
    OPENSSL_free(spki);
    EVP_PKEY_free(key);
    ERR_clear_error();
    return json;
}

/* authenticatorGetAssertion: the PIN may be NULL (then no user verification). */
char *shim_fido2_get_assertion(const char *rp_id, const unsigned char *client_data_hash, int hash_len, const char *pin, int *error)
{
    return fido2_answer(0, rp_id, client_data_hash, hash_len, pin, error);
}

/* authenticatorMakeCredential: the key's PIN is required. */
char *shim_fido2_make_credential(const char *rp_id, const unsigned char *client_data_hash, int hash_len, const char *pin, int *error)
{
    return fido2_answer(1, rp_id, client_data_hash, hash_len, pin, error);
}
