/* Stand-in for the Windows calls of Program.cs (kernel32 AllocConsole, user32 GetDesktopWindow,
   GetWindowDC and ReleaseDC), built for the non-Windows build only. A window DC here is a
   libgdiplus graphics on the X root window, so that gdi32's BitBlt (libgdiplus under Mono)
   copies from the real X screen. */
#include <X11/Xlib.h>

typedef void GpGraphics;
int GdipCreateFromXDrawable_linux(Drawable drawable, Display *display, GpGraphics **graphics);
int GdipDeleteGraphics(GpGraphics *graphics);

static Display *display;

/* The terminal that started the program is its console. */
int AllocConsole(void)
{
  return 1;
}

void *GetDesktopWindow(void)
{
  if (!display) display = XOpenDisplay(NULL);
  return display ? (void *)DefaultRootWindow(display) : NULL;
}

void *GetWindowDC(void *window)
{
  GpGraphics *graphics = NULL;
  if (!display || !window) return NULL;
  GdipCreateFromXDrawable_linux((Drawable)window, display, &graphics);
  return graphics;
}

int ReleaseDC(void *window, void *dc)
{
  return GdipDeleteGraphics(dc) == 0;
}
