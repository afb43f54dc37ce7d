/*
 * Stand-in, not part of VelviRix: libXray, the Xray-core proxy engine built as a C library, which
 * the daemon (libXray.so) and the Windows service (libXray.dll) load. It answers the same entry
 * points, CGoInvoke and CGoFree, with the JSON envelope LibXray.cs sends:
 *   {"apiVersion":3,"method":..,"payload":{..}} -> {"success":..,"data":..,"error":..}
 * It carries no proxy engine; each answer is computed from the request:
 *   xrayVersion                  this stand-in's version
 *   convertShareLinksToXrayJson  {"outbounds":[..]} read from vless://, vmess://, trojan://, ss://,
 *                                hysteria2:// and hy2:// links (protocol, server address and port,
 *                                user or password, transport, #name);
 *                                an error when no link in the text is usable
 *   runXray / stopXray           keep the running state; runXray refuses a config without
 *                                outbounds or whose proxy outbound (tagged "proxy", or untagged)
 *                                lacks a server address/port
 *   getXrayState                 {"running":bool}
 *   pingBatch                    for each config, a real TCP connect to its proxy outbound's server
 *                                within the timeout: [{"index":i,"delay":ms}|{"index":i,"error":..}]
 *   getWindowsVpnUplink          {"fingerprint":..} of this machine's default route (interface,
 *                                index, gateway), read from /proc/net/route
 * Built by ../Makefile into ../bin/libXray.so.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <net/if.h>
#include <netdb.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define VERSION "0.0.0-stand-in"

/* ---- a minimal JSON reader ---- */
enum { JNULL, JBOOL, JNUM, JSTR, JARR, JOBJ };
typedef struct J { int t; double n; char *s, *k; struct J *kid, *next; } J;

static void jfree(J *j) {
    while (j) { J *n = j->next; jfree(j->kid); free(j->s); free(j->k); free(j); j = n; }
}

static void ws(const char **p) { while (**p == ' ' || **p == '\t' || **p == '\n' || **p == '\r') (*p)++; }

static void utf8(char **o, unsigned c) {
    if (c < 0x80) *(*o)++ = c;
    else if (c < 0x800) { *(*o)++ = 0xC0 | c >> 6; *(*o)++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *(*o)++ = 0xE0 | c >> 12; *(*o)++ = 0x80 | (c >> 6 & 63); *(*o)++ = 0x80 | (c & 63); }
    else { *(*o)++ = 0xF0 | c >> 18; *(*o)++ = 0x80 | (c >> 12 & 63); *(*o)++ = 0x80 | (c >> 6 & 63); *(*o)++ = 0x80 | (c & 63); }
}

static char *jstring(const char **p) {
    if (**p != '"') return NULL;
    const char *s = ++*p;
    char *out = malloc(strlen(s) + 1), *o = out;
    while (**p && **p != '"') {
        char c = *(*p)++;
        if (c != '\\') { *o++ = c; continue; }
        c = *(*p)++;
        switch (c) {
        case 'b': *o++ = '\b'; break; case 'f': *o++ = '\f'; break; case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break; case 't': *o++ = '\t'; break;
        case 'u': {
            unsigned u = 0;
            if (sscanf(*p, "%4x", &u) != 1) { free(out); return NULL; }
            *p += 4;
            if (u >= 0xD800 && u < 0xDC00 && (*p)[0] == '\\' && (*p)[1] == 'u') {
                unsigned lo = 0;
                if (sscanf(*p + 2, "%4x", &lo) == 1) { u = 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00); *p += 6; }
            }
            utf8(&o, u);
            break;
        }
        case 0: free(out); return NULL;
        default: *o++ = c;
        }
    }
    if (**p != '"') { free(out); return NULL; }
    (*p)++;
    *o = 0;
    return out;
}

