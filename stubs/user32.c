/* Stand-in: user32.dll's GetLastInputInfo, which Mono lacks, built as libuser32.so beside the agent.
   It gives the tick count at the user's last input on the clock of Mono's Environment.TickCount
   (CLOCK_MONOTONIC), from the X server's own idle time (MIT-SCREEN-SAVER extension). Without a
   display or that extension it returns false, as the Windows call does when it fails. The display
   stays open: closing a connection counts as activity for the X server's idle time. */
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { unsigned int size; unsigned int time; } LastInputInfo;

static Display *display;

int GetLastInputInfo(LastInputInfo *input)
{
    int event_base, error_base, found = 0;
    XScreenSaverInfo *saver = NULL;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    if (XScreenSaverQueryExtension(display, &event_base, &error_base) && (saver = XScreenSaverAllocInfo())
        && XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver))
    {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        input->time = (unsigned int)((unsigned long long)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
        found = 1;
    }
    if (saver) XFree(saver);
    return found;
}
