/*
 * term.c - the screen of the STAND-IN native terminal engine (not the real engine;
 * written for this project from the C# callers so the C# client can run).
 *
 * A CP437 cell grid fed by received bytes: printable bytes, CR LF BS TAB BEL FF, the
 * ANSI CSI sequences boards send, a scrollback ring, OSC 8 links, mouse-mode tracking,
 * and the OSC/APC strings the C# side polls (queued, never drawn). Also the font
 * bitmap, read at run time from the console-data PSF font.
 *
 * Cell int (NativeBridge.cs): ch | attr<<8 | (fgIdx&0x7F)<<16 | underline<<23 | bgIdx<<24,
 * with per-cell 0xRRGGBB fg/bg arrays (reverse video already applied).
 */
#include "internal.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

#ifndef FONT_PATH
#define FONT_PATH "/usr/share/consolefonts/default8x16.psf.gz"
#endif

#define MAXC 256
#define MAXR 128
#define SB_LINES 2000
#define NLINKS 1024
#define STR_MAX (512 * 1024)

typedef struct {
    uint8_t ch, attr, ul, fgi, bgi, pad;
    uint16_t link;
    int32_t fg, bg;
} cell_t;

static const int32_t pal16[16] = {
    0x000000, 0x0000AA, 0x00AA00, 0x00AAAA, 0xAA0000, 0xAA00AA, 0xAA5500, 0xAAAAAA,
    0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF,
};
static const int ansi2pc[8] = { 0, 4, 2, 6, 1, 5, 3, 7 };

static cell_t rowbuf[MAXR][MAXC];
static cell_t *scr[MAXR];      /* row pointers: scrolling rotates them */
static cell_t sbk[SB_LINES][MAXC];
static int sb_next, sb_count;

static int W = 80, H = 25, screen_mode;
static int cx, cy, wrap_pending, top, bot = 24, autowrap = 1, cursor_on = 1;
static int cur_type = 2, cur_start = 14, cur_end = 15, cur_blink = 1;
static int dirty, dx0, dy0, dx1, dy1;

typedef struct { int fgm, fg, bgm, bg, bold, blink, rev, ul, conceal; } pen_t; /* m: 0=16 1=256 2=rgb */
static pen_t pen;
static struct { int x, y; pen_t pen; } saved_dec;
static int saved_x, saved_y;

static int mouse_enabled, mouse_track, mouse_sgr;

static struct { uint16_t id; char *uri; } links[NLINKS];
static uint16_t link_next = 1, cur_link;

enum { S_GROUND, S_ESC, S_ESC_SKIP, S_CSI, S_STR, S_STR_ESC };
static int st, str_type, str_over;
static unsigned char *sbuf;
static size_t slen, scap;
static int par[16], npar, priv, inter;

/* ------------------------------------------------------------------ cells */

static int32_t color256(int n)
{
    if (n < 16) return pal16[n < 8 ? ansi2pc[n] : 8 + ansi2pc[n - 8]];
    if (n < 232) {
        static const int lv[6] = { 0, 95, 135, 175, 215, 255 };
        n -= 16;
        return lv[n / 36] << 16 | lv[(n / 6) % 6] << 8 | lv[n % 6];
    }
    int g = 8 + (n - 232) * 10;
    return g << 16 | g << 8 | g;
}

static int nearest16(int32_t rgb)
{
    int best = 0, bd = 1 << 30;
    for (int i = 0; i < 16; i++) {
        int r = ((rgb >> 16) & 255) - ((pal16[i] >> 16) & 255), g = ((rgb >> 8) & 255) - ((pal16[i] >> 8) & 255),
            b = (rgb & 255) - (pal16[i] & 255), d = r * r + g * g + b * b;
        if (d < bd) { bd = d; best = i; }
    }
    return best;
}

static void pen_colors(int *fgi, int32_t *fg, int *bgi, int32_t *bg)
{
    if (pen.fgm == 0) { *fgi = pen.fg | (pen.bold && pen.fg < 8 ? 8 : 0); *fg = pal16[*fgi]; }
    else {
        *fg = pen.fgm == 1 ? color256(pen.fg) : pen.fg;
        *fgi = nearest16(*fg);
    }
    if (pen.bgm == 0) { *bgi = pen.bg; *bg = pal16[*bgi]; }
    else {
        *bg = pen.bgm == 1 ? color256(pen.bg) : pen.bg;
        *bgi = nearest16(*bg);
    }
    if (pen.rev) {
        int ti = *fgi; *fgi = *bgi; *bgi = ti;
        int32_t t = *fg; *fg = *bg; *bg = t;
    }
    if (pen.conceal) { *fgi = *bgi; *fg = *bg; }
}

