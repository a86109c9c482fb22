/* Stand-in for the native SDP proxy (Shared.Proxy.SdpProxyWrapper, library "shim"): it serves a
 * PAC script on its PAC port and a plain HTTP forward proxy (CONNECT and absolute-URI requests)
 * on its proxy port, and runs one reader per registered gateway tunnel that hands control packets
 * (byte 0 = 250) to the ctrl callback and calls close when the tunnel fails. It has no TCP/IP
 * stack: proxied connections go out directly (or through the default proxy), and IP packets that
 * arrive on a tunnel are dropped. */
#define _GNU_SOURCE
#include <errno.h>
#include <fnmatch.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include "shim.h"

typedef void (*ctrl_callback)(int64_t id, uint8_t *buf, int32_t len, void *site);
typedef void (*close_callback)(int64_t id, void *device);
typedef void (*proxy_error_callback)(const char *msg, void *ctx);
typedef void (*pac_callback)(const char *url);

enum { L_DUMP, L_TRACE, L_DEBUG, L_INFO, L_WARN, L_ERROR }; /* Shared.Debug.LogLevel */

typedef struct strnode {
    struct strnode *next;
    char *s;
} strnode;

typedef struct route {
    struct route *next;
    char *addr;
    int masklen, excluded;
    int64_t id;
} route;

typedef struct sdp_proxy sdp_proxy;

typedef struct gateway {
    struct gateway *next;
    sdp_proxy *px;
    int64_t id;
    char *name;
    uint32_t tunnel;
    ctrl_callback ctrl;
    void *site;
    close_callback close;
    void *device;
    volatile int deleted;
    int refs;
} gateway;

struct sdp_proxy {
    pthread_mutex_t lock;
    char *host, *pac_host, *pac_script, *default_proxy;
    int port, nports, pac_port, npac_ports, bound_port, pac_bound_port;
    proxy_log_callback log;
    int log_level;
    proxy_error_callback error;
    void *error_ctx;
    pac_callback pac;
    strnode *noproxy, *search_domains;
    gateway *gateways;
    route *routes;
    int64_t next_id;
    volatile int stop;
};

#define plog(px, level, ...) shim_log(NULL, (level) >= (px)->log_level ? (px)->log : NULL, level, __VA_ARGS__)

static void set_str(sdp_proxy *px, char **field, const char *value)
{
    pthread_mutex_lock(&px->lock);
    free(*field);
    *field = value ? strdup(value) : NULL;
    pthread_mutex_unlock(&px->lock);
}

static void push_str(sdp_proxy *px, strnode **list, const char *value)
{
    strnode *n = malloc(sizeof *n);
    n->s = strdup(value ? value : "");
    pthread_mutex_lock(&px->lock);
    n->next = *list;
    *list = n;
    pthread_mutex_unlock(&px->lock);
}

/* The PAC address goes to the client once the PAC port is bound and again each time the script
 * served there changes (routes, search domains, the current script), as connected again means
 * the address is in the user's settings again. */
static void pac_changed(sdp_proxy *px)
{
    if (px->pac && px->pac_bound_port) {
        char url[300];
        snprintf(url, sizeof url, "http://%s:%d/proxy.pac", px->pac_host, px->pac_bound_port);
        px->pac(url);
    }
}

void *sdp_proxy_new(void)
{
    sdp_proxy *px = calloc(1, sizeof *px);
    pthread_mutex_init(&px->lock, NULL);
    px->host = strdup("localhost");
    px->pac_host = strdup("localhost");
    px->port = 3128;
    px->pac_port = 3198;
    px->nports = px->npac_ports = 10;
    px->next_id = 1;
    px->log_level = L_INFO;
    return px;
}

