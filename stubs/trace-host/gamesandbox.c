/*
 * STAND-IN for the trace door runtime ("gamesandbox"), which this tree does not build.
 * It runs no modules: it speaks the runtime's side of the protocol that
 * src/Linux/Services/EngineModuleHost.cs defines, so the client can start a door,
 * show its frames and feed it input.
 *
 *   gamesandbox -engine <frame file> [-module <path> -assets <dir> -store <file>]
 *
 * The frame file is mapped shared: a 64-byte header (magic "TEFB" at 0, width 8,
 * height 12, sequence 16, flags 20, capacity width 28 and height 32, all 32-bit
 * little-endian) and then BGRX pixels. The sequence is odd while a frame is being
 * written. Input records come on stdin, output records go to stdout, both as an
 * 8-byte header (type, flags, u16 count/a, s16 b, s16 c) and a payload.
 *
 * What it draws: a plain 320x240 frame whose colour follows the last key pressed,
 * a bar one step longer per key or typed character, and a dot at the mouse; it
 * redraws on input and with each tick. It sends a tick every 100 ms and a log
 * line per key, echoes Data back, switches its text input on and off when Data
 * says "text=1" / "text=0", and exits on quit or when its input closes.
 */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { IN_KEY = 1, IN_TEXT = 2, IN_MOUSE_POS = 13, IN_QUIT = 6, IN_DATA = 7, IN_SURFACE = 16 };
enum { OUT_DATA = 1, OUT_TICK = 3, OUT_LOG = 4, OUT_TEXT_INPUT = 6 };
enum { W = 320, H = 240 };

static uint8_t *frame;
static uint32_t cap_w, cap_h;
static unsigned keys, last_scan, typed;
static int mouse_x = -1, mouse_y = -1;

static int read_exact(void *buf, size_t n)
{
    size_t got = 0;
    while (got < n) {
        ssize_t r = read(0, (char *)buf + got, n - got);
        if (r <= 0) return 0;
        got += (size_t)r;
    }
    return 1;
}

static void send_record(uint8_t type, uint8_t flags, uint16_t count, int16_t a,
                        const void *payload, size_t len)
{
    uint8_t h[8] = { type, flags, (uint8_t)count, (uint8_t)(count >> 8),
                     (uint8_t)a, (uint8_t)((uint16_t)a >> 8), 0, 0 };
    if (write(1, h, 8) != 8) return;
    if (len && write(1, payload, len) != (ssize_t)len) return;
}

static void log_line(const char *text)
{
    send_record(OUT_LOG, 0, (uint16_t)strlen(text), 0, text, strlen(text));
}

static void put32(size_t off, uint32_t v)
{
    __atomic_store_n((uint32_t *)(frame + off), v, __ATOMIC_RELEASE);
}

static void draw(void)
{
    uint32_t w = W < cap_w ? W : cap_w, h = H < cap_h ? H : cap_h;
    uint32_t seq = __atomic_load_n((uint32_t *)(frame + 16), __ATOMIC_ACQUIRE);
    put32(16, seq + 1);   /* odd: being written */
    /* Dark blue until the first key; then a colour made from the key's scan code. */
    uint8_t b = keys ? (uint8_t)(last_scan * 37) : 0x80;
    uint8_t g = keys ? (uint8_t)(last_scan * 91) : 0x20;
    uint8_t r = keys ? (uint8_t)(0x40 + last_scan * 13) : 0x20;
    unsigned bar = ((keys + typed) * 8) % w;
    for (uint32_t y = 0; y < h; y++) {
        uint8_t *row = frame + 64 + (size_t)y * w * 4;
        for (uint32_t x = 0; x < w; x++) {
            uint8_t *p = row + x * 4;
            int white = (y >= h - 16 && x < bar)
                || (mouse_x >= 0 && (int)x / 4 == mouse_x / 4 && (int)y / 4 == mouse_y / 4);
            p[0] = white ? 0xff : b;
            p[1] = white ? 0xff : g;
            p[2] = white ? 0xff : r;
            p[3] = 0xff;
        }
    }
    put32(8, w);
    put32(12, h);
    put32(20, 1);          /* 4:3 */
    put32(0, 0x42464554);  /* "TEFB" */
    put32(16, seq + 2);    /* even: done */
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

int main(int argc, char **argv)
{
    const char *path = NULL, *module = "(none)";
    for (int i = 1; i + 1 < argc; i++) {
        if (!strcmp(argv[i], "-engine")) path = argv[++i];
        else if (!strcmp(argv[i], "-module")) module = argv[++i];
    }
    if (!path) {
        fprintf(stderr, "gamesandbox: stand-in: no -engine frame file\n");
        return 2;
    }
    int fd = open(path, O_RDWR);
    struct stat st;
    if (fd < 0 || fstat(fd, &st) < 0 || st.st_size < 64) {
        fprintf(stderr, "gamesandbox: stand-in: cannot open %s\n", path);
        return 2;
    }
    frame = mmap(NULL, (size_t)st.st_size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (frame == MAP_FAILED) {
        fprintf(stderr, "gamesandbox: stand-in: cannot map %s\n", path);
        return 2;
    }
    cap_w = *(uint32_t *)(frame + 28);
    cap_h = *(uint32_t *)(frame + 32);

    char line[512];
    snprintf(line, sizeof line, "stand-in runtime started, module %s", module);
    log_line(line);
    draw();

    long next_tick = now_ms() + 100;
    for (;;) {
        struct pollfd in = { .fd = 0, .events = POLLIN };
        long wait = next_tick - now_ms();
        if (poll(&in, 1, wait > 0 ? (int)wait : 0) > 0) {
            uint8_t h[8];
            if (!read_exact(h, 8)) return 0;  /* input closed: the host has gone */
            uint16_t a = (uint16_t)(h[2] | h[3] << 8);
            uint8_t payload[65536];
            size_t len = h[0] == IN_DATA || h[0] == IN_SURFACE ? a : 0;
            if (len && !read_exact(payload, len)) return 0;
            int changed = 0;
            switch (h[0]) {
            case IN_QUIT:
                return 0;
            case IN_KEY:
                if (h[1] & 1) {
                    keys++;
                    last_scan = a;
                    changed = 1;
                }
                snprintf(line, sizeof line, "key scan=%u vk=%d %s", a,
                         (int16_t)(h[4] | h[5] << 8), (h[1] & 1) ? "down" : "up");
                log_line(line);
                break;
            case IN_TEXT:
                typed++;
                changed = 1;
                break;
            case IN_MOUSE_POS:
                mouse_x = (int16_t)(h[4] | h[5] << 8);
                mouse_y = (int16_t)(h[6] | h[7] << 8);
                changed = 1;
                break;
            case IN_DATA:
                if (len >= 6 && !memcmp(payload, "text=", 5))
                    send_record(OUT_TEXT_INPUT, 0, 0, payload[5] == '1', NULL, 0);
                send_record(OUT_DATA, 0, (uint16_t)len, 0, payload, len);
                break;
            }
            if (changed) draw();
        }
        if (now_ms() >= next_tick) {
            /* A game draws every tick; so does this, which also covers a host that missed a frame. */
            draw();
            send_record(OUT_TICK, 0, 0, 0, NULL, 0);
            next_tick += 100;
        }
    }
}