static void pen_cell(cell_t *c, uint8_t ch)
{
    int fgi, bgi;
    int32_t fg, bg;
    pen_colors(&fgi, &fg, &bgi, &bg);
    c->ch = ch;
    c->fgi = (uint8_t)fgi;
    c->bgi = (uint8_t)bgi;
    c->fg = fg;
    c->bg = bg;
    c->attr = (uint8_t)((fgi & 15) | (bgi & 7) << 4 | (pen.blink ? 0x80 : 0));
    c->ul = (uint8_t)pen.ul;
    c->link = cur_link;
    c->pad = 0;
}

static cell_t blank(void)
{
    cell_t c;
    pen_cell(&c, ' ');
    c.ul = 0;
    c.link = 0;
    return c;
}

static int pack(const cell_t *c)
{
    return (int)((uint32_t)c->ch | (uint32_t)c->attr << 8 | (uint32_t)(c->fgi & 0x7F) << 16 |
                 (c->ul ? 1u << 23 : 0) | (uint32_t)c->bgi << 24);
}

static void touch(int x0, int y0, int x1, int y1)
{
    if (!dirty) { dx0 = x0; dy0 = y0; dx1 = x1; dy1 = y1; }
    else {
        if (x0 < dx0) dx0 = x0;
        if (y0 < dy0) dy0 = y0;
        if (x1 > dx1) dx1 = x1;
        if (y1 > dy1) dy1 = y1;
    }
    dirty = 1;
}
static void touch_all(void) { touch(0, 0, W - 1, H - 1); }
static void touch_cursor(void) { touch(cx, cy, cx, cy); }

static void fill(int y, int x0, int x1) /* inclusive, current blank */
{
    if (y < 0 || y >= H) return;
    if (x0 < 0) x0 = 0;
    if (x1 >= W) x1 = W - 1;
    cell_t b = blank();
    for (int x = x0; x <= x1; x++) scr[y][x] = b;
    if (x0 <= x1) touch(x0, y, x1, y);
}

static void push_scrollback(int y)
{
    cell_t *line = sbk[sb_next];
    memcpy(line, scr[y], sizeof(cell_t) * MAXC);
    for (int x = W; x < MAXC; x++) line[x] = (cell_t){ ' ', 7, 0, 7, 0, 0, 0, 0xAAAAAA, 0 };
    sb_next = (sb_next + 1) % SB_LINES;
    if (sb_count < SB_LINES) sb_count++;
}

/* Move rows from..bot of the scroll region by n (down or up), blanking the rows freed. */
static void shift_rows(int from, int n, int down)
{
    cell_t *tmp[MAXR];
    if (from < top || from > bot || n <= 0) return;
    int cnt = bot - from + 1;
    if (n > cnt) n = cnt;
    for (int i = 0; i < cnt; i++) tmp[i] = scr[from + (down ? (i - n + cnt) % cnt : (i + n) % cnt)];
    memcpy(&scr[from], tmp, sizeof tmp[0] * (size_t)cnt);
    for (int i = 0; i < n; i++) fill(down ? from + i : bot - i, 0, W - 1);
    touch(0, from, W - 1, bot);
}

static void scroll_up(int n)
{
    if (top == 0)
        for (int i = 0; i < n && i <= bot; i++) push_scrollback(i);
    shift_rows(top, n, 0);
}

static void scroll_down(int n) { shift_rows(top, n, 1); }

static void goto_xy(int x, int y)
{
    touch_cursor();
    cx = x < 0 ? 0 : x >= W ? W - 1 : x;
    cy = y < 0 ? 0 : y >= H ? H - 1 : y;
    wrap_pending = 0;
    touch_cursor();
}

static void line_feed(void)
{
    touch_cursor();
    if (cy == bot) scroll_up(1);
    else if (cy < H - 1) cy++;
    touch_cursor();
}

static void reverse_index(void)
{
    if (cy == top) scroll_down(1);
    else if (cy > 0) goto_xy(cx, cy - 1);
}

static void put_char(unsigned char ch)
{
    if (wrap_pending) {
        wrap_pending = 0;
        cx = 0;
        line_feed();
    }
    pen_cell(&scr[cy][cx], ch);
    touch(cx, cy, cx, cy);
    if (cx == W - 1) wrap_pending = autowrap;
    else cx++;
}

static void clear_all(void)
{
    for (int y = 0; y < H; y++) fill(y, 0, W - 1);
    touch_all();
}

static void pen_reset(void)
{
    memset(&pen, 0, sizeof pen);
    pen.fg = 7;
}

