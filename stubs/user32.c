/*
 * Stand-in for Windows' user32.dll, for running the program under Mono on
 * machines without Windows. It is not user32: it holds only the six calls that
 * MainForm.cs and the WebView2 WinForms control make, so that the form starts.
 * Built into libuser32.so beside the exe on non-Windows machines only.
 */
#include <string.h>

typedef struct {
    int left, top, right, bottom;
} RECT;

typedef struct {
    void *hdc;
    int fErase;
    RECT rcPaint;
    int fRestore;
    int fIncUpdate;
    unsigned char rgbReserved[32];
} PAINTSTRUCT;

/* Registered messages lie in 0xC000-0xFFFF; the same name gives the same id. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 2166136261u;
    for (const unsigned char *p = (const unsigned char *)name; p && *p; p++)
        hash = (hash ^ *p) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}

/* No other process's window can be reached here. */
int PostMessage(void *hwnd, unsigned int msg, void *wParam, void *lParam)
{
    return 0;
}

/* Mono's WinForms does the showing and activating itself. */
int ShowWindow(void *hwnd, int cmd)
{
    return 0;
}

int SetForegroundWindow(void *hwnd)
{
    return 0;
}

void *BeginPaint(void *hwnd, PAINTSTRUCT *ps)
{
    memset(ps, 0, sizeof *ps);
    return 0;
}

int EndPaint(void *hwnd, PAINTSTRUCT *ps)
{
    return 1;
}