static J *jvalue(const char **p, int depth) {
    ws(p);
    if (depth > 64) return NULL;
    J *j = calloc(1, sizeof *j);
    if (**p == '{' || **p == '[') {
        int obj = *(*p)++ == '{';
        j->t = obj ? JOBJ : JARR;
        J **tail = &j->kid;
        ws(p);
        if (**p == (obj ? '}' : ']')) { (*p)++; return j; }
        for (;;) {
            char *key = NULL;
            if (obj) {
                ws(p);
                if (!(key = jstring(p))) goto bad;
                ws(p);
                if (*(*p)++ != ':') { free(key); goto bad; }
            }
            J *v = jvalue(p, depth + 1);
            if (!v) { free(key); goto bad; }
            v->k = key;
            *tail = v; tail = &v->next;
            ws(p);
            if (**p == ',') { (*p)++; continue; }
            if (**p == (obj ? '}' : ']')) { (*p)++; return j; }
            goto bad;
        }
    }
    if (**p == '"') { j->t = JSTR; if ((j->s = jstring(p))) return j; goto bad; }
    if (!strncmp(*p, "true", 4)) { j->t = JBOOL; j->n = 1; *p += 4; return j; }
    if (!strncmp(*p, "false", 5)) { j->t = JBOOL; *p += 5; return j; }
    if (!strncmp(*p, "null", 4)) { j->t = JNULL; *p += 4; return j; }
    char *end;
    j->t = JNUM;
    j->n = strtod(*p, &end);
    if (end != *p) { *p = end; return j; }
bad:
    jfree(j);
    return NULL;
}

static J *jparse(const char *text) {
    if (!text) return NULL;
    const char *p = text;
    J *j = jvalue(&p, 0);
    ws(&p);
    if (j && *p) { jfree(j); return NULL; }
    return j;
}

static J *jget(J *o, const char *key) {
    if (!o || o->t != JOBJ) return NULL;
    for (J *k = o->kid; k; k = k->next) if (!strcmp(k->k, key)) return k;
    return NULL;
}

static const char *jstr(J *o, const char *key) { J *v = jget(o, key); return v && v->t == JSTR ? v->s : NULL; }

static J *jat(J *a, int i) {
    if (!a || a->t != JARR) return NULL;
    J *k = a->kid;
    while (k && i--) k = k->next;
    return k;
}

/* a number, or a string holding one (vmess links carry both); -1 when absent */
static long jlong(J *v) {
    if (v && v->t == JNUM) return (long)v->n;
    if (v && v->t == JSTR && *v->s) { char *e; long n = strtol(v->s, &e, 10); return *e ? -1 : n; }
    return -1;
}

/* ---- output ---- */
typedef struct { char *p; size_t n, cap; } B;

static void put(B *b, const char *fmt, ...) {
    va_list ap;
    for (;;) {
        va_start(ap, fmt);
        int n = vsnprintf(b->p + b->n, b->cap - b->n, fmt, ap);
        va_end(ap);
        if (b->p && b->n + n < b->cap) { b->n += n; return; }
        b->cap = (b->cap + n) * 2 + 64;
        b->p = realloc(b->p, b->cap);
    }
}

static void qstr(B *b, const char *s) {
    put(b, "\"");
    for (; s && *s; s++) {
        unsigned char c = *s;
        if (c == '"' || c == '\\') put(b, "\\%c", c);
        else if (c < 0x20) put(b, "\\u%04x", c);
        else put(b, "%c", c);
    }
    put(b, "\"");
}

static char *answer(int ok, const char *data, const char *error) {
    B b = {0};
    put(&b, "{\"success\":%s,\"data\":%s,\"error\":", ok ? "true" : "false", data ? data : "null");
    if (error) qstr(&b, error); else put(&b, "null");
    put(&b, "}");
    return b.p;
}

/* ---- share links ---- */
static char *pct(const char *s, size_t n) {
    char *out = malloc(n + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        unsigned x;
        if (s[i] == '%' && i + 2 < n && isxdigit(s[i + 1]) && isxdigit(s[i + 2]) && sscanf(s + i + 1, "%2x", &x) == 1) {
            *o++ = x; i += 2;
        }
        else *o++ = s[i];
    }
    *o = 0;
    return out;
}

static char *b64(const char *s, size_t n) {
    static const char *abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    char *out = malloc(n + 1), *o = out;
    unsigned acc = 0, bits = 0;
    for (size_t i = 0; i < n && s[i] != '='; i++) {
        char c = s[i] == '-' ? '+' : s[i] == '_' ? '/' : s[i];
        const char *at = c ? strchr(abc, c) : NULL;
        if (!at) { free(out); return NULL; }
        acc = acc << 6 | (unsigned)(at - abc);
        if ((bits += 6) >= 8) { bits -= 8; *o++ = acc >> bits & 0xFF; }
    }
    *o = 0;
    return out;
}