void sdp_proxy_set_listen_host(sdp_proxy *px, const char *host) { set_str(px, &px->host, host); }
void sdp_proxy_set_pac_listen_host(sdp_proxy *px, const char *host) { set_str(px, &px->pac_host, host); }
void sdp_proxy_set_listen_port_range(sdp_proxy *px, uint16_t port, int8_t n) { px->port = port; px->nports = n; }
void sdp_proxy_set_pac_listen_port_range(sdp_proxy *px, uint16_t port, int8_t n) { px->pac_port = port; px->npac_ports = n; }
void sdp_proxy_set_logcallback(sdp_proxy *px, proxy_log_callback cb, int level) { px->log_level = level; px->log = cb; }
void sdp_proxy_set_errorcallback(sdp_proxy *px, proxy_error_callback cb, void *ctx) { px->error_ctx = ctx; px->error = cb; }
void sdp_proxy_set_paccallback(sdp_proxy *px, pac_callback cb) { px->pac = cb; }
void sdp_proxy_set_current_pac_script(sdp_proxy *px, const char *script) { set_str(px, &px->pac_script, script); pac_changed(px); }
void sdp_proxy_update_current_pac_script(sdp_proxy *px, const char *script) { set_str(px, &px->pac_script, script); pac_changed(px); }
void sdp_proxy_set_default_proxy(sdp_proxy *px, const char *host_port) { set_str(px, &px->default_proxy, host_port); }
/* The patterns are the OS's ProxyOverride entries (wildcards such as *.example.com). */
void sdp_proxy_add_noproxy_regexp(sdp_proxy *px, const char *pattern) { push_str(px, &px->noproxy, pattern); }
void sdp_proxy_add_dns_search_domain(sdp_proxy *px, const char *domain) { push_str(px, &px->search_domains, domain); pac_changed(px); }

/* Name resolution is the host's: DNS servers and rewrite rules are only logged. */
void sdp_proxy_add_dns_server(sdp_proxy *px, const char *server)
{
    plog(px, L_INFO, "DNS server %s (name resolution stays with the host)", server ? server : "");
}

void sdp_proxy_setup_dns_rewriter(sdp_proxy *px, const char *servers, const char *sticky)
{
    plog(px, L_INFO, "DNS rewriter: servers '%s', rules '%s' (not applied)", servers ? servers : "", sticky ? sticky : "");
}

/* ---- gateways and routes ---------------------------------------------------------------- */

static void gateway_put(gateway *g)
{
    sdp_proxy *px = g->px;
    pthread_mutex_lock(&px->lock);
    int last = --g->refs == 0;
    pthread_mutex_unlock(&px->lock);
    if (last) {
        free(g->name);
        free(g);
    }
}

static void *gateway_reader(void *arg)
{
    gateway *g = arg;
    sdp_proxy *px = g->px;
    uint8_t *buf = malloc(70000);
    while (!g->deleted) {
        int n = shim_read_packet(g->tunnel, buf, 70000, 1);
        if (g->deleted) {
            break;
        }
        if (n < 0) {
            plog(px, L_INFO, "Tunnel of gateway %lld ('%s') failed", (long long)g->id, g->name);
            if (g->close) {
                g->close(g->id, g->device);
            }
            break;
        }
        if (n > 0 && buf[0] == 250 && g->ctrl) {
            g->ctrl(g->id, buf, n, g->site);
        } else if (n > 0) {
            plog(px, L_TRACE, "Dropped an IP packet of %d bytes from '%s'", n, g->name);
        }
    }
    free(buf);
    gateway_put(g);
    return NULL;
}

int64_t sdp_proxy_add_gateway(sdp_proxy *px, const char *name, const char *ip4, const char *ip6, uint32_t tunnel,
                              ctrl_callback ctrl, void *site, close_callback close_cb, void *device)
{
    gateway *g = calloc(1, sizeof *g);
    g->px = px;
    g->name = strdup(name ? name : "");
    g->tunnel = tunnel;
    g->ctrl = ctrl;
    g->site = site;
    g->close = close_cb;
    g->device = device;
    g->refs = 2; /* the list and the reader */
    pthread_mutex_lock(&px->lock);
    g->id = px->next_id++;
    g->next = px->gateways;
    px->gateways = g;
    pthread_mutex_unlock(&px->lock);
    plog(px, L_INFO, "Gateway %lld: site '%s' ip4 '%s' ip6 '%s' tunnel H%u", (long long)g->id, g->name,
         ip4 ? ip4 : "", ip6 ? ip6 : "", tunnel);
    pthread_t t;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &attr, gateway_reader, g) != 0) {
        g->refs--;
    }
    pthread_attr_destroy(&attr);
    return g->id;
}

