/*
 * internal.h - shared declarations of the stand-in native terminal engine.
 *
 * This library is a STAND-IN for the native terminal engine that the Linux C# port
 * P/Invokes (libsyncterm-native.so). It was written for this project, from the C#
 * callers alone, so that the C# code can run; it is not the real engine.
 */
#ifndef STN_INTERNAL_H
#define STN_INTERNAL_H

#ifndef _GNU_SOURCE
#define _GNU_SOURCE
#endif
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* One mutex guards all engine state (recursive, so helpers may nest). */
extern pthread_mutex_t g_lock;
#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

/* ---- growable byte buffer (util in syncterm_native.c) ---- */
typedef struct {
    unsigned char *p;
    size_t len, cap;
} bbuf;
void bb_add(bbuf *b, const void *d, size_t n);
void bb_addc(bbuf *b, unsigned char c);
void bb_drop(bbuf *b, size_t n); /* remove n bytes from the front */
void bb_reset(bbuf *b);          /* length 0, memory kept */
int copy_out(const void *src, int n, uint8_t *buf, int len); /* min-copy helper */

/* ---- message queues for the in-band channels ---- */
enum { Q_AUDIO, Q_UI, Q_PIC, Q_TRACE, Q_WM, Q_OSC, Q_COUNT };
void q_push(int q, int kind, const void *d, size_t n);

/* ---- connection side, used by term.c / xfer.c (callers hold g_lock) ---- */
void reply_send(const void *d, size_t n); /* queue bytes for the host (telnet-escaped) */
void telnet_send_naws(void);
extern int g_bell;
extern char g_osc_info[1024];
extern int g_wm_enabled;

/* socket I/O outside the engine's own pump (xfer.c) */
int sock_read_locked(unsigned char *buf, int n);       /* >0 bytes, 0 none, -1 closed */
void conn_decode_locked(const unsigned char *in, int n, bbuf *out); /* telnet or raw */
int sock_send_user(const unsigned char *d, size_t n);  /* escaped send, not under lock */
void flush_replies(void);
void telnet_force_binary_locked(void);
int conn_is_up_locked(void);
int conn_fd(void);
extern bbuf g_inq;        /* decoded bytes not yet shown */
extern bbuf g_zbuf;       /* ZMODEM bytes caught by auto-detection */
extern int g_zkind;       /* -100 / -101 while a detection is pending */
extern int g_zpushed;     /* push_zmodem_buffer was called */
extern char g_download_dir[1024];
extern char g_files_dir[1024];

/* ---- terminal (term.c); callers hold g_lock ---- */
void term_reset(void);
void term_byte(unsigned char c);
void term_resize(int w, int h);
int term_width(void);
int term_height(void);

/* ---- transfers (xfer.c) ---- */
void xfer_wait_idle(void);      /* unlocked: until the running transfer has ended */
void xfer_reset_locked(void);   /* on init/destroy: stops a running transfer */
void xfer_kill_locked(void);    /* end any child */
int xfer_active_locked(void);

#endif