/* a query parameter of the link, percent-decoded, or NULL */
static char *param(const char *query, const char *name) {
    size_t len = strlen(name);
    for (const char *q = query; q && *q; ) {
        const char *end = q + strcspn(q, "&");
        if (!strncmp(q, name, len) && q[len] == '=') return pct(q + len + 1, end - q - len - 1);
        q = *end ? end + 1 : end;
    }
    return NULL;
}

/* host:port or [v6]:port of len bytes; the port is required */
static int hostport(const char *s, size_t len, char *host, size_t hostcap, long *port) {
    const char *end = s + len, *h = s, *colon;
    if (*s == '[') {
        const char *close = memchr(s, ']', len);
        if (!close || close + 1 >= end || close[1] != ':') return 0;
        h = s + 1; colon = close + 1;
    } else if (!(colon = memrchr(s, ':', len))) return 0;
    size_t hl = (*s == '[' ? colon - 1 : colon) - h, dl = end - colon - 1;
    char digits[8] = {0}, *e;
    if (hl == 0 || hl >= hostcap || dl == 0 || dl >= sizeof digits) return 0;
    memcpy(host, h, hl); host[hl] = 0;
    memcpy(digits, colon + 1, dl);
    *port = strtol(digits, &e, 10);
    return *e == 0;
}

static void stream(B *b, const char *net, const char *sec, const char *sni, const char *query) {
    put(b, ",\"streamSettings\":{\"network\":");
    qstr(b, net && *net ? net : "tcp");
    put(b, ",\"security\":");
    qstr(b, sec && *sec ? sec : "none");
    if (sec && !strcmp(sec, "tls")) { put(b, ",\"tlsSettings\":{\"serverName\":"); qstr(b, sni); put(b, "}"); }
    if (sec && !strcmp(sec, "reality")) {
        char *pbk = param(query, "pbk"), *sid = param(query, "sid"), *fp = param(query, "fp");
        put(b, ",\"realitySettings\":{\"serverName\":"); qstr(b, sni);
        put(b, ",\"publicKey\":"); qstr(b, pbk);
        put(b, ",\"shortId\":"); qstr(b, sid);
        put(b, ",\"fingerprint\":"); qstr(b, fp ? fp : "chrome");
        put(b, "}");
        free(pbk); free(sid); free(fp);
    }
    put(b, "}");
}

static void server(B *b, const char *host, long port) {
    put(b, "\"address\":"); qstr(b, host); put(b, ",\"port\":%ld", port);
}

