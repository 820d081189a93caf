/*
 * syncterm_native.c - STAND-IN for the native terminal engine (libsyncterm-native.so).
 *
 * Written for this project from the C# callers (src/Linux/Services/NativeBridge.cs,
 * Controls/TerminalMouse.cs, RainwireWm/RainwireWm.cs) so that the C# client can run.
 * It is NOT the real engine: it speaks telnet and raw TCP only, draws a plain ANSI/CP437
 * cell grid (term.c), runs file transfers through lrzsz (xfer.c) and plays tracker music
 * through libxmp (audio.c).
 *
 * This file: lifecycle, connection (TCP + telnet), the data pump, sending, counters,
 * logging, the in-band message queues and the small exports that only answer plainly.
 *
 * Threads: every export takes the one engine mutex g_lock; nothing blocks while holding
 * it. Socket writes are serialised by g_sendlock, which is only ever taken without g_lock.
 * syncterm_destroy() resets state; buffers a UI-thread getter may read are static or
 * allocated once and kept.
 */
#include "internal.h"

#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_mutex_t g_sendlock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------ utilities */

void bb_add(bbuf *b, const void *d, size_t n)
{
    if (!n) return;
    if (b->len + n > b->cap) {
        size_t cap = b->cap ? b->cap : 256;
        while (cap < b->len + n) cap *= 2;
        unsigned char *p = realloc(b->p, cap);
        if (!p) return;
        b->p = p;
        b->cap = cap;
    }
    memcpy(b->p + b->len, d, n);
    b->len += n;
}

void bb_addc(bbuf *b, unsigned char c) { bb_add(b, &c, 1); }

void bb_drop(bbuf *b, size_t n)
{
    if (n >= b->len) { b->len = 0; return; }
    memmove(b->p, b->p + n, b->len - n);
    b->len -= n;
}

void bb_reset(bbuf *b) { b->len = 0; }

int copy_out(const void *src, int n, uint8_t *buf, int len)
{
    if (!buf || len <= 0 || n <= 0) return 0;
    if (n > len) n = len;
    memcpy(buf, src, (size_t)n);
    return n;
}

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void cpy(char *dst, size_t cap, const char *src)
{
    snprintf(dst, cap, "%s", src ? src : "");
}

/* ------------------------------------------------------------------ message queues */

typedef struct msg {
    struct msg *next;
    int kind;
    size_t len;
    unsigned char data[];
} msg;

static struct { msg *head, *tail; int count; size_t bytes; } g_q[Q_COUNT];

#define Q_MAX_COUNT 1024
#define Q_MAX_BYTES (8u << 20)

void q_push(int q, int kind, const void *d, size_t n)
{
    if (g_q[q].count >= Q_MAX_COUNT || g_q[q].bytes + n > Q_MAX_BYTES) return; /* full: drop */
    msg *m = malloc(sizeof(msg) + n + 1);
    if (!m) return;
    m->next = NULL;
    m->kind = kind;
    m->len = n;
    memcpy(m->data, d, n);
    m->data[n] = 0;
    if (g_q[q].tail) g_q[q].tail->next = m; else g_q[q].head = m;
    g_q[q].tail = m;
    g_q[q].count++;
    g_q[q].bytes += n;
}

static void q_pop(int q)
{
    msg *m = g_q[q].head;
    if (!m) return;
    g_q[q].head = m->next;
    if (!g_q[q].head) g_q[q].tail = NULL;
    g_q[q].count--;
    g_q[q].bytes -= m->len;
    free(m);
}

static void q_clear_all(void)
{
    for (int q = 0; q < Q_COUNT; q++)
        while (g_q[q].head) q_pop(q);
}

/* Hand out the next message. too_small: -1 = report -1 and keep the message,
 * 0 = drop messages that cannot fit (so one oversized message never blocks a queue). */
static int q_poll(int q, uint8_t *buf, int len, int keep_if_too_small, int *kind)
{
    int r = 0;
    LOCK();
    while (g_q[q].head) {
        msg *m = g_q[q].head;
        if (buf && len > 0 && m->len <= (size_t)len) {
            memcpy(buf, m->data, m->len);
            if (kind) *kind = m->kind;
            r = (int)m->len;
            q_pop(q);
            break;
        }
        if (keep_if_too_small) { r = -1; break; }
        q_pop(q);
    }
    UNLOCK();
    return r;
}

