// Stand-in for Windows' kernel32 session call: the active console session is this login session.
#include <unistd.h>

unsigned int WTSGetActiveConsoleSessionId(void)
{
    return (unsigned int)getsid(0);
}
