/* Stand-in for the terminal emulator's 32-bit HLLAPI library hllapi32.dll, a host program that
   can't be had here. It exports only what the proxy calls; 0 is success, 1 means no session. */
#include <stdio.h>

static char session[256];

int PSLconnectSTD(const char *conname)
{
    if (!conname || !*conname)
        return 1;
    snprintf(session, sizeof session, "%s", conname);
    return 0;
}

int PSLdisconnectSTD(void)
{
    if (!*session)
        return 1;
    *session = 0;
    return 0;
}

/* Answers "<session>: <cmd>", cut to fit len bytes with its terminating zero. */
int PSLcommandSTD(const char *cmd, char *area, unsigned short len)
{
    if (!*session)
        return 1;
    snprintf(area, len, "%s: %s", session, cmd);
    return 0;
}