/* ------------------------------------------------------------------ engine state */

static int g_inited;
char g_files_dir[1024];
char g_download_dir[1024];

static int g_sock = -1;   /* written under g_lock; read atomically outside it */
static int g_proto;
static int g_connected;   /* 1 from connect until EOF, error or disconnect */
static int g_peer_closed;
static int g_connecting;
static unsigned g_abort_gen;

static int64_t g_tx, g_rx;
static int g_bps;
static double g_tokens, g_tok_time;

bbuf g_inq;               /* decoded input not yet on the screen */
static bbuf g_reply;      /* bytes to send once the lock is released */
static bbuf g_logq;
static int g_logging;
static bbuf g_sshlog;

int g_bell;
char g_osc_info[1024];
int g_wm_enabled;
static char g_trace_modules[1024];
static int g_hide_status;
static int g_blank_login;

/* ZMODEM auto-detection */
bbuf g_zbuf;
int g_zkind;
int g_zpushed;
static double g_ztime;   /* detection time, refreshed while a transfer runs */
static int g_zpos;
static unsigned char g_zhold[4];

static char g_single_upload[1024]; /* syncterm_queue_upload (nothing calls it) */

#define INQ_MAX (256 * 1024)
#define LOGQ_MAX (1024 * 1024)
#define SSHLOG_MAX 16000       /* the C# reader passes a 16 KiB buffer; a full log starts over */
#define ZHOLD_MAX 60.0   /* seconds a ZMODEM detection holds the screen without a transfer */

