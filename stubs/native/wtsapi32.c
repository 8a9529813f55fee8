// Stand-in for Windows' wtsapi32 user token call: only this login session has a user, and its token
// holds that user's id.
#include <stdlib.h>
#include <unistd.h>

int WTSQueryUserToken(unsigned int sessionId, void **token)
{
    uid_t *uid;
    if (sessionId != (unsigned int)getsid(0) || (uid = malloc(sizeof *uid)) == NULL)
    {
        return 0;
    }
    *uid = getuid();
    *token = uid;
    return 1;
}