void term_reset(void)
{
    pen_reset();
    cur_link = 0;
    top = 0;
    bot = H - 1;
    autowrap = cursor_on = 1;
    cur_type = 2, cur_start = 14, cur_end = 15, cur_blink = 1;
    mouse_track = mouse_sgr = 0;
    st = S_GROUND;
    slen = 0;
    sb_count = sb_next = 0;
    saved_x = saved_y = 0;
    saved_dec.x = saved_dec.y = 0;
    saved_dec.pen = pen;
    clear_all();
    goto_xy(0, 0);
}

__attribute__((constructor)) static void term_boot(void)
{
    for (int y = 0; y < MAXR; y++) scr[y] = rowbuf[y];
    term_reset();
}

void term_resize(int w, int h)
{
    w = w < 1 ? 1 : w > MAXC ? MAXC : w;
    h = h < 1 ? 1 : h > MAXR ? MAXR : h;
    int ow = W, oh = H;
    W = w;
    H = h;
    for (int y = 0; y < H; y++)
        if (y >= oh) fill(y, 0, W - 1);
        else if (W > ow) fill(y, ow, W - 1);
    top = 0;
    bot = H - 1;
    goto_xy(cx, cy);
    touch_all();
    telnet_send_naws();
}

int term_width(void) { return W; }
int term_height(void) { return H; }

/* ------------------------------------------------------------------ OSC / APC strings */

static void set_link(const unsigned char *p, size_t n)
{
    /* p = "params;URI" */
    const unsigned char *semi = memchr(p, ';', n);
    if (!semi) return;
    size_t ulen = n - (size_t)(semi + 1 - p);
    if (!ulen || ulen > 4096) { cur_link = 0; return; }
    uint16_t id = link_next++;
    if (!link_next) link_next = 1;
    int slot = id % NLINKS;
    free(links[slot].uri);
    links[slot].uri = malloc(ulen + 1);
    if (!links[slot].uri) { links[slot].id = 0; cur_link = 0; return; }
    memcpy(links[slot].uri, semi + 1, ulen);
    links[slot].uri[ulen] = 0;
    links[slot].id = id;
    cur_link = id;
}

static int is_prefix(const unsigned char *p, size_t n, const char *pre)
{
    size_t k = strlen(pre);
    return n >= k && !memcmp(p, pre, k);
}

static void osc_dispatch(const unsigned char *s, size_t n)
{
    size_t i = 0;
    int num = 0;
    while (i < n && s[i] >= '0' && s[i] <= '9' && i < 6) num = num * 10 + (s[i++] - '0');
    if (!i) return;                       /* no number: not a form anything here uses */
    if (i < n && s[i] != ';') return;
    const unsigned char *p = s + (i < n ? i + 1 : n);
    size_t pl = n - (size_t)(p - s);

    switch (num) {
    case 0: case 1: case 2: q_push(Q_OSC, 2, p, pl); return;  /* window title */
    case 8: set_link(p, pl); return;
    case 800: q_push(Q_AUDIO, 0, p, pl); return;              /* audio / TAP+ command text */
    case 9:
        if (is_prefix(p, pl, "8;")) { q_push(Q_UI, 0, p + 2, pl - 2); return; }
        if (is_prefix(p, pl, "9;")) { q_push(Q_PIC, 0, p + 2, pl - 2); return; }
        {   /* "9;<digits>;..." is some other sub-command, not a notification */
            size_t k = 0;
            while (k < pl && p[k] >= '0' && p[k] <= '9') k++;
            if (k && (k == pl || p[k] == ';')) return;
        }
        q_push(Q_OSC, 9, p, pl);                              /* notification body */
        return;
    case 52: {                                                /* clipboard: "sel;base64" */
        const unsigned char *semi = memchr(p, ';', pl);
        if (!semi) return;
        size_t dl = pl - (size_t)(semi + 1 - p);
        if (dl == 1 && semi[1] == '?') return;                /* clipboard read: refused */
        q_push(Q_OSC, 52, p, pl);
        return;
    }
    case 777:
        if (is_prefix(p, pl, "notify;")) q_push(Q_OSC, 777, p, pl); /* "notify;title;body" */
        return;
    case 4: case 104: return;                                 /* colour controls: ignored */
    default:
        if ((num >= 10 && num <= 19) || (num >= 110 && num <= 119)) return;
        if (pl == 1 && p[0] == '?' && g_osc_info[0]) {        /* "what do you support?" */
            char head[24];
            snprintf(head, sizeof head, "\x1b]%d;", num);
            reply_send(head, strlen(head));
            reply_send(g_osc_info, strlen(g_osc_info));
            reply_send("\x1b\\", 2);
            return;
        }
        q_push(Q_OSC, num, p, pl);                       /* e.g. link / raise requests */
    }
}