static void drop_routes(sdp_proxy *px, int64_t id, int all)
{
    for (route **pp = &px->routes; *pp;) {
        route *r = *pp;
        if (all || r->id == id) {
            *pp = r->next;
            free(r->addr);
            free(r);
        } else {
            pp = &r->next;
        }
    }
}

/* Never joins the reader: it may be the caller (close callbacks re-enter here). */
void sdp_proxy_del_gateway(sdp_proxy *px, int64_t id)
{
    gateway *found = NULL;
    pthread_mutex_lock(&px->lock);
    for (gateway **pp = &px->gateways; *pp; pp = &(*pp)->next) {
        if ((*pp)->id == id) {
            found = *pp;
            *pp = found->next;
            found->deleted = 1;
            break;
        }
    }
    drop_routes(px, id, 0);
    pthread_mutex_unlock(&px->lock);
    if (found) {
        plog(px, L_INFO, "Gateway %lld removed", (long long)id);
        gateway_put(found);
    }
    pac_changed(px);
}

void sdp_proxy_reset(sdp_proxy *px)
{
    pthread_mutex_lock(&px->lock);
    gateway *g = px->gateways;
    px->gateways = NULL;
    drop_routes(px, 0, 1);
    pthread_mutex_unlock(&px->lock);
    while (g) {
        gateway *next = g->next;
        g->deleted = 1;
        gateway_put(g);
        g = next;
    }
    pac_changed(px);
}

static void change_route(sdp_proxy *px, const char *addr, const char *masklen, int64_t id, int excluded, int add)
{
    int mask = masklen ? atoi(masklen) : 0;
    pthread_mutex_lock(&px->lock);
    if (add) {
        route *r = calloc(1, sizeof *r);
        r->addr = strdup(addr ? addr : "");
        r->masklen = mask;
        r->excluded = excluded;
        r->id = id;
        r->next = px->routes;
        px->routes = r;
    } else {
        for (route **pp = &px->routes; *pp; pp = &(*pp)->next) {
            route *r = *pp;
            if (r->id == id && r->excluded == excluded && r->masklen == mask && addr && strcmp(r->addr, addr) == 0) {
                *pp = r->next;
                free(r->addr);
                free(r);
                break;
            }
        }
    }
    pthread_mutex_unlock(&px->lock);
    pac_changed(px);
}

void sdp_proxy_add_route(sdp_proxy *px, const char *a, const char *m, int64_t id) { change_route(px, a, m, id, 0, 1); }
void sdp_proxy_del_route(sdp_proxy *px, const char *a, const char *m, int64_t id) { change_route(px, a, m, id, 0, 0); }
void sdp_proxy_add_excluded_route(sdp_proxy *px, const char *a, const char *m, int64_t id) { change_route(px, a, m, id, 1, 1); }
void sdp_proxy_del_excluded_route(sdp_proxy *px, const char *a, const char *m, int64_t id) { change_route(px, a, m, id, 1, 0); }

/* ---- PAC script --------------------------------------------------------------------------- */

typedef struct {
    char *s;
    size_t len, cap;
} strbuf;