/* Appends one outbound for link; 0 when the link is not usable. */
static int outbound(B *b, const char *link) {
    const char *sep = strstr(link, "://");
    if (!sep) return 0;
    size_t sl = sep - link;
    const char *rest = sep + 3, *hash = strchr(rest, '#');
    size_t rl = hash ? (size_t)(hash - rest) : strlen(rest);
    char *name = hash ? pct(hash + 1, strlen(hash + 1)) : NULL;
    char host[256];
    long port;
    int ok = 0;
    if (sl == 5 && !strncasecmp(link, "vmess", 5)) {
        char *text = b64(rest, rl);
        J *v = jparse(text);
        const char *add = jstr(v, "add");
        port = jlong(jget(v, "port"));
        if (add && *add && port >= 0) {
            const char *ps = jstr(v, "ps"), *scy = jstr(v, "scy");
            put(b, "{\"protocol\":\"vmess\",\"settings\":{\"vnext\":[{");
            server(b, add, port);
            put(b, ",\"users\":[{\"id\":"); qstr(b, jstr(v, "id"));
            put(b, ",\"alterId\":%ld,\"security\":", jlong(jget(v, "aid")) > 0 ? jlong(jget(v, "aid")) : 0);
            qstr(b, scy && *scy ? scy : "auto");
            put(b, "}]}]}");
            stream(b, jstr(v, "net"), jstr(v, "tls"), jstr(v, "sni"), NULL);
            if (ps || name) { put(b, ",\"name\":"); qstr(b, ps ? ps : name); }
            put(b, "}");
            ok = 1;
        }
        jfree(v); free(text); free(name);
        return ok;
    }
    if (sl == 2 && !strncasecmp(link, "ss", 2)) {
        /* SIP002 ss://base64(method:password)@host:port or the older ss://base64(method:password@host:port) */
        char *at = memrchr(rest, '@', rl), *user = NULL, *plain = NULL;
        const char *hp;
        size_t hl;
        if (at) {
            user = b64(rest, at - rest);
            if (!user || !strchr(user, ':')) { free(user); user = pct(rest, at - rest); }
            hp = at + 1; hl = rl - (at + 1 - rest);
        } else {
            plain = b64(rest, strcspn(rest, "?/#"));
            char *pat = plain ? strrchr(plain, '@') : NULL;
            if (pat) { *pat = 0; user = strdup(plain); hp = pat + 1; hl = strlen(hp); }
            else { hp = NULL; hl = 0; }
        }
        if (hp) hl = strcspn(hp, "?/#") < hl ? strcspn(hp, "?/#") : hl;
        char *colon = user ? strchr(user, ':') : NULL;
        if (colon && hp && hostport(hp, hl, host, sizeof host, &port)) {
            *colon = 0;
            put(b, "{\"protocol\":\"shadowsocks\",\"settings\":{\"servers\":[{");
            server(b, host, port);
            put(b, ",\"method\":"); qstr(b, user);
            put(b, ",\"password\":"); qstr(b, colon + 1);
            put(b, "}]}");
            stream(b, "tcp", "none", NULL, NULL);
            if (name) { put(b, ",\"name\":"); qstr(b, name); }
            put(b, "}");
            ok = 1;
        }
        free(user); free(plain); free(name);
        return ok;
    }
    int vless = sl == 5 && !strncasecmp(link, "vless", 5), trojan = sl == 6 && !strncasecmp(link, "trojan", 6);
    int hy2 = (sl == 9 && !strncasecmp(link, "hysteria2", 9)) || (sl == 3 && !strncasecmp(link, "hy2", 3));
    if (!vless && !trojan && !hy2) { free(name); return 0; }
    /* userinfo@host:port[/][?query] */
    char *body = strndup(rest, rl), *q = strchr(body, '?');
    if (q) *q++ = 0;
    char *at = strrchr(body, '@');
    if (at) {
        *at = 0;
        size_t hl = strcspn(at + 1, "/");
        if (*body && hostport(at + 1, hl, host, sizeof host, &port)) {
            char *user = pct(body, strlen(body)), *net = param(q, "type"), *sec = param(q, "security");
            char *sni = param(q, "sni"), *flow = param(q, "flow"), *enc = param(q, "encryption");
            if (vless) {
                put(b, "{\"protocol\":\"vless\",\"settings\":{\"vnext\":[{");
                server(b, host, port);
                put(b, ",\"users\":[{\"id\":"); qstr(b, user);
                put(b, ",\"encryption\":"); qstr(b, enc && *enc ? enc : "none");
                if (flow && *flow) { put(b, ",\"flow\":"); qstr(b, flow); }
                put(b, "}]}]}");
            } else {
                put(b, "{\"protocol\":\"%s\",\"settings\":{\"servers\":[{", trojan ? "trojan" : "hysteria2");
                server(b, host, port);
                put(b, ",\"password\":"); qstr(b, user);
                put(b, "}]}");
            }
            stream(b, hy2 ? "hysteria2" : net, sec ? sec : vless ? "none" : "tls", sni ? sni : host, q);
            if (name) { put(b, ",\"name\":"); qstr(b, name); }
            put(b, "}");
            free(user); free(net); free(sec); free(sni); free(flow); free(enc);
            ok = 1;
        }
    }
    free(body); free(name);
    return ok;
}