static void apc_dispatch(const unsigned char *s, size_t n)
{
    if (is_prefix(s, n, "Trace;")) {
        s += 6, n -= 6;
        if (is_prefix(s, n, "Bin;")) {  /* binary frame: '=' + (byte+64) escapes */
            unsigned char *out = malloc(n + 1);
            if (!out) return;
            size_t o = 0;
            out[o++] = 0x01;
            for (size_t i = 4; i < n; i++)
                out[o++] = (s[i] == '=' && i + 1 < n) ? (unsigned char)(s[++i] - 64) : s[i];
            q_push(Q_TRACE, 0, out, o);
            free(out);
        } else q_push(Q_TRACE, 0, s, n);
        return;
    }
    if (is_prefix(s, n, "Rainwire:WM;") && g_wm_enabled) q_push(Q_WM, 0, s + 12, n - 12);
}

static void str_end(void)
{
    if (!str_over) {
        if (str_type == ']') osc_dispatch(sbuf, slen);
        else if (str_type == '_') apc_dispatch(sbuf, slen);
        /* DCS (sixel), SOS, PM: consumed, not drawn */
    }
    slen = 0;
    st = S_GROUND;
}

static void str_add(unsigned char c)
{
    if (str_over) return;
    if (slen == scap) {
        size_t cap = scap ? scap * 2 : 4096;
        if (cap > STR_MAX) { str_over = 1; return; }
        unsigned char *p = realloc(sbuf, cap);
        if (!p) { str_over = 1; return; }
        sbuf = p;
        scap = cap;
    }
    sbuf[slen++] = c;
}

/* ------------------------------------------------------------------ CSI */

static int P(int i, int def) { return i < npar && par[i] > 0 ? par[i] : def; }
static int P0(int i) { return i < npar ? par[i] : 0; }

static void sgr(void)
{
    if (!npar) npar = 1, par[0] = 0;
    for (int i = 0; i < npar; i++) {
        int v = par[i];
        if (v == 0) pen_reset();
        else if (v == 1) pen.bold = 1;
        else if (v == 4) pen.ul = 1;
        else if (v == 5 || v == 6) pen.blink = 1;
        else if (v == 7) pen.rev = 1;
        else if (v == 8) pen.conceal = 1;
        else if (v == 21 || v == 22) pen.bold = 0;
        else if (v == 24) pen.ul = 0;
        else if (v == 25) pen.blink = 0;
        else if (v == 27) pen.rev = 0;
        else if (v == 28) pen.conceal = 0;
        else if (v >= 30 && v <= 37) pen.fgm = 0, pen.fg = ansi2pc[v - 30];
        else if (v == 39) pen.fgm = 0, pen.fg = 7;
        else if (v >= 40 && v <= 47) pen.bgm = 0, pen.bg = ansi2pc[v - 40];
        else if (v == 49) pen.bgm = 0, pen.bg = 0;
        else if (v >= 90 && v <= 97) pen.fgm = 0, pen.fg = 8 + ansi2pc[v - 90];
        else if (v >= 100 && v <= 107) pen.bgm = 0, pen.bg = 8 + ansi2pc[v - 100];
        else if ((v == 38 || v == 48) && i + 1 < npar) {
            int m, c;
            if (par[i + 1] == 5 && i + 2 < npar) { m = 1; c = par[i + 2] & 255; i += 2; }
            else if (par[i + 1] == 2 && i + 4 < npar) {
                m = 2;
                c = (par[i + 2] & 255) << 16 | (par[i + 3] & 255) << 8 | (par[i + 4] & 255);
                i += 4;
            } else break;
            if (v == 38) pen.fgm = m, pen.fg = c; else pen.bgm = m, pen.bg = c;
        }
    }
}

static void set_mode(int on)
{
    for (int i = 0; i < npar; i++) {
        int v = par[i];
        if (priv != '?') continue;
        if (v == 25) { cursor_on = on; touch_cursor(); }
        else if (v == 7) autowrap = on;
        else if (v == 12) cur_blink = on;
        else if (v == 9 || v == 1000 || v == 1002 || v == 1003) mouse_track = on ? v : (mouse_track == v ? 0 : mouse_track);
        else if (v == 1006) mouse_sgr = on;
        else if (v == 1049 || v == 47 || v == 1047) { clear_all(); if (on) goto_xy(0, 0); }
    }
}