static void sb_add(strbuf *b, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void sb_add(strbuf *b, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    va_start(ap, fmt);
    vsnprintf(b->s + b->len, n + 1, fmt, ap);
    va_end(ap);
    b->len += n;
}

/* Hosts in the sites' IPv4 routes or search domains go to this proxy; everything else goes where
 * the current PAC script (its FindProxyForURL renamed) says, or DIRECT. */
static char *pac_script(sdp_proxy *px)
{
    strbuf b = { 0 };
    sb_add(&b, "%s", "");
    pthread_mutex_lock(&px->lock);
    const char *orig = px->pac_script ? px->pac_script : "";
    for (const char *p = orig, *q; *p; p = q + strlen("FindProxyForURL")) {
        if (!(q = strstr(p, "FindProxyForURL"))) {
            sb_add(&b, "%s", p);
            break;
        }
        sb_add(&b, "%.*sSdpOriginalFindProxyForURL", (int)(q - p), p);
    }
    sb_add(&b, "\nfunction FindProxyForURL(url, host) {\n  var proxy = \"PROXY %s:%d\";\n  var domains = [",
           px->host, px->bound_port);
    for (strnode *d = px->search_domains; d; d = d->next) {
        sb_add(&b, "\"%s\"%s", d->s, d->next ? ", " : "");
    }
    for (int excluded = 1; excluded >= 0; excluded--) {
        sb_add(&b, "];\n  var %s = [", excluded ? "excluded" : "routes");
        const char *sep = "";
        for (route *r = px->routes; r; r = r->next) {
            struct in_addr mask = { htonl(r->masklen <= 0 ? 0 : 0xffffffffu << (32 - (r->masklen > 32 ? 32 : r->masklen))) };
            if (r->excluded == excluded && !strchr(r->addr, ':')) {
                sb_add(&b, "%s[\"%s\", \"%s\"]", sep, r->addr, inet_ntoa(mask));
                sep = ", ";
            }
        }
    }
    pthread_mutex_unlock(&px->lock);
    sb_add(&b, "%s", "];\n  var i;\n"
           "  for (i = 0; i < domains.length; i++)\n"
           "    if (host == domains[i] || dnsDomainIs(host, \".\" + domains[i])) return proxy;\n"
           "  var inside = false;\n"
           "  for (i = 0; i < routes.length; i++) if (isInNet(host, routes[i][0], routes[i][1])) inside = true;\n"
           "  for (i = 0; i < excluded.length; i++) if (isInNet(host, excluded[i][0], excluded[i][1])) inside = false;\n"
           "  if (inside) return proxy;\n"
           "  return typeof SdpOriginalFindProxyForURL == \"function\" ? SdpOriginalFindProxyForURL(url, host) : \"DIRECT\";\n"
           "}\n");
    return b.s;
}

/* ---- connections ------------------------------------------------------------------------ */

static int connect_to(const char *host, const char *port)
{
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *res, *ai;
    if (getaddrinfo(host, port, &hints, &res) != 0) {
        return -1;
    }
    int fd = -1;
    for (ai = res; ai && fd < 0; ai = ai->ai_next) {
        struct timeval tv = { .tv_sec = 10 };
        if ((fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol)) < 0) {
            continue;
        }
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv); /* bounds connect() too */
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(res);
    return fd;
}

static int send_all(int fd, const char *p, size_t n)
{
    while (n > 0) {
        ssize_t w = send(fd, p, n, MSG_NOSIGNAL);
        if (w <= 0) {
            return -1;
        }
        p += w;
        n -= w;
    }
    return 0;
}

/* Copies both ways until both sides have closed (half-closes are passed on). */
static void splice_fds(int a, int b)
{
    int fds[2] = { a, b }, open_[2] = { 1, 1 };
    char buf[16384];
    while (open_[0] || open_[1]) {
        struct pollfd p[2] = { { .fd = open_[0] ? a : -1, .events = POLLIN }, { .fd = open_[1] ? b : -1, .events = POLLIN } };
        if (poll(p, 2, -1) < 0) {
            return;
        }
        for (int i = 0; i < 2; i++) {
            if (!open_[i] || !(p[i].revents & (POLLIN | POLLHUP | POLLERR))) {
                continue;
            }
            ssize_t n = recv(fds[i], buf, sizeof buf, 0);
            if (n <= 0) {
                open_[i] = 0;
                shutdown(fds[1 - i], SHUT_WR);
                if (n < 0) {
                    return;
                }
            } else if (send_all(fds[1 - i], buf, n) != 0) {
                return;
            }
        }
    }
}

static const char *upstream_for(sdp_proxy *px, const char *host, char *buf, size_t len)
{
    const char *result = NULL;
    pthread_mutex_lock(&px->lock);
    if (px->default_proxy && *px->default_proxy) {
        result = buf;
        snprintf(buf, len, "%s", px->default_proxy);
        for (strnode *n = px->noproxy; n; n = n->next) {
            if (fnmatch(n->s, host, FNM_CASEFOLD) == 0) {
                result = NULL;
            }
        }
    }
    pthread_mutex_unlock(&px->lock);
    return result;
}

