/* Stand-in for the Windows shell's user32.dll and Gdi32.dll, built as libuser32.so and
   libGdi32.so next to CloudStation.exe, where Mono looks for them. It holds only the entry
   points that run: the taskbar (FindWindow, ShowWindow), which prints each change of its
   visibility, and CreateRoundRectRgn, which gives a plain rectangle region. */
#include <stdio.h>
#include <string.h>

typedef struct { int X, Y, Width, Height; } GpRect;
int GdipCreateRegionRectI(const GpRect *rect, void **region);

static int taskbar = 1;
static int taskbarVisible = -1;

void *FindWindow(const char *className, const char *windowName)
{
    return className && strcmp(className, "Shell_TrayWnd") == 0 ? (void *)&taskbar : NULL;
}

int ShowWindow(void *window, int command)
{
    int visible = command != 0; /* SW_HIDE is 0 */
    if (window == &taskbar && visible != taskbarVisible) {
        taskbarVisible = visible;
        printf("taskbar stand-in: %s\n", visible ? "shown" : "hidden");
        fflush(stdout);
    }
    return 1;
}

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse)
{
    GpRect rect = { left, top, right - left, bottom - top };
    void *region = NULL;
    GdipCreateRegionRectI(&rect, &region);
    return region;
}
