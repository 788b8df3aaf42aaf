/* Stand-in for Windows' kernel32.dll: holds only the members the Configurator program
   calls, over POSIX (pthreads, termios, poll). COM ports are files COMn in the folder
   named by the environment variable CONFIGURATOR_COM_DIR. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define INFINITE 0xFFFFFFFFu

typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; HANDLE hEvent; } OVERLAPPED;
typedef struct {
  uint32_t DCBlength, BaudRate, flags;
  uint16_t wReserved, XonLim, XoffLim;
  uint8_t ByteSize, Parity, StopBits;
  char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
  uint16_t wReserved1;
} DCB;
typedef struct {
  uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
    WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

enum { K_SEM = 0x53454d31, K_EVENT, K_FILE };
typedef struct {
  int kind;
  pthread_mutex_t mu;
  pthread_cond_t cv;
  int32_t count, max; /* an event's count is its signalled flag */
  int manual;         /* manual-reset event: a wait leaves it signalled */
  int fd;
  tcflag_t cflag;     /* as last set: a Linux pty forces CS8 and clears PARENB */
  COMMTIMEOUTS to;
} Obj;

static __thread uint32_t last_error;

static int32_t fail(uint32_t e) { last_error = e; return 0; }
static HANDLE bad(uint32_t e) { last_error = e; return INVALID_HANDLE_VALUE; }

/* kind 0 accepts either waitable kind. */
static Obj *get(HANDLE h, int kind) {
  Obj *o = h;
  if (o && h != INVALID_HANDLE_VALUE && (kind ? o->kind == kind : o->kind == K_SEM || o->kind == K_EVENT))
    return o;
  last_error = 6;
  return NULL;
}

static void deadline(struct timespec *t, uint64_t ms) {
  clock_gettime(CLOCK_MONOTONIC, t);
  t->tv_sec += ms / 1000;
  t->tv_nsec += (long)(ms % 1000) * 1000000;
  if (t->tv_nsec >= 1000000000) { t->tv_sec++; t->tv_nsec -= 1000000000; }
}

/* Polls until the deadline (NULL: none). 0: deadline passed, -1: error, 2: hung up
   (a pty slave whose master has closed reads 0 from then on), 1: otherwise. */
static int wait_fd(int fd, short ev, const struct timespec *dl) {
  int ms = -1;
  if (dl) {
    struct timespec n;
    clock_gettime(CLOCK_MONOTONIC, &n);
    int64_t d = ((int64_t)(dl->tv_sec - n.tv_sec) * 1000000000 + dl->tv_nsec - n.tv_nsec + 999999) / 1000000;
    if (d <= 0) return 0;
    ms = d > INT_MAX ? INT_MAX : (int)d;
  }
  struct pollfd p = {fd, ev, 0};
  if (poll(&p, 1, ms) < 0) return errno == EINTR ? 1 : -1;
  return p.revents & (POLLHUP | POLLERR | POLLNVAL) ? 2 : 1;
}

static HANDLE new_sync(int kind, int32_t count, int32_t max, int manual) {
  Obj *o = calloc(1, sizeof *o);
  if (!o) { last_error = 8; return NULL; }
  pthread_condattr_t ca;
  pthread_condattr_init(&ca);
  pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
  pthread_cond_init(&o->cv, &ca);
  pthread_condattr_destroy(&ca);
  pthread_mutex_init(&o->mu, NULL);
  o->kind = kind; o->count = count; o->max = max; o->manual = manual;
  return o;
}

HANDLE CreateSemaphoreW(void *attr, int32_t initial, int32_t max, const uint16_t *name) {
  if (max <= 0 || initial < 0 || initial > max) { last_error = 87; return NULL; }
  return new_sync(K_SEM, initial, max, 0);
}

int32_t ReleaseSemaphore(HANDLE h, int32_t count, int32_t *prev) {
  Obj *o = get(h, K_SEM);
  if (!o) return 0;
  if (count <= 0) return fail(87);
  pthread_mutex_lock(&o->mu);
  int ok = count <= o->max - o->count;
  if (ok) {
    if (prev) *prev = o->count;
    o->count += count;
    pthread_cond_broadcast(&o->cv);
  }
  pthread_mutex_unlock(&o->mu);
  return ok ? 1 : fail(298);
}

HANDLE CreateEventW(void *attr, int32_t manualReset, int32_t initialState, const uint16_t *name) {
  return new_sync(K_EVENT, initialState != 0, 1, manualReset != 0);
}

