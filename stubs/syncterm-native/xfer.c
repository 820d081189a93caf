/*
 * xfer.c - file transfers of the STAND-IN native terminal engine (not the real engine;
 * written for this project from the C# callers so the C# client can run).
 *
 * ZMODEM, XMODEM and YMODEM are not implemented here: Debian's lrzsz programs (rz, sz,
 * rx, sx, rb, sb, or their l-prefixed names) run as child processes whose stdin/stdout
 * are relayed over the connection (telnet-escaped). Their stderr (-vv/-vvv) gives the
 * file names and byte counts reported to the C# transfer dialog.
 *
 * Every transfer starter blocks for the whole transfer; it returns -1 when it cannot start
 * (state 4 with the reason), otherwise 0 once the state is 3, 4 or 5.
 */
#include "internal.h"

#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

enum { X_IDLE, X_RECV, X_SEND, X_DONE, X_ERROR, X_CANCELLED };

static int x_state, x_active, x_cancel, x_index, x_count;
static pid_t x_pid;
static int64_t x_cur, x_total, x_sum;
static unsigned int x_rxblock;   /* largest ZMODEM data subpacket rz reported (zrdat32/zrdata) */
static char x_fname[512], x_err[512];
static char x_dir[1024];         /* where rx/rb write the file they receive (their working folder) */
static bbuf x_log;
static int z8k;
static char **uq;
static int uq_n;

#define XLOG_MAX (256 * 1024)