static void sshlog(const char *fmt, ...)
{
    char line[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    LOCK();
    if (g_sshlog.len + strlen(line) + 1 > SSHLOG_MAX) bb_reset(&g_sshlog);
    bb_add(&g_sshlog, line, strlen(line));
    bb_addc(&g_sshlog, '\n');
    UNLOCK();
}

/* ------------------------------------------------------------------ telnet */

enum { T_BINARY = 0, T_ECHO = 1, T_SGA = 3, T_TTYPE = 24, T_NAWS = 31 };
enum { IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240 };
enum { TS_DATA, TS_IAC, TS_OPT, TS_SB, TS_SBIAC };

static struct {
    int st, verb, cr;
    unsigned char us[256], him[256]; /* option enabled on our side / the host's side */
    unsigned char sb[64];
    int sblen;
} tn;

static void tn_cmd(int verb, int opt)
{
    unsigned char c[3] = { IAC, (unsigned char)verb, (unsigned char)opt };
    bb_add(&g_reply, c, 3);
}

void telnet_send_naws(void)
{
    if (g_proto != 3 || !g_connected || !tn.us[T_NAWS]) return;
    int w = term_width(), h = term_height();
    unsigned char v[4] = { (unsigned char)(w >> 8), (unsigned char)w, (unsigned char)(h >> 8), (unsigned char)h };
    unsigned char hdr[3] = { IAC, SB, T_NAWS };
    bb_add(&g_reply, hdr, 3);
    for (int i = 0; i < 4; i++) {
        bb_addc(&g_reply, v[i]);
        if (v[i] == IAC) bb_addc(&g_reply, IAC);
    }
    unsigned char end[2] = { IAC, SE };
    bb_add(&g_reply, end, 2);
}

static void tn_option(int verb, int opt)
{
    switch (verb) {
    case DO: /* we agree to binary, SGA, terminal type and window size; nothing else */
        if (opt == T_BINARY || opt == T_SGA || opt == T_TTYPE || opt == T_NAWS) {
            if (!tn.us[opt]) { tn.us[opt] = 1; tn_cmd(WILL, opt); }
            if (opt == T_NAWS) telnet_send_naws();
        } else tn_cmd(WONT, opt);
        break;
    case DONT:
        if (tn.us[opt]) { tn.us[opt] = 0; tn_cmd(WONT, opt); }
        break;
    case WILL: /* the host may do binary, echo and SGA */
        if (opt == T_BINARY || opt == T_ECHO || opt == T_SGA) {
            if (!tn.him[opt]) { tn.him[opt] = 1; tn_cmd(DO, opt); }
        } else tn_cmd(DONT, opt);
        break;
    case WONT:
        if (tn.him[opt]) { tn.him[opt] = 0; tn_cmd(DONT, opt); }
        break;
    }
}

static void tn_subneg(void)
{
    if (tn.sblen >= 2 && tn.sb[0] == T_TTYPE && tn.sb[1] == 1) { /* TTYPE SEND */
        static const unsigned char a[] = { IAC, SB, T_TTYPE, 0, 'A', 'N', 'S', 'I', IAC, SE };
        bb_add(&g_reply, a, sizeof a);
    }
}

static void telnet_decode_locked(const unsigned char *in, int n, bbuf *out)
{
    for (int i = 0; i < n; i++) {
        unsigned char c = in[i];
        switch (tn.st) {
        case TS_DATA:
            if (c == IAC) { tn.st = TS_IAC; break; }
            if (tn.cr && c == 0 && !tn.him[T_BINARY]) { tn.cr = 0; break; } /* CR NUL = CR */
            tn.cr = (c == '\r');
            bb_addc(out, c);
            break;
        case TS_IAC:
            if (c == IAC) { bb_addc(out, IAC); tn.cr = 0; tn.st = TS_DATA; }
            else if (c >= WILL && c <= DONT) { tn.verb = c; tn.st = TS_OPT; }
            else if (c == SB) { tn.sblen = 0; tn.st = TS_SB; }
            else tn.st = TS_DATA; /* NOP, GA, etc. */
            break;
        case TS_OPT:
            tn_option(tn.verb, c);
            tn.st = TS_DATA;
            break;
        case TS_SB:
            if (c == IAC) tn.st = TS_SBIAC;
            else if (tn.sblen < (int)sizeof tn.sb) tn.sb[tn.sblen++] = c;
            break;
        case TS_SBIAC:
            if (c == SE) { tn_subneg(); tn.st = TS_DATA; }
            else { if (c == IAC && tn.sblen < (int)sizeof tn.sb) tn.sb[tn.sblen++] = c; tn.st = TS_SB; }
            break;
        }
    }
}

/* Decode received bytes per protocol (telnet: strip negotiation; raw: as is). */
void conn_decode_locked(const unsigned char *in, int n, bbuf *out)
{
    if (g_proto == 3) telnet_decode_locked(in, n, out);
    else bb_add(out, in, (size_t)n);
}

void telnet_force_binary_locked(void)
{
    if (g_proto != 3) return;
    if (!tn.us[T_BINARY]) { tn.us[T_BINARY] = 1; tn_cmd(WILL, T_BINARY); }
    if (!tn.him[T_BINARY]) { tn.him[T_BINARY] = 1; tn_cmd(DO, T_BINARY); }
}

/* Escape outgoing user data for the connection: IAC doubled, CR NUL in telnet text mode. */
static void escape_out(const unsigned char *d, size_t n, bbuf *out, int telnet, int binary)
{
    for (size_t i = 0; i < n; i++) {
        bb_addc(out, d[i]);
        if (!telnet) continue;
        if (d[i] == IAC) bb_addc(out, IAC);
        else if (d[i] == '\r' && !binary) bb_addc(out, 0);
    }
}

/* Called with g_lock held, from term.c (DSR answers etc.). */
void reply_send(const void *d, size_t n)
{
    if (!g_connected) return;
    escape_out(d, n, &g_reply, g_proto == 3, tn.us[T_BINARY]);
}

/* ------------------------------------------------------------------ socket I/O */

int conn_fd(void) { return __atomic_load_n(&g_sock, __ATOMIC_ACQUIRE); }
int conn_is_up_locked(void) { return g_connected && g_sock >= 0; }

int sock_read_locked(unsigned char *buf, int n)
{
    if (g_sock < 0 || !g_connected) return -1;
    ssize_t r = recv(g_sock, buf, (size_t)n, MSG_DONTWAIT);
    if (r > 0) { g_rx += r; return (int)r; }
    if (r < 0 && (errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR)) return 0;
    g_connected = 0;
    g_peer_closed = 1;
    sshlog(r == 0 ? "Connection closed by the remote host" : "Connection error: %s", strerror(errno));
    return -1;
}

/* Write everything (or fail). Never called with g_lock held. Gives up when the socket
 * is replaced or closed by syncterm_disconnect, so a stalled peer cannot wedge it. */
static int sock_write_all(const unsigned char *p, size_t n)
{
    int rc = 0;
    pthread_mutex_lock(&g_sendlock);
    int fd = conn_fd();
    size_t off = 0;
    while (off < n) {
        if (fd < 0 || conn_fd() != fd) { rc = -1; break; }
        ssize_t w = send(fd, p + off, n - off, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (w > 0) { off += (size_t)w; continue; }
        if (w < 0 && (errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR)) {
            struct pollfd pf = { fd, POLLOUT, 0 };
            poll(&pf, 1, 100);
            continue;
        }
        rc = -1;
        break;
    }
    pthread_mutex_unlock(&g_sendlock);
    if (off) __atomic_add_fetch(&g_tx, (int64_t)off, __ATOMIC_RELAXED);
    return rc;
}

void flush_replies(void)
{
    bbuf out = { 0 };
    LOCK();
    if (g_reply.len) {
        out = g_reply;
        memset(&g_reply, 0, sizeof g_reply);
    }
    UNLOCK();
    if (out.len) sock_write_all(out.p, out.len);
    free(out.p);
}

int sock_send_user(const unsigned char *d, size_t n)
{
    bbuf out = { 0 };
    LOCK();
    int up = conn_is_up_locked();
    if (up) escape_out(d, n, &out, g_proto == 3, tn.us[T_BINARY]);
    UNLOCK();
    int rc = up ? sock_write_all(out.p, out.len) : -1;
    free(out.p);
    return rc;
}

static void close_socket(void)
{
    int fd;
    LOCK();
    fd = g_sock;
    __atomic_store_n(&g_sock, -1, __ATOMIC_RELEASE);
    g_connected = 0;
    UNLOCK();
    if (fd >= 0) {
        shutdown(fd, SHUT_RDWR);
        pthread_mutex_lock(&g_sendlock); /* no writer is inside send() on fd after this */
        close(fd);
        pthread_mutex_unlock(&g_sendlock);
    }
}

/* ------------------------------------------------------------------ lifecycle */

static void reset_session_locked(void)
{
    g_connected = 0;
    g_peer_closed = 0;
    g_rx = 0;
    __atomic_store_n(&g_tx, 0, __ATOMIC_RELAXED);
    g_tokens = 0;
    g_tok_time = now_s();
    bb_reset(&g_inq);
    bb_reset(&g_reply);
    bb_reset(&g_logq);
    bb_reset(&g_zbuf);
    g_logging = 0;
    g_bell = 0;
    g_zkind = g_zpushed = g_zpos = 0;
    memset(&tn, 0, sizeof tn);
    q_clear_all();
    term_reset();
    xfer_reset_locked();
}

EXPORT void syncterm_set_files_dir(const char *path)
{
    LOCK();
    cpy(g_files_dir, sizeof g_files_dir, path);
    UNLOCK();
}

EXPORT int syncterm_init(void)
{
    LOCK();
    reset_session_locked();
    term_resize(80, 25);
    g_inited = 1;
    UNLOCK();
    return 1;
}

EXPORT void syncterm_destroy(void)
{
    LOCK();
    __atomic_add_fetch(&g_abort_gen, 1, __ATOMIC_RELAXED); /* a connect in progress gives up */
    xfer_kill_locked();
    UNLOCK();
    close_socket();
    xfer_wait_idle(); /* a transfer still running would read the next session's socket */
    LOCK();
    reset_session_locked();
    g_inited = 0;
    UNLOCK();
}

/* ------------------------------------------------------------------ connect */

static const char *proto_name(int p)
{
    switch (p) {
    case 3: return "Telnet";
    case 4: return "Raw TCP";
    case 5: return "SSH";
    case 12: return "TelnetS";
    case 14: return "WebSocket";
    case 15: return "Secure WebSocket";
    default: return "unknown protocol";
    }
}

static int aborted(unsigned gen) { return __atomic_load_n(&g_abort_gen, __ATOMIC_RELAXED) != gen; }

EXPORT int syncterm_connect(const char *host, int port, int protocol, const char *username, const char *password)
{
    (void)password;
    char h[256];
    LOCK();
    unsigned gen = __atomic_load_n(&g_abort_gen, __ATOMIC_RELAXED);
    int ok = g_inited && !g_connecting && g_sock < 0;
    if (ok) g_connecting = 1;
    UNLOCK();
    sshlog("=== Connect (%s) ===", proto_name(protocol));
    sshlog("Host: %s:%d", host ? host : "(null)", port);
    if (username && *username) sshlog("Username: %s", username);
    if (!ok) {
        sshlog("ERROR: the engine is not initialised or a connection is already open");
        return 0;
    }
    if (protocol != 3 && protocol != 4) {
        sshlog("ERROR: %s is not available: this native engine stand-in only connects over "
               "Telnet and raw TCP (SSH, TelnetS and WebSocket were not rebuilt)", proto_name(protocol));
        LOCK(); g_connecting = 0; UNLOCK();
        return 0;
    }
    if (!host || !*host || port <= 0 || port > 65535) {
        sshlog("ERROR: bad host or port");
        LOCK(); g_connecting = 0; UNLOCK();
        return 0;
    }
    cpy(h, sizeof h, host);
    char ps[16];
    snprintf(ps, sizeof ps, "%d", port);

    struct addrinfo hints = { 0 }, *res = NULL;
    hints.ai_socktype = SOCK_STREAM;
    hints.ai_family = AF_UNSPEC;
    sshlog("Resolving %s", h);
    int gai = getaddrinfo(h, ps, &hints, &res);
    if (gai) sshlog("ERROR: cannot resolve %s: %s", h, gai_strerror(gai));

    int fd = -1;
    for (struct addrinfo *ai = res; ai && fd < 0 && !aborted(gen); ai = ai->ai_next) {
        char addr[128] = "?";
        getnameinfo(ai->ai_addr, ai->ai_addrlen, addr, sizeof addr, NULL, 0, NI_NUMERICHOST);
        sshlog("Connecting to %s port %d", addr, port);
        int s = socket(ai->ai_family, ai->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, ai->ai_protocol);
        if (s < 0) continue;
        int r = connect(s, ai->ai_addr, ai->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            double deadline = now_s() + 60;  /* the C# side has its own, shorter, timeout */
            for (;;) {
                struct pollfd pf = { s, POLLOUT, 0 };
                int pr = poll(&pf, 1, 100);
                if (aborted(gen) || now_s() > deadline) { errno = ETIMEDOUT; r = -1; break; }
                if (pr > 0) {
                    int err = 0;
                    socklen_t el = sizeof err;
                    getsockopt(s, SOL_SOCKET, SO_ERROR, &err, &el);
                    errno = err;
                    r = err ? -1 : 0;
                    break;
                }
            }
        }
        if (r == 0) fd = s;
        else {
            sshlog("ERROR: connect to %s failed: %s", addr, aborted(gen) ? "aborted" : strerror(errno));
            close(s);
        }
    }
    if (res) freeaddrinfo(res);

    LOCK();
    g_connecting = 0;
    if (fd >= 0 && (aborted(gen) || !g_inited)) {
        close(fd);
        fd = -1;
        sshlog("ERROR: connect aborted");
    }
    if (fd >= 0) {
        int one = 1;
        setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
        setsockopt(fd, SOL_SOCKET, SO_KEEPALIVE, &one, sizeof one);
        reset_session_locked();
        __atomic_store_n(&g_sock, fd, __ATOMIC_RELEASE);
        g_proto = protocol;
        g_connected = 1;
        sshlog("Connected (%s)", proto_name(protocol));
    }
    UNLOCK();
    return fd >= 0 ? 1 : 0;
}

EXPORT void syncterm_disconnect(void)
{
    LOCK();
    __atomic_add_fetch(&g_abort_gen, 1, __ATOMIC_RELAXED);
    xfer_kill_locked();
    UNLOCK();
    close_socket();
}

EXPORT int syncterm_is_connected(void)
{
    LOCK();
    /* after the host hangs up, stay "up" until what it sent has been shown */
    int r = g_connected || (g_peer_closed && g_sock >= 0 && g_inq.len > 0 && !g_zkind);
    UNLOCK();
    return r ? 1 : 0;
}

EXPORT void syncterm_set_ssh_blank_login(int on) { LOCK(); g_blank_login = on; UNLOCK(); }

EXPORT int syncterm_get_ssh_debug_log(uint8_t *buf, int len)
{
    LOCK();
    int r = copy_out(g_sshlog.p, (int)g_sshlog.len, buf, len);
    UNLOCK();
    return r;
}

EXPORT void syncterm_clear_ssh_debug_log(void) { LOCK(); bb_reset(&g_sshlog); UNLOCK(); }

/* ------------------------------------------------------------------ data pump */

EXPORT void syncterm_clear_zmodem_detected(void);

/* Feed one byte to the screen through the ZMODEM start detector. "**" is shown at once;
 * bytes from ZDLE on are held back until the header either completes or breaks. */
static void zdetect_byte(unsigned char c)
{
    static const unsigned char pat[5] = { '*', '*', 0x18, 'B', '0' };
    int match = g_zpos < 5 ? c == pat[g_zpos] : (c == '0' || c == '1');
    if (match) {
        if (g_zpos >= 2) g_zhold[g_zpos - 2] = c; else term_byte(c);
        if (++g_zpos == 6) {
            g_zkind = c == '0' ? -100 : -101;
            g_ztime = now_s();
            g_zpos = 0;
            bb_reset(&g_zbuf);
            bb_add(&g_zbuf, "**\x18" "B0", 5);
            bb_addc(&g_zbuf, c);
            g_zpushed = 0;
        }
        return;
    }
    if (g_zpos == 2 && c == '*') { term_byte(c); return; } /* "***": still two stars */
    for (int i = 0; i < g_zpos - 2; i++) term_byte(g_zhold[i]);
    g_zpos = c == '*' ? 1 : 0;
    term_byte(c);
}

static size_t feed_screen_locked(const unsigned char *d, size_t n)
{
    size_t i = 0;
    while (i < n && !g_zkind) zdetect_byte(d[i++]);
    if (g_logging && i) {
        if (g_logq.len + i > LOGQ_MAX) bb_drop(&g_logq, g_logq.len + i - LOGQ_MAX);
        bb_add(&g_logq, d, i);
    }
    return i;
}

static void refill_tokens_locked(void)
{
    double t = now_s(), cps = g_bps / 10.0;
    g_tokens += (t - g_tok_time) * cps;
    g_tok_time = t;
    double cap = cps / 20 + 1;   /* at most 50 ms worth of burst */
    if (g_tokens > cap) g_tokens = cap;
}

EXPORT int syncterm_process_data(void)
{
    unsigned char raw[8192];
    int got = 0, ret;
    LOCK();
    if (g_zkind && (xfer_active_locked() || now_s() - g_ztime < ZHOLD_MAX)) {
        if (xfer_active_locked()) g_ztime = now_s();
        UNLOCK();
        return 0;
    }
    if (g_zkind) syncterm_clear_zmodem_detected(); /* nobody took it up: show the data again */
    if (!g_inited || xfer_active_locked()) { UNLOCK(); return 0; }
    if (g_inq.len < INQ_MAX && g_sock >= 0) {
        int r = sock_read_locked(raw, sizeof raw);
        if (r > 0) {
            got = r;
            conn_decode_locked(raw, r, &g_inq);
        }
    }
    size_t n = g_inq.len;
    if (g_bps > 0 && n) {
        refill_tokens_locked();
        if ((double)n > g_tokens) n = (size_t)g_tokens;
        g_tokens -= (double)n;
    }
    size_t done = n ? feed_screen_locked(g_inq.p, n) : 0;
    if (g_bps > 0 && done < n) g_tokens += (double)(n - done);
    bb_drop(&g_inq, done);
    ret = g_zkind ? g_zkind : (got > (int)done ? got : (int)done);
    UNLOCK();
    flush_replies();
    return ret;
}

EXPORT int syncterm_wait_for_data(int timeoutMs)
{
    if (timeoutMs < 0) timeoutMs = 1000;
    LOCK();
    int fd = (g_inited && g_connected && !g_zkind && !xfer_active_locked()) ? g_sock : -1;
    int wait = timeoutMs;
    if (fd >= 0 && g_inq.len) {
        if (g_bps <= 0) { UNLOCK(); return 1; }
        refill_tokens_locked();
        int ms = g_tokens >= 1 ? 0 : (int)((1 - g_tokens) * 10000.0 / g_bps) + 1;
        if (ms < wait) wait = ms;
    }
    UNLOCK();
    if (fd < 0) {
        struct timespec ts = { timeoutMs / 1000, (timeoutMs % 1000) * 1000000L };
        nanosleep(&ts, NULL);
        return 0;
    }
    struct pollfd pf = { fd, POLLIN, 0 };
    int r = poll(&pf, 1, wait);
    return r > 0 || wait < timeoutMs ? 1 : 0;
}

EXPORT int syncterm_data_waiting(void)
{
    LOCK();
    int fd = g_connected ? g_sock : -1, have = g_inq.len > 0;
    UNLOCK();
    if (have) return 1;
    if (fd < 0) return -1;
    struct pollfd pf = { fd, POLLIN, 0 };
    return poll(&pf, 1, 0) > 0 ? 1 : 0;
}

EXPORT void syncterm_push_input(uint8_t *data, int len)
{
    if (!data || len <= 0) return;
    LOCK();
    if (g_inited) bb_add(&g_inq, data, (size_t)len);
    UNLOCK();
}

/* ------------------------------------------------------------------ sending */

EXPORT int syncterm_send_data(uint8_t *data, int len)
{
    if (!data || len <= 0) return 0;
    return sock_send_user(data, (size_t)len) < 0 ? -1 : len;
}

EXPORT int syncterm_send_string(const char *str)
{
    if (!str) return 0;
    size_t n = strlen(str);
    if (!n) return 0;
    return sock_send_user((const unsigned char *)str, n) < 0 ? -1 : (int)n;
}

EXPORT int syncterm_send_key(int keyCode)
{
    if (keyCode < 0 || keyCode > 255) return -1; /* only plain byte codes are sent */
    unsigned char b = (unsigned char)keyCode;
    return syncterm_send_data(&b, 1);
}

/* Keyboard translation happens in C# (TerminalCanvas.InputGenerated); these answer plainly. */
EXPORT int syncterm_get_key_modes(void) { return 0; }
EXPORT int syncterm_key_event(int evdev, int pressed) { (void)evdev; (void)pressed; return 0; }
EXPORT void syncterm_key_release_all(void) {}

/* ------------------------------------------------------------------ stats, speed, logging */

EXPORT int syncterm_get_connection_stats(int64_t *stats)
{
    if (!stats) return -1;
    LOCK();
    stats[0] = __atomic_load_n(&g_tx, __ATOMIC_RELAXED);
    stats[1] = g_rx;
    stats[2] = 0;
    stats[3] = 0;
    UNLOCK();
    return 0;
}

EXPORT int syncterm_get_status_info(uint8_t *buffer, int bufferLen)
{
    char s[128];
    LOCK();
    snprintf(s, sizeof s, "%s|%lld|%lld", g_connected ? "ONLINE" : "OFFLINE", (long long)g_rx,
             (long long)__atomic_load_n(&g_tx, __ATOMIC_RELAXED));
    UNLOCK();
    return copy_out(s, (int)strlen(s), buffer, bufferLen);
}

EXPORT void syncterm_set_emulated_bps(int bps)
{
    LOCK();
    g_bps = bps > 0 ? bps : 0;
    g_tokens = 0;
    g_tok_time = now_s();
    UNLOCK();
}

EXPORT int syncterm_get_effective_bps(void) { LOCK(); int b = g_bps; UNLOCK(); return b; }

EXPORT void syncterm_set_logging_enabled(int enabled)
{
    LOCK();
    g_logging = enabled != 0;   /* what is queued stays for the logger's last drain */
    UNLOCK();
}

EXPORT int syncterm_get_logged_data(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int n = copy_out(g_logq.p, (int)g_logq.len, buffer, bufferLen);
    bb_drop(&g_logq, (size_t)n);
    UNLOCK();
    return n;
}

EXPORT void syncterm_set_hide_status_line(int hide) { LOCK(); g_hide_status = hide; UNLOCK(); }

/* ------------------------------------------------------------------ in-band channels */

EXPORT int syncterm_check_bell(void)
{
    LOCK();
    int b = g_bell;
    g_bell = 0;
    UNLOCK();
    return b;
}

EXPORT int syncterm_check_audio_command(void)
{
    LOCK();
    int r = g_q[Q_AUDIO].head != NULL;
    UNLOCK();
    return r;
}

EXPORT int syncterm_get_audio_command(uint8_t *buffer, int bufferLen) { return q_poll(Q_AUDIO, buffer, bufferLen, 0, NULL); }
EXPORT int syncterm_ui_poll(uint8_t *buffer, int bufferLen) { return q_poll(Q_UI, buffer, bufferLen, 0, NULL); }
EXPORT int syncterm_pic_poll(uint8_t *buffer, int bufferLen) { return q_poll(Q_PIC, buffer, bufferLen, 0, NULL); }
EXPORT int syncterm_trace_poll(uint8_t *buffer, int bufferLen) { return q_poll(Q_TRACE, buffer, bufferLen, 0, NULL); }
EXPORT int syncterm_wm_poll(uint8_t *buffer, int bufferLen) { return q_poll(Q_WM, buffer, bufferLen, 1, NULL); }

/* Added for OscExtras: next queued OSC payload. kind = OSC number (0/1/2 reported as 2).
 * Returns the payload length, 0 when empty, -1 when buf is too small (message kept). */
EXPORT int syncterm_osc_poll(int *kind, char *buf, int size)
{
    int k = 0;
    int r = q_poll(Q_OSC, (uint8_t *)buf, size, 1, &k);
    if (kind) *kind = r > 0 ? k : 0;
    return r;
}

/* Added for OscExtras: what the client advertises; sent back when a board asks (term.c). */
EXPORT void syncterm_set_osc_info(const char *info)
{
    LOCK();
    cpy(g_osc_info, sizeof g_osc_info, info);
    UNLOCK();
}

EXPORT void syncterm_trace_set_modules(const char *modules)
{
    LOCK();
    cpy(g_trace_modules, sizeof g_trace_modules, modules);
    UNLOCK();
}

EXPORT void syncterm_wm_set_enabled(int enabled) { LOCK(); g_wm_enabled = enabled != 0; UNLOCK(); }

/* ------------------------------------------------------------------ ZMODEM detection exports */

EXPORT int syncterm_is_zmodem_detected(void) { LOCK(); int r = g_zkind != 0; UNLOCK(); return r; }

EXPORT int syncterm_get_zmodem_buffer(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int r = copy_out(g_zbuf.p, (int)g_zbuf.len, buffer, bufferLen);
    UNLOCK();
    return r;
}

EXPORT void syncterm_clear_zmodem_detected(void)
{
    LOCK();
    g_zkind = 0;
    g_zpushed = 0;
    bb_reset(&g_zbuf);
    UNLOCK();
}

/* The caught header goes to the next transfer's child before anything else. */
EXPORT int syncterm_push_zmodem_buffer(void)
{
    LOCK();
    int r = g_zbuf.len > 0;
    g_zpushed = r;
    UNLOCK();
    return r;
}

/* Single-file upload queue: nothing calls these; they store and answer plainly. */
EXPORT void syncterm_queue_upload(const char *filePath) { LOCK(); cpy(g_single_upload, sizeof g_single_upload, filePath); UNLOCK(); }
EXPORT int syncterm_is_upload_queued(void) { LOCK(); int r = g_single_upload[0] != 0; UNLOCK(); return r; }
EXPORT int syncterm_is_upload_ready(void) { return 0; }
EXPORT void syncterm_clear_upload_queue(void) { LOCK(); g_single_upload[0] = 0; UNLOCK(); }
EXPORT int syncterm_get_queued_upload(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int r = copy_out(g_single_upload, (int)strlen(g_single_upload), buffer, bufferLen);
    UNLOCK();
    return r;
}

/* ------------------------------------------------------------------ sixel: not rebuilt */

EXPORT int syncterm_has_sixel_data(void) { return 0; }
EXPORT int syncterm_is_sixel_dirty(void) { return 0; }
EXPORT int syncterm_get_sixel_dimensions(int *width, int *height)
{
    if (width) *width = 0;
    if (height) *height = 0;
    return 0;
}
EXPORT int syncterm_get_sixel_buffer(int *buffer, int bufferLen) { (void)buffer; (void)bufferLen; return 0; }
EXPORT int syncterm_copy_sixel_pixels(intptr_t dest, int destW, int destH, int destStride, int full,
                                      int *x, int *y, int *w, int *h, int *bw, int *bh)
{
    (void)dest; (void)destW; (void)destH; (void)destStride; (void)full;
    int *outs[] = { x, y, w, h, bw, bh };
    for (int i = 0; i < 6; i++)
        if (outs[i]) *outs[i] = 0;
    return 0;
}