/* host:port (or [v6]:port) into host and port, in place. */
static void split_host_port(char *hp, char **host, char **port, char *default_port)
{
    char *colon = strrchr(hp, ':');
    *host = hp;
    *port = default_port;
    if (colon && (hp[0] != '[' || colon > strchr(hp, ']'))) {
        *colon = 0;
        *port = colon + 1;
    }
    if (**host == '[') {
        (*host)++;
        char *end = strchr(*host, ']');
        if (end) {
            *end = 0;
        }
    }
}

typedef struct {
    sdp_proxy *px;
    int fd, pac;
} client;

static void reply(int fd, const char *status, const char *type, const char *body)
{
    char head[256];
    snprintf(head, sizeof head, "HTTP/1.1 %s\r\nContent-Type: %s\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
             status, type, strlen(body));
    if (send_all(fd, head, strlen(head)) == 0) {
        send_all(fd, body, strlen(body));
    }
}

static void serve(sdp_proxy *px, int fd, int pac)
{
    char head[65536];
    size_t have = 0;
    char *end = NULL;
    struct timeval tv = { .tv_sec = 30 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    while (!end && have < sizeof head - 1) {
        ssize_t n = recv(fd, head + have, sizeof head - 1 - have, 0);
        if (n <= 0) {
            return;
        }
        have += n;
        head[have] = 0;
        end = strstr(head, "\r\n\r\n");
    }
    if (!end) {
        return;
    }
    if (pac) {
        char *script = pac_script(px);
        reply(fd, "200 OK", "application/x-ns-proxy-autoconfig", script);
        free(script);
        return;
    }
    size_t head_len = end + 4 - head;
    char method[32], target[2048], version[16];
    if (sscanf(head, "%31s %2047s %15s", method, target, version) != 3) {
        reply(fd, "400 Bad Request", "text/plain", "bad request\n");
        return;
    }
    int connect_method = strcmp(method, "CONNECT") == 0;
    char hostport[2048], *host, *port, *path = "/";
    if (connect_method) {
        snprintf(hostport, sizeof hostport, "%s", target);
    } else if (strncasecmp(target, "http://", 7) == 0) {
        char *slash = strchr(target + 7, '/');
        snprintf(hostport, sizeof hostport, "%.*s", slash ? (int)(slash - target - 7) : (int)strlen(target + 7), target + 7);
        path = slash ? slash : "/";
    } else {
        reply(fd, "400 Bad Request", "text/plain", "only CONNECT and absolute http:// URIs\n");
        return;
    }
    split_host_port(hostport, &host, &port, connect_method ? "443" : "80");
    char upstream[512];
    const char *via = upstream_for(px, host, upstream, sizeof upstream);
    int out;
    if (via) {
        char copy[512], *uhost, *uport;
        snprintf(copy, sizeof copy, "%s", upstream);
        split_host_port(copy, &uhost, &uport, "8080");
        out = connect_to(uhost, uport);
    } else {
        out = connect_to(host, port);
    }
    plog(px, L_DEBUG, "%s %s:%s%s%s: %s", method, host, port, via ? " via " : "", via ? via : "", out < 0 ? "failed" : "connected");
    if (out < 0) {
        reply(fd, "502 Bad Gateway", "text/plain", "cannot connect\n");
        return;
    }
    int ok;
    if (via) {
        ok = send_all(out, head, have) == 0; /* the upstream proxy gets the request as it came */
    } else if (connect_method) {
        const char *established = "HTTP/1.1 200 Connection established\r\n\r\n";
        ok = send_all(fd, established, strlen(established)) == 0 && send_all(out, head + head_len, have - head_len) == 0;
    } else {
        /* Origin form, without hop-by-hop connection headers, and one request per connection. */
        strbuf b = { 0 };
        sb_add(&b, "%s %s %s\r\n", method, path, version);
        for (char *line = strstr(head, "\r\n") + 2; line < end + 2;) {
            char *eol = strstr(line, "\r\n");
            if (strncasecmp(line, "Proxy-Connection:", 17) && strncasecmp(line, "Connection:", 11)
                && strncasecmp(line, "Keep-Alive:", 11)) {
                sb_add(&b, "%.*s\r\n", (int)(eol - line), line);
            }
            line = eol + 2;
        }
        sb_add(&b, "Connection: close\r\n\r\n");
        ok = send_all(out, b.s, b.len) == 0 && send_all(out, head + head_len, have - head_len) == 0;
        free(b.s);
    }
    if (ok) {
        tv.tv_sec = 0;
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
        splice_fds(fd, out);
    }
    close(out);
}

static void *client_thread(void *arg)
{
    client *c = arg;
    serve(c->px, c->fd, c->pac);
    close(c->fd);
    free(c);
    return NULL;
}

/* Binds every address of host on the first free port of the range; returns how many sockets. */
static int listen_on(sdp_proxy *px, const char *host, int port, int count, int *fds, int max, int *bound)
{
    for (int i = 0; i < (count > 0 ? count : 1); i++) {
        char service[8];
        snprintf(service, sizeof service, "%d", port + i);
        struct addrinfo hints = { .ai_socktype = SOCK_STREAM, .ai_flags = AI_PASSIVE }, *res, *ai;
        if (getaddrinfo(host, service, &hints, &res) != 0) {
            return 0;
        }
        int n = 0, one = 1;
        for (ai = res; ai && n < max; ai = ai->ai_next) {
            int fd = socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0);
            setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
            if (ai->ai_family == AF_INET6) {
                setsockopt(fd, IPPROTO_IPV6, IPV6_V6ONLY, &one, sizeof one);
            }
            if (fd >= 0 && bind(fd, ai->ai_addr, ai->ai_addrlen) == 0 && listen(fd, 64) == 0) {
                fds[n++] = fd;
            } else if (fd >= 0) {
                close(fd);
            }
        }
        freeaddrinfo(res);
        if (n > 0) {
            *bound = port + i;
            return n;
        }
    }
    char msg[160];
    snprintf(msg, sizeof msg, "cannot listen on %s ports %d-%d", host, port, port + count - 1);
    plog(px, L_ERROR, "%s", msg);
    if (px->error) {
        px->error(msg, px->error_ctx);
    }
    return 0;
}