static void csi_dispatch(unsigned char f)
{
    char r[48];
    if (priv && priv != '?') {   /* "CSI = n h" screen modes, "CSI > c" etc.: ignored */
        return;
    }
    if (inter == ' ' && f == 'q') {  /* DECSCUSR cursor shape */
        int v = P0(0);
        cur_blink = v == 0 || v % 2 == 1;
        if (v <= 2) cur_type = 1, cur_start = 0, cur_end = 15;
        else cur_type = 2, cur_start = 14, cur_end = 15;
        touch_cursor();
        return;
    }
    if (inter) return;
    switch (f) {
    case 'A': goto_xy(cx, cy - P(0, 1)); break;
    case 'B': case 'e': goto_xy(cx, cy + P(0, 1)); break;
    case 'C': case 'a': goto_xy(cx + P(0, 1), cy); break;
    case 'D': goto_xy(cx - P(0, 1), cy); break;
    case 'E': goto_xy(0, cy + P(0, 1)); break;
    case 'F': goto_xy(0, cy - P(0, 1)); break;
    case 'G': case '`': goto_xy(P(0, 1) - 1, cy); break;
    case 'd': goto_xy(cx, P(0, 1) - 1); break;
    case 'H': case 'f': goto_xy(P(1, 1) - 1, P(0, 1) - 1); break;
    case 'J':
        switch (P0(0)) {
        case 0: fill(cy, cx, W - 1); for (int y = cy + 1; y < H; y++) fill(y, 0, W - 1); break;
        case 1: fill(cy, 0, cx); for (int y = 0; y < cy; y++) fill(y, 0, W - 1); break;
        default: clear_all(); goto_xy(0, 0); break; /* BBS convention: 2J also homes */
        }
        break;
    case 'K':
        switch (P0(0)) {
        case 0: fill(cy, cx, W - 1); break;
        case 1: fill(cy, 0, cx); break;
        default: fill(cy, 0, W - 1); break;
        }
        break;
    case 'L': shift_rows(cy, P(0, 1), 1); goto_xy(0, cy); break;
    case 'M': shift_rows(cy, P(0, 1), 0); goto_xy(0, cy); break;
    case '@': case 'P': {
        int n = P(0, 1);
        if (n > W - cx) n = W - cx;
        if (f == '@') { memmove(&scr[cy][cx + n], &scr[cy][cx], sizeof(cell_t) * (size_t)(W - cx - n)); fill(cy, cx, cx + n - 1); }
        else { memmove(&scr[cy][cx], &scr[cy][cx + n], sizeof(cell_t) * (size_t)(W - cx - n)); fill(cy, W - n, W - 1); }
        touch(cx, cy, W - 1, cy);
        break;
    }
    case 'X': fill(cy, cx, cx + P(0, 1) - 1); break;
    case 'S': scroll_up(P(0, 1)); break;
    case 'T': scroll_down(P(0, 1)); break;
    case 'r': {
        int t = P(0, 1) - 1, b = P(1, H) - 1;
        if (b >= H) b = H - 1;
        if (t < b) { top = t; bot = b; goto_xy(0, 0); }
        break;
    }
    case 'm': sgr(); break;
    case 's': if (!priv) { saved_x = cx; saved_y = cy; } break;
    case 'u': if (!priv) goto_xy(saved_x, saved_y); break;
    case 'h': set_mode(1); break;
    case 'l': set_mode(0); break;
    case 'n':
        if (!priv && P0(0) == 6) { snprintf(r, sizeof r, "\x1b[%d;%dR", cy + 1, cx + 1); reply_send(r, strlen(r)); }
        else if (!priv && P0(0) == 5) reply_send("\x1b[0n", 4);
        break;
    case 'c': if (!priv && P0(0) == 0) reply_send("\x1b[?1;0c", 7); break;
    }
}

/* ------------------------------------------------------------------ the byte parser */

static void control(unsigned char c)
{
    switch (c) {
    case 7: g_bell = 1; break;
    case 8: if (cx > 0) goto_xy(cx - 1, cy); break;
    case 9: goto_xy((cx / 8 + 1) * 8, cy); break;
    case 10: case 11: line_feed(); break;
    case 12: clear_all(); goto_xy(0, 0); break;
    case 13: goto_xy(0, cy); break;
    }
}

