/* Stand-in for the user32.dll and kernel32.dll calls ObvoTra makes off Windows: hotkey registration,
   key state on the X display named by DISPLAY, and the display wake request. */
#include <fcntl.h>
#include <stdio.h>
#include <sys/file.h>
#include <unistd.h>

typedef struct _XDisplay Display;
extern Display *XOpenDisplay(const char *name);
extern int XQueryKeymap(Display *display, char keys[32]);
extern unsigned char XKeysymToKeycode(Display *display, unsigned long keysym);

/* A hotkey is held through an exclusive lock on a file named after its modifiers and key, so a second
   registration fails, in this process or another, until the first is freed. */
static struct { void *window; int id, fd; } held[16];

int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key) {
  char path[64]; int slot, fd;
  for (slot = 0; slot < 16 && held[slot].window; slot++);
  if (slot == 16) return 0;
  snprintf(path, sizeof path, "/tmp/.hotkey-%u-%u", modifiers & ~0x4000u, key);
  if ((fd = open(path, O_RDWR | O_CREAT, 0666)) < 0) return 0;
  if (flock(fd, LOCK_EX | LOCK_NB)) { close(fd); return 0; }
  held[slot].window = window; held[slot].id = id; held[slot].fd = fd; return 1;
}

int UnregisterHotKey(void *window, int id) {
  for (int slot = 0; slot < 16; slot++)
    if (held[slot].window && held[slot].window == window && held[slot].id == id) { close(held[slot].fd); held[slot].window = NULL; return 1; }
  return 0;
}

static int down(Display *display, const char *keys, unsigned long keysym) {
  unsigned char code = XKeysymToKeycode(display, keysym);
  return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int key) {
  static Display *display; char keys[32];
  if (!display && !(display = XOpenDisplay(NULL))) return 0;
  XQueryKeymap(display, keys);
  if (key == 0x11) return down(display, keys, 0xffe3) || down(display, keys, 0xffe4) ? (short)0x8000 : 0;
  if (key == 0x12) return down(display, keys, 0xffe9) || down(display, keys, 0xffea) ? (short)0x8000 : 0;
  if (key >= 'A' && key <= 'Z') return down(display, keys, key - 'A' + 'a') ? (short)0x8000 : 0;
  return 0;
}

/* Returns the previous state; a request with ES_CONTINUOUS is kept until the next one. */
unsigned int SetThreadExecutionState(unsigned int flags) {
  static unsigned int kept = 0x80000000u; unsigned int previous = kept;
  if (flags & 0x80000000u) kept = flags;
  return previous;
}
