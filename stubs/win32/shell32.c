/*
 * Stand-in for: shell32.dll IsUserAnAdmin and SHChangeNotify.
 * An administrator here is the root user (effective uid 0). There is no shell that caches file
 * associations, so SHChangeNotify only reports the event when WIN32STUB_TRACE is set.
 */
#include "win32stub.h"
#include <stdio.h>
#include <unistd.h>

EXPORT int IsUserAnAdmin(void)
{
    return geteuid() == 0;
}

EXPORT void SHChangeNotify(int32_t event_id, uint32_t flags, const void *item1, const void *item2)
{
    if (ws_trace())
        fprintf(stderr, "win32stub: SHChangeNotify(0x%x, 0x%x, %p, %p)\n", (unsigned)event_id, flags, item1, item2);
}