static char *convert(J *payload) {
    const char *text = jstr(payload, "text");
    B b = {0};
    put(&b, "{\"outbounds\":[");
    int count = 0;
    char *copy = strdup(text ? text : ""), *save = NULL;
    for (char *link = strtok_r(copy, " \t\r\n", &save); link; link = strtok_r(NULL, " \t\r\n", &save)) {
        size_t mark = b.n;
        if (count) put(&b, ",");
        if (outbound(&b, link)) count++;
        else b.n = mark, b.p[mark] = 0;
    }
    free(copy);
    put(&b, "]}");
    char *r = count ? answer(1, b.p, NULL) : answer(0, NULL, "no usable share link in the text");
    free(b.p);
    return r;
}

/* ---- running state ---- */
static int running;

/* The server of a proxy outbound: settings.vnext[0], settings.servers[0] or settings itself. */
static int server_of(J *ob, const char **addr, long *port) {
    J *s = jget(ob, "settings"), *first = jat(jget(s, "vnext"), 0);
    if (!first) first = jat(jget(s, "servers"), 0);
    if (!first) first = s;
    *addr = jstr(first, "address");
    *port = jlong(jget(first, "port"));
    return *addr && **addr && *port > 0 && *port < 65536;
}

static int is_proxy(const char *protocol) {
    static const char *names[] = {"vless", "vmess", "trojan", "shadowsocks", "socks", "http", NULL};
    for (int i = 0; names[i]; i++) if (!strcmp(protocol, names[i])) return 1;
    return 0;
}

static char *run(J *payload) {
    if (running) return answer(0, NULL, "Xray is already running");
    J *config = jparse(jstr(payload, "xrayJson")), *outbounds = jget(config, "outbounds");
    char error[128] = "";
    if (!config || config->t != JOBJ) snprintf(error, sizeof error, "the config is not a JSON object");
    else if (!jat(outbounds, 0)) snprintf(error, sizeof error, "the config has no outbounds");
    int i = 0;
    for (J *ob = outbounds ? outbounds->kid : NULL; ob && !*error; ob = ob->next, i++) {
        const char *protocol = jstr(ob, "protocol"), *addr;
        long port;
        if (!protocol) snprintf(error, sizeof error, "outbound %d has no protocol", i);
        else if (is_proxy(protocol) && (!jstr(ob, "tag") || !strcmp(jstr(ob, "tag"), "proxy")) && !server_of(ob, &addr, &port))
            snprintf(error, sizeof error, "outbound %d (%s): no valid server address and port", i, protocol);
    }
    jfree(config);
    if (*error) return answer(0, NULL, error);
    running = 1;
    return answer(1, "null", NULL);
}

/* ---- pingBatch: a TCP connect to each config's server ---- */
static double now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