int sdp_proxy_run(sdp_proxy *px)
{
    int fds[8];
    int n = listen_on(px, px->host, px->port, px->nports, fds, 4, &px->bound_port);
    int npac = listen_on(px, px->pac_host, px->pac_port, px->npac_ports, fds + n, 4, &px->pac_bound_port);
    plog(px, L_INFO, "HTTP proxy on %s:%d, PAC on %s:%d", px->host, px->bound_port, px->pac_host, px->pac_bound_port);
    pac_changed(px);
    /* The loop sees a stop within a second. */
    while (!px->stop) {
        struct pollfd p[8];
        for (int i = 0; i < n + npac; i++) {
            p[i] = (struct pollfd){ .fd = fds[i], .events = POLLIN };
        }
        if (poll(p, n + npac, 1000) <= 0) {
            continue;
        }
        for (int i = 0; i < n + npac; i++) {
            int fd = p[i].revents & POLLIN ? accept4(fds[i], NULL, NULL, SOCK_CLOEXEC) : -1;
            if (fd < 0) {
                continue;
            }
            client *c = malloc(sizeof *c);
            *c = (client){ px, fd, i >= n };
            pthread_t t;
            if (pthread_create(&t, NULL, client_thread, c) == 0) {
                pthread_detach(t);
            } else {
                close(fd);
                free(c);
            }
        }
    }
    for (int i = 0; i < n + npac; i++) {
        close(fds[i]);
    }
    return 0;
}

void sdp_proxy_stop(sdp_proxy *px)
{
    px->stop = 1;
}

static void free_list(strnode *n)
{
    while (n) {
        strnode *next = n->next;
        free(n->s);
        free(n);
        n = next;
    }
}

/* Only after sdp_proxy_run has returned (the callers never get there, see ProxyVpnDevice). */
void sdp_proxy_free(sdp_proxy *px)
{
    sdp_proxy_reset(px);
    free_list(px->noproxy);
    free_list(px->search_domains);
    free(px->host);
    free(px->pac_host);
    free(px->pac_script);
    free(px->default_proxy);
    pthread_mutex_destroy(&px->lock);
    free(px);
}