void term_byte(unsigned char c)
{
    switch (st) {
    case S_GROUND:
        if (c == 0x1b) st = S_ESC;
        else if (c >= 0x20 && c != 0x7f) put_char(c);
        else if (c < 0x20) {
            /* CP437 glyph bytes 1-6, 16-31 print; the usual controls act; the rest are dropped */
            if ((c >= 1 && c <= 6) || c == 0x10 || c == 0x12 || (c >= 0x14 && c <= 0x17) || c == 0x19 || c >= 0x1c)
                put_char(c);
            else control(c);
        }
        break;
    case S_ESC:
        st = S_GROUND;
        switch (c) {
        case '[': st = S_CSI; npar = 0; priv = inter = 0; memset(par, 0, sizeof par); break;
        case ']': case '_': case 'P': case 'X': case '^': st = S_STR; str_type = c; slen = 0; str_over = 0; break;
        case '7': saved_dec.x = cx; saved_dec.y = cy; saved_dec.pen = pen; break;
        case '8': pen = saved_dec.pen; goto_xy(saved_dec.x, saved_dec.y); break;
        case 'D': line_feed(); break;
        case 'E': goto_xy(0, cy); line_feed(); break;
        case 'M': reverse_index(); break;
        case 'c': term_reset(); break;
        case '(': case ')': case '*': case '+': case '#': case '%': case ' ': st = S_ESC_SKIP; break;
        case 0x1b: st = S_ESC; break;
        default: break; /* ESC = , ESC > and others: ignored */
        }
        break;
    case S_ESC_SKIP:
        st = S_GROUND;
        break;
    case S_CSI:
        if (c >= '0' && c <= '9') {
            if (!npar) npar = 1;
            if (par[npar - 1] < 100000) par[npar - 1] = par[npar - 1] * 10 + (c - '0');
        } else if (c == ';' || c == ':') {
            if (!npar) npar = 1;
            if (npar < 16) par[npar++] = 0;
        } else if (c >= '<' && c <= '?') priv = c;
        else if (c >= 0x20 && c <= 0x2f) inter = c;
        else if (c >= 0x40 && c <= 0x7e) { st = S_GROUND; csi_dispatch(c); }
        else if (c == 0x1b) st = S_ESC;
        else if (c == 0x18 || c == 0x1a) st = S_GROUND;
        else if (c < 0x20) control(c);
        break;
    case S_STR:
        if (c == 0x1b) st = S_STR_ESC;
        else if (c == 7 && str_type == ']') str_end();
        else str_add(c);
        break;
    case S_STR_ESC:
        if (c == '\\') str_end();
        else { /* ESC inside a string ends it unfinished; the ESC starts a new sequence */
            slen = 0;
            st = S_ESC;
            term_byte(c);
        }
        break;
    }
}

/* ------------------------------------------------------------------ screen exports */

static int copy_cells(int *buffer, int *fg, int *bg, int bufferLen)
{
    int n = W * H;
    if (bufferLen < n) n = bufferLen;
    for (int i = 0; i < n; i++) {
        const cell_t *c = &scr[i / W][i % W];
        if (buffer) buffer[i] = pack(c);
        if (fg) fg[i] = c->fg;
        if (bg) bg[i] = c->bg;
    }
    return n < 0 ? 0 : n;
}

EXPORT int syncterm_get_screen_buffer_rgb(int *buffer, int *fg, int *bg, int bufferLen)
{
    LOCK();
    int n = copy_cells(buffer, fg, bg, bufferLen);
    dirty = 0;
    UNLOCK();
    return n;
}

EXPORT int syncterm_get_screen_buffer(int *buffer, int bufferLen)
{
    LOCK();
    int n = copy_cells(buffer, NULL, NULL, bufferLen);
    UNLOCK();
    return n;
}

EXPORT int syncterm_get_palette(int *palette)
{
    if (!palette) return -1;
    memcpy(palette, pal16, sizeof pal16);
    return 16;
}

