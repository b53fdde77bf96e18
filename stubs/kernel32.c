/* Stand-in for Windows' kernel32.dll OutputDebugString: writes the string as a line to stderr. */
#include <stdio.h>

void OutputDebugString(const char *s)
{
    fprintf(stderr, "%s\n", s);
}