static int32_t set_event(HANDLE h, int32_t v) {
  Obj *o = get(h, K_EVENT);
  if (!o) return 0;
  pthread_mutex_lock(&o->mu);
  if ((o->count = v)) pthread_cond_broadcast(&o->cv);
  pthread_mutex_unlock(&o->mu);
  return 1;
}
int32_t SetEvent(HANDLE h) { return set_event(h, 1); }
int32_t ResetEvent(HANDLE h) { return set_event(h, 0); }

uint32_t WaitForSingleObject(HANDLE h, uint32_t ms) {
  Obj *o = get(h, 0);
  if (!o) return 0xFFFFFFFF;
  struct timespec dl;
  deadline(&dl, ms);
  int rc = 0;
  pthread_mutex_lock(&o->mu);
  while (o->count <= 0 && rc != ETIMEDOUT)
    rc = ms == INFINITE ? pthread_cond_wait(&o->cv, &o->mu) : pthread_cond_timedwait(&o->cv, &o->mu, &dl);
  uint32_t r = o->count > 0 ? 0 : 258;
  if (!r && !o->manual) o->count--;
  pthread_mutex_unlock(&o->mu);
  return r;
}

void Sleep(uint32_t ms) {
  struct timespec t = {ms / 1000, (long)(ms % 1000) * 1000000};
  while (nanosleep(&t, &t) && errno == EINTR) {}
}

uint32_t GetLastError(void) { return last_error; }

int32_t CloseHandle(HANDLE h) {
  Obj *o = get(h, K_FILE) ? h : get(h, 0);
  if (!o) return 0;
  if (o->kind == K_FILE) close(o->fd);
  else { pthread_cond_destroy(&o->cv); pthread_mutex_destroy(&o->mu); }
  free(o);
  return 1;
}

HANDLE CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sa,
                   uint32_t disposition, uint32_t flags, HANDLE tmpl) {
  const uint16_t *p = name;
  const char *dir = getenv("CONFIGURATOR_COM_DIR");
  char path[PATH_MAX];
  unsigned n = 0, k = 0;
  if (p && p[0] == '\\' && p[1] == '\\' && p[2] == '.' && p[3] == '\\') p += 4;
  if (p && (p[0] | 32) == 'c' && (p[1] | 32) == 'o' && (p[2] | 32) == 'm')
    for (p += 3; *p >= '0' && *p <= '9' && k < 9; p++, k++) n = n * 10 + (*p - '0');
  if (!k || *p || !dir || snprintf(path, sizeof path, "%s/COM%u", dir, n) >= (int)sizeof path)
    return bad(2);
  int fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC);
  if (fd < 0) return bad(errno == ENOENT || errno == ENXIO || errno == ENOTDIR ? 2 : 5);
  int busy = flock(fd, LOCK_EX | LOCK_NB) != 0; /* a port in use: access denied */
  Obj *o = busy ? NULL : calloc(1, sizeof *o);
  if (!o) { close(fd); return bad(busy ? 5 : 8); }
  o->kind = K_FILE;
  o->fd = fd;
  last_error = 0;
  return o;
}

int32_t SetupComm(HANDLE h, uint32_t in, uint32_t out) { return get(h, K_FILE) != NULL; }

static const struct { uint32_t rate; speed_t sp; } rates[] = {
  {1200, B1200}, {2400, B2400}, {4800, B4800}, {9600, B9600},
  {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}};
#define NRATES (sizeof rates / sizeof rates[0])

int32_t GetCommState(HANDLE h, DCB *d) {
  Obj *o = get(h, K_FILE);
  struct termios t;
  if (!o) return 0;
  if (tcgetattr(o->fd, &t)) return fail(5);
  speed_t sp = cfgetospeed(&t);
  d->BaudRate = 0;
  for (size_t i = 0; i < NRATES; i++)
    if (rates[i].sp == sp) d->BaudRate = rates[i].rate;
  tcflag_t m = CSIZE | PARENB | PARODD, cf = o->cflag ? (t.c_cflag & ~m) | (o->cflag & m) : t.c_cflag;
  tcflag_t cs = cf & CSIZE;
  d->ByteSize = cs == CS5 ? 5 : cs == CS6 ? 6 : cs == CS7 ? 7 : 8;
  d->Parity = cf & PARENB ? (cf & PARODD ? 1 : 2) : 0;
  d->StopBits = cf & CSTOPB ? 2 : 0;
  d->DCBlength = sizeof(DCB);
  return 1;
}