EXPORT int syncterm_get_screen_width(void) { LOCK(); int r = W; UNLOCK(); return r; }
EXPORT int syncterm_get_screen_height(void) { LOCK(); int r = H; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_x(void) { LOCK(); int r = cx; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_y(void) { LOCK(); int r = cy; UNLOCK(); return r; }
EXPORT int syncterm_is_cursor_visible(void) { LOCK(); int r = cursor_on; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_type(void) { LOCK(); int r = cursor_on ? cur_type : 0; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_start(void) { LOCK(); int r = cur_start; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_end(void) { LOCK(); int r = cur_end; UNLOCK(); return r; }
EXPORT int syncterm_get_cursor_blinks(void) { LOCK(); int r = cur_blink; UNLOCK(); return r; }
EXPORT int syncterm_is_screen_dirty(void) { LOCK(); int r = dirty; UNLOCK(); return r; }

EXPORT int syncterm_get_ciolib_fg(void)
{
    LOCK();
    int fgi, bgi;
    int32_t fg, bg;
    pen_colors(&fgi, &fg, &bgi, &bg);
    UNLOCK();
    return fg;
}

EXPORT int syncterm_get_dirty_region(int *minX, int *minY, int *maxX, int *maxY)
{
    LOCK();
    int d = dirty;
    if (minX) *minX = d ? dx0 : 0;
    if (minY) *minY = d ? dy0 : 0;
    if (maxX) *maxX = d ? dx1 : 0;
    if (maxY) *maxY = d ? dy1 : 0;
    UNLOCK();
    return d;
}

EXPORT void syncterm_set_terminal_size(int width, int height)
{
    LOCK();
    term_resize(width, height);
    UNLOCK();
    flush_replies();
}

EXPORT void syncterm_set_screen_mode(int mode)
{
    static const int dims[12][2] = { { 80, 25 }, { 80, 30 }, { 80, 40 }, { 80, 50 }, { 132, 25 }, { 132, 30 },
                                     { 132, 40 }, { 132, 50 }, { 132, 60 }, { 40, 25 }, { 40, 25 }, { 80, 25 } };
    if (mode < 0 || mode > 11) mode = 0;
    LOCK();
    screen_mode = mode;
    term_resize(dims[mode][0], dims[mode][1]);
    UNLOCK();
    flush_replies();
}

/* One built-in font (CP437 8x16). Other names are accepted but change nothing. */
EXPORT int syncterm_set_font(const char *fontName)
{
    return (!fontName || !*fontName || strstr(fontName, "437")) ? 0 : -1;
}
EXPORT int syncterm_set_font_by_id(int fontId) { return fontId == 0 ? 0 : -1; }
EXPORT int syncterm_get_current_font_id(void) { return 0; }

EXPORT void syncterm_clear_screen(void)
{
    LOCK();
    clear_all();
    goto_xy(0, 0);
    UNLOCK();
}

EXPORT int syncterm_debug_dump_screen(const char *filepath, int numRows)
{
    if (!filepath) return -1;
    FILE *f = fopen(filepath, "w");
    if (!f) return -1;
    LOCK();
    if (numRows <= 0 || numRows > H) numRows = H;
    fprintf(f, "screen %dx%d mode %d cursor %d,%d %s\n", W, H, screen_mode, cx, cy, cursor_on ? "on" : "off");
    for (int y = 0; y < numRows; y++) {
        for (int x = 0; x < W; x++) fputc(scr[y][x].ch ? scr[y][x].ch : ' ', f);
        fputc('\n', f);
    }
    UNLOCK();
    fclose(f);
    return 0;
}

/* ------------------------------------------------------------------ scrollback */

/* info: lines held, cursor x, cursor y, screen rows, screen columns */
EXPORT int syncterm_get_scrollback_info(int *info)
{
    if (!info) return -1;
    LOCK();
    info[0] = sb_count;
    info[1] = cx;
    info[2] = cy;
    info[3] = H;
    info[4] = W;
    UNLOCK();
    return 0;
}

/* Rows offset..offset+count-1, 0 = oldest, each W cells wide. Returns rows filled. */
static int sb_copy(int offset, int count, int *buffer, int *fg, int *bg, int bufferLen)
{
    int rows = 0;
    LOCK();
    if (offset < 0) offset = 0;
    for (; count > 0 && offset < sb_count && (rows + 1) * W <= bufferLen; count--, offset++, rows++) {
        const cell_t *line = sbk[(sb_next - sb_count + offset + SB_LINES) % SB_LINES];
        for (int x = 0; x < W; x++) {
            int i = rows * W + x;
            if (buffer) buffer[i] = pack(&line[x]);
            if (fg) fg[i] = line[x].fg;
            if (bg) bg[i] = line[x].bg;
        }
    }
    UNLOCK();
    return rows;
}

EXPORT int syncterm_get_scrollback_buffer(int offset, int count, int *buffer, int bufferLen)
{
    return sb_copy(offset, count, buffer, NULL, NULL, bufferLen);
}

EXPORT int syncterm_get_scrollback_buffer_rgb(int offset, int count, int *buffer, int *fg, int *bg, int bufferLen)
{
    return sb_copy(offset, count, buffer, fg, bg, bufferLen);
}

/* ------------------------------------------------------------------ OSC 8 links (added export) */

/* URI of the OSC 8 link covering cell (x, y) (0-based). Returns its length (0 if none);
 * at most size bytes are copied, no NUL added. A return > size means buf was too small. */
EXPORT int syncterm_get_link_at(int x, int y, char *buf, int size)
{
    int r = 0;
    LOCK();
    if (x >= 0 && y >= 0 && x < W && y < H) {
        uint16_t id = scr[y][x].link;
        int slot = id % NLINKS;
        if (id && links[slot].id == id && links[slot].uri) {
            r = (int)strlen(links[slot].uri);
            copy_out(links[slot].uri, r, (uint8_t *)buf, size);
        }
    }
    UNLOCK();
    return r;
}

/* ------------------------------------------------------------------ mouse */

EXPORT void syncterm_mouse_set_enabled(int enabled) { LOCK(); mouse_enabled = enabled != 0; UNLOCK(); }

/* Low 16 bits: 0 off, 9 X10, 1000, 1002, 1003. Bit 16: SGR (1006) encoding. */
EXPORT int syncterm_mouse_mode(void)
{
    LOCK();
    int r = mouse_enabled && mouse_track ? mouse_track | (mouse_sgr ? 0x10000 : 0) : 0;
    UNLOCK();
    return r;
}

/* kind 0 press, 1 release, 2 move; button 0-2, 3/4 wheel, -1 none; x, y 1-based cells. */
EXPORT int syncterm_mouse_event(int kind, int button, int x, int y)
{
    char out[48];
    int n = 0;
    LOCK();
    int mode = mouse_enabled ? mouse_track : 0, sgrm = mouse_sgr;
    UNLOCK();
    if (!mode || x < 1 || y < 1) return 0;
    if (mode == 9 && kind != 0) return 0;
    if (kind == 2 && !(mode == 1003 || (mode == 1002 && button >= 0 && button <= 2))) return 0;
    int b;
    if (button == 3 || button == 4) {
        if (kind != 0 || mode == 9) return 0;
        b = 64 + (button - 3);
    } else if (kind == 2) b = 32 + (button >= 0 && button <= 2 ? button : 3);
    else if (button >= 0 && button <= 2) b = (kind == 1 && !sgrm) ? 3 : button;
    else return 0;
    if (sgrm && mode != 9) n = snprintf(out, sizeof out, "\x1b[<%d;%d;%d%c", b, x, y, kind == 1 ? 'm' : 'M');
    else {
        if (x > 223 || y > 223) return 0;
        n = snprintf(out, sizeof out, "\x1b[M%c%c%c", 32 + b, 32 + x, 32 + y);
    }
    return sock_send_user((unsigned char *)out, (size_t)n) < 0 ? -1 : n;
}

/* ------------------------------------------------------------------ font */

static unsigned char font[2 + 256 * 32];
static int font_len = -1; /* -1 not tried yet, 0 unavailable */

static void font_load(void)
{
    static unsigned char raw[256 * 1024];
    font_len = 0;
    gzFile f = gzopen(FONT_PATH, "rb");
    if (!f) return;
    int n = gzread(f, raw, sizeof raw);
    gzclose(f);
    if (n < 4) return;
    int height, rowbytes = 1, glyphs, off;
    if (raw[0] == 0x36 && raw[1] == 0x04) {                 /* PSF1 */
        height = raw[3];
        glyphs = (raw[2] & 1) ? 512 : 256;
        off = 4;
    } else if (n >= 32 && raw[0] == 0x72 && raw[1] == 0xb5 && raw[2] == 0x4a && raw[3] == 0x86) { /* PSF2 */
#define U32(o) ((uint32_t)raw[o] | (uint32_t)raw[o + 1] << 8 | (uint32_t)raw[o + 2] << 16 | (uint32_t)raw[o + 3] << 24)
        off = (int)U32(8);
        glyphs = (int)U32(16);
        height = (int)U32(24);
        rowbytes = ((int)U32(28) + 7) / 8;
#undef U32
    } else return;
    if (height < 1 || height > 32 || glyphs < 256 || rowbytes < 1 || off + 256 * height * rowbytes > n) return;
    font[0] = 8;
    font[1] = (unsigned char)height;
    for (int g = 0; g < 256; g++)
        for (int r = 0; r < height; r++) font[2 + g * height + r] = raw[off + (g * height + r) * rowbytes];
    font_len = 2 + 256 * height;
}

/* [8, H] then 256 glyphs of H rows, CP437 order, MSB = leftmost pixel. */
EXPORT int syncterm_get_font_bitmap(uint8_t *buffer, int bufferLen)
{
    LOCK();
    if (font_len < 0) font_load();
    int r = (font_len > 0 && buffer && bufferLen >= font_len) ? copy_out(font, font_len, buffer, bufferLen) : 0;
    UNLOCK();
    return r;
}