static char *ping(J *payload) {
    J *configs = jget(payload, "configs");
    long timeout = jlong(jget(payload, "timeout"));
    int n = 0;
    for (J *c = configs && configs->t == JARR ? configs->kid : NULL; c; c = c->next) n++;
    int *fd = calloc(n + 1, sizeof *fd);
    double *start = calloc(n + 1, sizeof *start);
    char **error = calloc(n + 1, sizeof *error);
    long *delay = calloc(n + 1, sizeof *delay);
    int i = 0;
    for (J *c = n ? configs->kid : NULL; c; c = c->next, i++) {
        fd[i] = -1;
        J *config = jparse(jstr(c, "xrayJson")), *chosen = NULL;
        const char *tag = jstr(c, "outboundTag"), *addr;
        long port;
        for (J *ob = jget(config, "outbounds") ? jget(config, "outbounds")->kid : NULL; ob; ob = ob->next)
            if (!chosen || (tag && jstr(ob, "tag") && !strcmp(jstr(ob, "tag"), tag))) chosen = ob;
        struct addrinfo hints = {.ai_socktype = SOCK_STREAM}, *ai = NULL;
        char ports[8];
        if (!chosen || !server_of(chosen, &addr, &port)) error[i] = strdup("no server in the config");
        else if (snprintf(ports, sizeof ports, "%ld", port), getaddrinfo(addr, ports, &hints, &ai) != 0)
            error[i] = strdup("cannot resolve the server address");
        else {
            fd[i] = socket(ai->ai_family, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
            start[i] = now_ms();
            if (fd[i] < 0 || (connect(fd[i], ai->ai_addr, ai->ai_addrlen) < 0 && errno != EINPROGRESS)) {
                error[i] = strdup(strerror(errno));
            }
        }
        if (ai) freeaddrinfo(ai);
        jfree(config);
    }
    double deadline = now_ms() + (timeout > 0 ? timeout : 5) * 1000.0;
    struct pollfd *pfd = calloc(n + 1, sizeof *pfd);
    for (;;) {
        int waiting = 0;
        for (i = 0; i < n; i++) {
            pfd[i].fd = fd[i] >= 0 && !error[i] && !delay[i] ? fd[i] : -1;
            pfd[i].events = POLLOUT;
            waiting += pfd[i].fd >= 0;
        }
        double left = deadline - now_ms();
        if (!waiting || left <= 0) break;
        if (poll(pfd, n, (int)left + 1) < 0 && errno != EINTR) break;
        for (i = 0; i < n; i++) {
            if (pfd[i].fd < 0 || !pfd[i].revents) continue;
            int err = 0;
            socklen_t len = sizeof err;
            getsockopt(fd[i], SOL_SOCKET, SO_ERROR, &err, &len);
            if (err) error[i] = strdup(strerror(err));
            else {
                long ms = (long)(now_ms() - start[i] + 0.999);
                delay[i] = ms > 0 ? ms : 1;
            }
        }
    }
    B b = {0};
    put(&b, "[");
    for (i = 0; i < n; i++) {
        put(&b, "%s{\"index\":%d,", i ? "," : "", i);
        if (delay[i]) put(&b, "\"delay\":%ld}", delay[i]);
        else { put(&b, "\"error\":"); qstr(&b, error[i] ? error[i] : "timeout"); put(&b, "}"); }
        if (fd[i] >= 0) close(fd[i]);
        free(error[i]);
    }
    put(&b, "]");
    free(fd); free(start); free(error); free(delay); free(pfd);
    char *r = answer(1, b.p, NULL);
    free(b.p);
    return r;
}

/* ---- the uplink: the default route with the lowest metric ---- */
static char *uplink(void) {
    FILE *f = fopen("/proc/net/route", "r");
    char line[512], iface[IF_NAMESIZE + 1], best[IF_NAMESIZE + 1] = "";
    unsigned dest, gw, flags, mask, bestgw = 0;
    int metric, bestmetric = 0;
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%16s %x %x %x %*d %*d %d %x", iface, &dest, &gw, &flags, &metric, &mask) == 6
            && dest == 0 && mask == 0 && (flags & 1) && (!*best || metric < bestmetric)) {
            strcpy(best, iface); bestgw = gw; bestmetric = metric;
        }
    }
    if (f) fclose(f);
    if (!*best) return answer(0, NULL, "no default route");
    struct in_addr a = {.s_addr = bestgw};
    char fp[128];
    snprintf(fp, sizeof fp, "%s#%u via %s", best, if_nametoindex(best), inet_ntoa(a));
    B b = {0};
    put(&b, "{\"fingerprint\":"); qstr(&b, fp); put(&b, "}");
    char *r = answer(1, b.p, NULL);
    free(b.p);
    return r;
}

char *CGoInvoke(char *requestJson) {
    J *request = jparse(requestJson), *payload = jget(request, "payload");
    const char *method = jstr(request, "method");
    char *r;
    if (!method) r = answer(0, NULL, "unreadable request");
    else if (!strcmp(method, "xrayVersion")) r = answer(1, "{\"version\":\"" VERSION "\"}", NULL);
    else if (!strcmp(method, "convertShareLinksToXrayJson")) r = convert(payload);
    else if (!strcmp(method, "runXray")) r = run(payload);
    else if (!strcmp(method, "stopXray")) { running = 0; r = answer(1, "null", NULL); }
    else if (!strcmp(method, "getXrayState")) r = answer(1, running ? "{\"running\":true}" : "{\"running\":false}", NULL);
    else if (!strcmp(method, "pingBatch")) r = ping(payload);
    else if (!strcmp(method, "getWindowsVpnUplink")) r = uplink();
    else {
        char error[160];
        snprintf(error, sizeof error, "unknown method %.100s", method);
        r = answer(0, NULL, error);
    }
    jfree(request);
    return r;
}

void CGoFree(char *value) { free(value); }