int32_t SetCommState(HANDLE h, DCB *d) {
  Obj *o = get(h, K_FILE);
  struct termios t;
  size_t i = 0;
  if (!o) return 0;
  while (i < NRATES && rates[i].rate != d->BaudRate) i++;
  if (i == NRATES) return fail(87);
  if (tcgetattr(o->fd, &t)) return fail(5);
  cfmakeraw(&t);
  cfsetispeed(&t, rates[i].sp);
  cfsetospeed(&t, rates[i].sp);
  t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
  t.c_cflag |= (d->ByteSize == 7 ? CS7 : CS8) | CLOCAL | CREAD | (d->StopBits == 2 ? CSTOPB : 0) |
               (d->Parity == 1 ? PARENB | PARODD : d->Parity == 2 ? PARENB : 0);
  t.c_cc[VMIN] = t.c_cc[VTIME] = 0;
  /* glibc reports EINVAL when the driver drops parity, as a pseudo-terminal does; the rest is set */
  if (tcsetattr(o->fd, TCSANOW, &t) && !(errno == EINVAL && (t.c_cflag & PARENB))) return fail(5);
  o->cflag = t.c_cflag;
  return 1;
}

int32_t SetCommTimeouts(HANDLE h, COMMTIMEOUTS *c) {
  Obj *o = get(h, K_FILE);
  if (!o) return 0;
  o->to = *c;
  return 1;
}

/* I/O always completes at once: report it as a finished overlapped operation. */
static int32_t done(uint32_t count, uint32_t *out, OVERLAPPED *ov) {
  if (out) *out = count;
  if (ov) {
    ov->Internal = 0;
    ov->InternalHigh = count;
    if (ov->hEvent) SetEvent(ov->hEvent);
  }
  return 1;
}

int32_t ReadFile(HANDLE h, void *buf, uint32_t n, uint32_t *nread, OVERLAPPED *ov) {
  Obj *o = get(h, K_FILE);
  if (!o) return 0;
  const COMMTIMEOUTS *c = &o->to;
  int totals = c->ReadTotalTimeoutMultiplier || c->ReadTotalTimeoutConstant;
  int nowait = c->ReadIntervalTimeout == INFINITE && !totals, forever = !c->ReadIntervalTimeout && !totals;
  struct timespec dl;
  deadline(&dl, c->ReadTotalTimeoutConstant + (uint64_t)c->ReadTotalTimeoutMultiplier * n);
  uint32_t got = 0;
  int w = 1;
  while (got < n) {
    ssize_t r = read(o->fd, (char *)buf + got, n - got); /* a raw tty reads 0 when empty */
    if (r > 0) { got += r; continue; }
    if (r < 0 && errno == EINTR) continue;
    if ((r < 0 && errno != EAGAIN) || w == 2) return fail(5);
    if (nowait || (w = wait_fd(o->fd, POLLIN, forever ? NULL : &dl)) <= 0) break;
  }
  return w < 0 ? fail(5) : done(got, nread, ov);
}

int32_t WriteFile(HANDLE h, const void *buf, uint32_t n, uint32_t *nwritten, OVERLAPPED *ov) {
  Obj *o = get(h, K_FILE);
  if (!o) return 0;
  uint32_t put = 0;
  while (put < n) {
    ssize_t r = write(o->fd, (const char *)buf + put, n - put);
    if (r >= 0) put += r;
    else if (errno != EINTR && (errno != EAGAIN || wait_fd(o->fd, POLLOUT, NULL) < 0)) return fail(5);
  }
  return done(put, nwritten, ov);
}

int32_t GetOverlappedResult(HANDLE h, OVERLAPPED *ov, uint32_t *n, int32_t wait) {
  if (!get(h, K_FILE)) return 0;
  *n = (uint32_t)ov->InternalHigh;
  return 1;
}

int32_t PurgeComm(HANDLE h, uint32_t flags) {
  Obj *o = get(h, K_FILE);
  if (!o) return 0;
  int q = flags & 8 ? (flags & 4 ? TCIOFLUSH : TCIFLUSH) : flags & 4 ? TCOFLUSH : -1;
  return q >= 0 && tcflush(o->fd, q) ? fail(5) : 1;
}