static void xlog(char level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void xlog(char level, const char *fmt, ...)
{
    char line[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line + 1, sizeof line - 1, fmt, ap);
    va_end(ap);
    line[0] = level;
    LOCK();
    if (x_log.len + strlen(line) + 1 > XLOG_MAX) bb_reset(&x_log);
    bb_add(&x_log, line, strlen(line));
    bb_addc(&x_log, '\n');
    UNLOCK();
}

static void fail(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void fail(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    LOCK();
    vsnprintf(x_err, sizeof x_err, fmt, ap);
    x_state = X_ERROR;
    UNLOCK();
    va_end(ap);
    xlog('E', "%s", x_err);
}

int xfer_active_locked(void) { return x_active; }

void xfer_kill_locked(void)
{
    if (x_active) {
        if (conn_is_up_locked()) x_cancel = 1; /* after the board hung up it ends as a lost connection */
        if (x_pid > 0) kill(x_pid, SIGTERM);
    }
}

void xfer_reset_locked(void)
{
    /* A running transfer is stopped. An ended one keeps its state and error for the dialog that
       is still reading them; syncterm_transfer_reset clears them before the next transfer. */
    xfer_kill_locked();
}

/* Waits (up to 6 s) until no transfer runs, so a stopped one has let go of the connection. */
void xfer_wait_idle(void)
{
    for (int i = 0; i < 60; i++) {
        LOCK();
        int active = x_active;
        UNLOCK();
        if (!active) return;
        struct timespec ts = { 0, 100000000L };
        nanosleep(&ts, NULL);
    }
}

/* lrzsz program by its plain name or Debian's/others' l-prefixed name; NULL if missing. */
static const char *find_prog(const char *name, char *out, size_t cap)
{
    const char *dirs[] = { "/usr/bin", "/usr/local/bin", "/bin", NULL };
    char lname[16];
    snprintf(lname, sizeof lname, "l%s", name);
    const char *names[] = { name, lname };
    for (int n = 0; n < 2; n++)
        for (int d = 0; dirs[d]; d++) {
            snprintf(out, cap, "%s/%s", dirs[d], names[n]);
            if (access(out, X_OK) == 0) return out;
        }
    const char *path = getenv("PATH");
    for (int n = 0; path && n < 2; n++) {
        const char *p = path;
        while (*p) {
            const char *e = strchr(p, ':');
            size_t l = e ? (size_t)(e - p) : strlen(p);
            snprintf(out, cap, "%.*s/%s", (int)l, p, names[n]);
            if (l && access(out, X_OK) == 0) return out;
            p += l + (e ? 1 : 0);
        }
    }
    return NULL;
}

static void mkdirs(const char *dir)
{
    char p[1024];
    snprintf(p, sizeof p, "%s", dir);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}

static void download_dir(char *out, size_t cap)
{
    LOCK();
    if (g_download_dir[0]) snprintf(out, cap, "%s", g_download_dir);
    else if (getenv("HOME")) snprintf(out, cap, "%s/Downloads", getenv("HOME"));
    else snprintf(out, cap, "%s", g_files_dir[0] ? g_files_dir : "/tmp");
    UNLOCK();
    mkdirs(out);
}

/* One line of the child's stderr: progress, file names, or a raw diagnostic line. */
static void child_line(char *s, int sending)
{
    long long a, b;
    unsigned long n;
    while (*s == ' ') s++;
    if (!*s) return;
    for (const char *z = s; (z = strstr(z, "zrdat")); z += 5)   /* rz -vvv glues these to other lines */
        if (sscanf(z, "zrdat32: %lu", &n) == 1 || sscanf(z, "zrdata: %lu", &n) == 1) {
            LOCK(); if (n > x_rxblock) x_rxblock = (unsigned int)n; UNLOCK();
        }
    if (!strncmp(s, "Bytes Sent:", 11) || !strncmp(s, "Bytes received:", 15)) {
        const char *v = s + (s[6] == 'S' ? 11 : 15);
        int k = sscanf(v, " %lld/ %lld", &a, &b);
        LOCK();
        if (k >= 1) x_cur = a;
        if (k == 2) x_total = b;
        else if (k == 1 && x_total <= 0) x_total = a; /* the final line has no total */
        UNLOCK();
        return;
    }
    if (!strncmp(s, "Sending: ", 9) || !strncmp(s, "Receiving: ", 11)) {
        const char *name = s + (s[0] == 'S' ? 9 : 11);
        if (!*name) return;   /* sb's empty batch end: nothing more is sent */
        LOCK();
        x_sum += x_cur;
        x_cur = 0;
        if (x_index) x_total = 0;   /* the first file keeps the size the caller set (sb) */
        snprintf(x_fname, sizeof x_fname, "%s", name);
        x_index++;
        UNLOCK();
        if (sending) xlog('S', "Sending %s", name);
        else xlog('S', "Incoming: %s (lrzsz)", name);
        return;
    }
    /* X/YMODEM: rx/rb print the block number (8 bits, it wraps) but not the block size, so
       what arrived is the size of the file they write; sx/sb count 128-byte sectors */
    if (sscanf(s, "Blocks received: %lld", &a) == 1) {
        char p[2048];
        struct stat st;
        LOCK();
        snprintf(p, sizeof p, "%s/%s", x_dir, strrchr(x_fname, '/') ? strrchr(x_fname, '/') + 1 : x_fname);
        if (a > 0 && !stat(p, &st)) x_cur = st.st_size;
        UNLOCK();
        return;
    }
    if (sscanf(s, "%*cmodem sectors/kbytes sent: %lld", &a) == 1) {
        LOCK(); if (a > 0) x_cur = a * 128; UNLOCK();
        return;
    }
    if (strstr(s, "skipped")) xlog('W', "File skipped by receiver: %s", s);
    else xlog('G', "%s", s);
}

static void set_nonblock(int fd) { fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK); }

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Run an lrzsz program with its stdio relayed over the connection. */
static int run_transfer(const char *prog, char *const argv[], const char *cwd, int sending, const char *proto,
                        const char *what, int feed_zbuf)
{
    char path[512];
    bbuf to_child = { 0 };

    LOCK();
    if (x_active) { UNLOCK(); return -1; }
    if (!conn_is_up_locked()) {
        UNLOCK();
        fail("Not connected");
        return -1;
    }
    if (!find_prog(prog, path, sizeof path)) {
        UNLOCK();
        fail("%s (lrzsz) is not installed", prog);
        return -1;
    }
    x_active = 1;
    x_cancel = 0;
    x_state = sending ? X_SEND : X_RECV;
    x_cur = x_sum = 0;     /* x_total / x_fname may have been set by the caller */
    x_index = 0;
    x_err[0] = 0;
    snprintf(x_dir, sizeof x_dir, "%s", cwd ? cwd : ".");
    /* what arrived before the child: the caught ZMODEM header, then unshown input */
    if (feed_zbuf && g_zbuf.len) bb_add(&to_child, g_zbuf.p, g_zbuf.len);
    bb_reset(&g_zbuf);
    g_zpushed = 0;
    bb_add(&to_child, g_inq.p, g_inq.len);
    bb_reset(&g_inq);
    telnet_force_binary_locked();
    UNLOCK();
    flush_replies();

    /* the child's stdin is a socket pair so a dead child gives EPIPE, never SIGPIPE */
    int in[2], out[2], err[2];
    if (socketpair(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0, in) || pipe2(out, O_CLOEXEC) || pipe2(err, O_CLOEXEC)) {
        LOCK(); x_active = 0; UNLOCK();
        fail("pipe: %s", strerror(errno));
        free(to_child.p);
        return -1;
    }
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, in[0], 0);
    posix_spawn_file_actions_adddup2(&fa, out[1], 1);
    posix_spawn_file_actions_adddup2(&fa, err[1], 2);
    if (cwd) posix_spawn_file_actions_addchdir_np(&fa, cwd);
    posix_spawnattr_t at;   /* the child starts with default signal handling, nothing blocked */
    sigset_t none, defs;
    sigemptyset(&none);
    sigemptyset(&defs);
    sigaddset(&defs, SIGPIPE);
    sigaddset(&defs, SIGTERM);
    sigaddset(&defs, SIGINT);
    sigaddset(&defs, SIGHUP);
    posix_spawnattr_init(&at);
    posix_spawnattr_setsigmask(&at, &none);
    posix_spawnattr_setsigdefault(&at, &defs);
    posix_spawnattr_setflags(&at, POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF);
    pid_t pid;
    int sr = posix_spawn(&pid, path, &fa, &at, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    posix_spawnattr_destroy(&at);
    close(in[0]);
    close(out[1]);
    close(err[1]);
    shutdown(in[1], SHUT_RD);
    if (sr) {
        close(in[1]); close(out[0]); close(err[0]);
        LOCK(); x_active = 0; UNLOCK();
        fail("cannot start %s: %s", path, strerror(sr));
        free(to_child.p);
        return -1;
    }
    LOCK(); x_pid = pid; UNLOCK();
    xlog('S', "%s", what);
    set_nonblock(in[1]);
    set_nonblock(out[0]);
    set_nonblock(err[0]);

    int cin = in[1], cout = out[0], cerr = err[0], lost = 0, killed = 0, status = -1;
    double kill_at = 0;
    char errline[1024];
    size_t elen = 0;
    unsigned char buf[16384];

    while (cout >= 0 || cerr >= 0) {
        struct pollfd pf[4];
        int np = 0, isock = -1, iout = -1, ierr = -1, iin = -1;
        int sfd = conn_fd();
        if (sfd >= 0 && !lost && to_child.len < 65536) { pf[np] = (struct pollfd){ sfd, POLLIN, 0 }; isock = np++; }
        if (cout >= 0) { pf[np] = (struct pollfd){ cout, POLLIN, 0 }; iout = np++; }
        if (cerr >= 0) { pf[np] = (struct pollfd){ cerr, POLLIN, 0 }; ierr = np++; }
        if (cin >= 0 && to_child.len) { pf[np] = (struct pollfd){ cin, POLLOUT, 0 }; iin = np++; }
        poll(pf, (nfds_t)np, 100);

        LOCK();
        int cancel = x_cancel;
        UNLOCK();
        if ((cancel || lost) && !killed) {
            kill(pid, SIGTERM);
            killed = 1;
            kill_at = now_s() + 3;
        }
        if (killed && kill_at && now_s() > kill_at) { kill(pid, SIGKILL); kill_at = 0; }

        if (isock >= 0 && (pf[isock].revents & (POLLIN | POLLHUP | POLLERR))) {
            LOCK();
            int r = sock_read_locked(buf, sizeof buf);
            if (r > 0) conn_decode_locked(buf, r, &to_child);
            UNLOCK();
            flush_replies();
            if (r < 0) lost = 1;
        }
        if (iin >= 0 && (pf[iin].revents & (POLLOUT | POLLERR | POLLHUP))) {
            ssize_t w = send(cin, to_child.p, to_child.len, MSG_NOSIGNAL | MSG_DONTWAIT);
            if (w > 0) bb_drop(&to_child, (size_t)w);
            else if (w < 0 && errno != EAGAIN && errno != EINTR) { close(cin); cin = -1; bb_reset(&to_child); }
        }
        if (lost && cin >= 0 && !to_child.len) { close(cin); cin = -1; }
        if (iout >= 0 && (pf[iout].revents & (POLLIN | POLLHUP | POLLERR))) {
            ssize_t r = read(cout, buf, sizeof buf);
            if (r > 0) {
                if (!lost && sock_send_user(buf, (size_t)r) < 0) lost = 1;
            } else if (r == 0 || (errno != EAGAIN && errno != EINTR)) { close(cout); cout = -1; }
        }
        if (ierr >= 0 && (pf[ierr].revents & (POLLIN | POLLHUP | POLLERR))) {
            ssize_t r = read(cerr, buf, sizeof buf);
            if (r > 0) {
                for (ssize_t i = 0; i < r; i++) {
                    if (buf[i] == '\r' || buf[i] == '\n') {
                        errline[elen] = 0;
                        child_line(errline, sending);
                        elen = 0;
                    } else if (elen < sizeof errline - 1) errline[elen++] = (char)buf[i];
                }
            } else if (r == 0 || (errno != EAGAIN && errno != EINTR)) { close(cerr); cerr = -1; }
        }
    }
    if (elen) { errline[elen] = 0; child_line(errline, sending); }
    if (cin >= 0) close(cin);
    for (int i = 0; i < 50; i++) {     /* wait up to 5 s, then force it */
        pid_t w = waitpid(pid, &status, WNOHANG);
        if (w == pid || (w < 0 && errno == ECHILD)) break;
        if (i == 49) { kill(pid, SIGKILL); waitpid(pid, &status, 0); }
        struct timespec ts = { 0, 100000000L };
        nanosleep(&ts, NULL);
    }
    free(to_child.p);

    LOCK();
    int cancel = x_cancel;
    x_sum += x_cur;
    long long total = (long long)x_sum;
    x_pid = 0;
    UNLOCK();

    if (cancel) {
        static const unsigned char can[] = { 24, 24, 24, 24, 24, 24, 24, 24, 8, 8, 8, 8, 8, 8, 8, 8 };
        sock_send_user(can, sizeof can);   /* tell the board to stop too */
        xlog('S', "Cancelled locally");
        LOCK(); x_state = X_CANCELLED; UNLOCK();
    } else if (lost) {
        fail("Connection lost during the transfer");
    } else if (status != -1 && WIFEXITED(status) && WEXITSTATUS(status) == 0) {
        xlog('S', "%s %s complete: %lld bytes", proto, sending ? "send" : "receive", total);
        LOCK(); x_state = X_DONE; UNLOCK();
    } else if (status == -1) {
        /* reaped elsewhere: judge by the count */
        if (total > 0) { LOCK(); x_state = X_DONE; UNLOCK(); }
        else fail("%s ended without transferring anything", prog);
    } else if (WIFEXITED(status)) {
        fail("%s failed (exit status %d)", prog, WEXITSTATUS(status));
    } else {
        fail("%s was stopped by signal %d", prog, WIFSIGNALED(status) ? WTERMSIG(status) : 0);
    }
    LOCK();
    x_active = 0;
    UNLOCK();
    return 0;
}

/* ------------------------------------------------------------------ exports */

EXPORT int syncterm_transfer_init(void) { return 0; }

EXPORT void syncterm_set_download_dir(const char *dir)
{
    LOCK();
    snprintf(g_download_dir, sizeof g_download_dir, "%s", dir ? dir : "");
    UNLOCK();
}

EXPORT void syncterm_zmodem_set_8k(int enable) { LOCK(); z8k = enable != 0; UNLOCK(); }

EXPORT unsigned int syncterm_zmodem_largest_rx_block(void) { LOCK(); unsigned int r = x_rxblock; UNLOCK(); return r; }

EXPORT int syncterm_zmodem_receive(void)
{
    char dir[1024], what[1200];
    download_dir(dir, sizeof dir);
    snprintf(what, sizeof what, "Starting ZMODEM receive to: %s", dir);
    char *argv[] = { "rz", "-vvv", "-b", "-E", NULL };
    LOCK(); int feed = g_zpushed; UNLOCK();
    return run_transfer("rz", argv, dir, 0, "ZMODEM", what, feed);
}

static int send_files(char **files, int n)
{
    char what[1200];
    char *argv[64];
    int a = 0;
    if (n <= 0 || n > 50) { fail("No files to send"); return -1; }
    argv[a++] = "sz";
    argv[a++] = "-vv";
    argv[a++] = "-b";
    LOCK();
    if (z8k) argv[a++] = "-8";
    int feed = g_zkind == -101 || g_zpushed;  /* the board's ZRINIT answers our ZRQINIT */
    x_count = n;
    UNLOCK();
    for (int i = 0; i < n; i++) {
        argv[a++] = files[i];
        if (n > 1) xlog('S', "Batch send file %d/%d: %s", i + 1, n, files[i]);
    }
    argv[a] = NULL;
    snprintf(what, sizeof what, "Starting ZMODEM send: %s", files[0]);
    return run_transfer("sz", argv, NULL, 1, "ZMODEM", what, feed);
}

EXPORT int syncterm_zmodem_send(const char *filePath)
{
    if (!filePath || access(filePath, R_OK)) { fail("Failed to open file: %s - not readable", filePath ? filePath : "(null)"); return -1; }
    char *files[1] = { (char *)filePath };
    return send_files(files, 1);
}

EXPORT void syncterm_upload_queue_clear(void)
{
    LOCK();
    for (int i = 0; i < uq_n; i++) free(uq[i]);
    uq_n = 0;
    UNLOCK();
}

EXPORT int syncterm_upload_queue_add(const char *filePath)
{
    if (!filePath) return 0;
    LOCK();
    int ok = 0;
    char **n = uq_n < 50 ? realloc(uq, sizeof(char *) * (size_t)(uq_n + 1)) : NULL;
    if (n) {
        uq = n;
        if ((uq[uq_n] = strdup(filePath))) uq_n++, ok = 1;
    }
    UNLOCK();
    return ok;
}

EXPORT int syncterm_upload_queue_count(void) { LOCK(); int r = uq_n; UNLOCK(); return r; }

EXPORT int syncterm_zmodem_send_batch(void)
{
    char *files[50];
    int n = 0;
    LOCK();
    for (int i = 0; i < uq_n; i++) files[n++] = strdup(uq[i]);
    UNLOCK();
    int r = send_files(files, n);
    for (int i = 0; i < n; i++) free(files[i]);
    return r;
}

#define XM_XMODEM 0x04
#define XM_YMODEM 0x08
#define XM_CRC 0x20
#define XM_GMODE 0x40
#define XM_OVERWRITE 0x200
#define XM_128B 0x400

EXPORT int syncterm_xmodem_receive(const char *savePath, int mode)
{
    char dir[1024], what[1200];
    char *argv[8];
    int a = 0;
    if (mode & XM_GMODE) xlog('W', "YMODEM-G is not available through lrzsz; using plain YMODEM");
    if (mode & XM_YMODEM) {
        if (savePath && strrchr(savePath, '/')) snprintf(dir, sizeof dir, "%.*s", (int)(strrchr(savePath, '/') - savePath), savePath);
        else download_dir(dir, sizeof dir);
        argv[a++] = "rb";
        argv[a++] = "-vvv";
        argv[a++] = "-b";
        argv[a++] = (mode & XM_OVERWRITE) ? "-y" : "-E";
        argv[a] = NULL;
        snprintf(what, sizeof what, "YMODEM receive to: %s", dir);
        return run_transfer("rb", argv, dir, 0, "YMODEM", what, 0);
    }
    if (!savePath || !*savePath) { fail("XMODEM needs a file name to save to"); return -1; }
    /* lrzsz refuses absolute names (restricted mode): run it in the file's folder */
    const char *slash = strrchr(savePath, '/');
    if (slash) snprintf(dir, sizeof dir, "%.*s", slash == savePath ? 1 : (int)(slash - savePath), savePath);
    else download_dir(dir, sizeof dir);
    argv[a++] = "rx";
    argv[a++] = "-vvv";
    argv[a++] = "-b";
    if (mode & XM_CRC) argv[a++] = "-c";
    if (mode & XM_OVERWRITE) argv[a++] = "-y";
    argv[a++] = (char *)(slash ? slash + 1 : savePath);
    argv[a] = NULL;
    LOCK(); snprintf(x_fname, sizeof x_fname, "%s", savePath); UNLOCK();
    snprintf(what, sizeof what, "XMODEM receive to: %s", savePath);
    return run_transfer("rx", argv, dir, 0, "XMODEM", what, 0);
}

EXPORT int syncterm_xmodem_send(const char *filePath, int mode)
{
    char what[1200];
    char *argv[8];
    int a = 0, y = (mode & XM_YMODEM) != 0;
    struct stat sb;
    if (!filePath || stat(filePath, &sb)) { fail("Failed to open file: %s - not found", filePath ? filePath : "(null)"); return -1; }
    argv[a++] = y ? "sb" : "sx";
    argv[a++] = "-vv";
    argv[a++] = "-b";
    if (!y && !(mode & XM_128B)) argv[a++] = "-k";
    argv[a++] = (char *)filePath;
    argv[a] = NULL;
    LOCK();
    snprintf(x_fname, sizeof x_fname, "%s", filePath);
    x_total = sb.st_size;
    UNLOCK();
    snprintf(what, sizeof what, "%s send: %s", y ? "YMODEM" : "XMODEM", filePath);
    return run_transfer(y ? "sb" : "sx", argv, NULL, 1, y ? "YMODEM" : "XMODEM", what, 0);
}

EXPORT int syncterm_get_transfer_file_index(int *current, int *total)
{
    LOCK();
    if (current) *current = x_index;
    if (total) *total = x_count > 1 ? x_count : 0;
    UNLOCK();
    return 0;
}

EXPORT void syncterm_transfer_cancel(void)
{
    LOCK();
    xfer_kill_locked();
    x_state = X_CANCELLED;
    UNLOCK();
}

EXPORT int syncterm_get_transfer_state(void) { LOCK(); int s = x_state; UNLOCK(); return s; }

/* Two values only: [0] bytes so far (this file), [1] its size (0 if unknown). */
EXPORT int syncterm_get_transfer_progress(int64_t *progress)
{
    if (!progress) return -1;
    LOCK();
    progress[0] = x_total > 0 && x_cur > x_total ? x_total : x_cur; /* X/YMODEM pad the last block */
    progress[1] = x_total;
    UNLOCK();
    return 0;
}

EXPORT int syncterm_get_transfer_filename(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int r = copy_out(x_fname, (int)strlen(x_fname), buffer, bufferLen);
    UNLOCK();
    return r;
}

EXPORT int syncterm_get_transfer_error(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int r = copy_out(x_err, (int)strlen(x_err), buffer, bufferLen);
    UNLOCK();
    return r;
}

/* Consuming; whole lines only, so a line is never split between two calls. */
EXPORT int syncterm_get_transfer_log(uint8_t *buffer, int bufferLen)
{
    LOCK();
    int n = (int)x_log.len;
    if (n > bufferLen) {
        n = bufferLen;
        while (n > 0 && x_log.p[n - 1] != '\n') n--;
        if (!n) n = bufferLen; /* one line longer than the buffer: cut it */
    }
    int r = copy_out(x_log.p, n, buffer, bufferLen);
    bb_drop(&x_log, (size_t)r);
    UNLOCK();
    return r;
}

EXPORT void syncterm_clear_transfer_log(void) { LOCK(); bb_reset(&x_log); UNLOCK(); }

EXPORT void syncterm_transfer_reset(void)
{
    LOCK();
    if (!x_active) {
        x_state = X_IDLE;
        x_cur = x_total = 0;
        x_rxblock = 0;
        x_index = x_count = 0;
        x_fname[0] = x_err[0] = 0;
    }
    UNLOCK();
}

EXPORT void syncterm_transfer_cleanup(void)
{
    LOCK();
    xfer_kill_locked();
    UNLOCK();
}
