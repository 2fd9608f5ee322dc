/* Stand-in for Windows' user32.dll under Mono: only the functions that DesktopShell imports.
   There is no taskbar, no icon resource and no window messages here. */
#include <stddef.h>
#include <stdint.h>

void *FindWindowW(const void *className, const void *title) { return NULL; }

unsigned GetDpiForWindow(void *handle) { return handle ? 96 : 0; }

int GetSystemMetrics(int metric) { return metric == 49 ? 16 : metric == 11 ? 32 : 0; }

int GetSystemMetricsForDpi(int metric, unsigned dpi) { return GetSystemMetrics(metric) * (int)dpi / 96; }

intptr_t SendMessageW(void *handle, int message, intptr_t which, void *icon) { return 0; }

unsigned PrivateExtractIconsW(const void *path, int index, int width, int height,
                              void **icon, unsigned *resourceId, unsigned count, unsigned flags)
{
    *icon = NULL;
    *resourceId = 0;
    return 0;
}

int DestroyIcon(void *icon) { return 1; }
