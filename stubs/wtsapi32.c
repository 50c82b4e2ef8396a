/*
 * Stand-in for Windows Terminal Services (wtsapi32.dll), for running LogonTimer under Mono on
 * Linux. Built as libwtsapi32.so and libWtsapi32.so. Sessions are read from the text file that
 * WTS_SESSIONS_FILE names, one "<session id> <user>" a line, each an active session. A disconnect
 * or a message is printed on standard output.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int SessionId;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFO;

#define WTSActive 0
#define WTSUserName 5
#define MAX_SESSIONS 64

static char winStationName[] = "Console";

/* Reads the sessions file; returns the number of sessions, each user up to 255 characters. */
static int readSessions(int *ids, char users[][256])
{
    const char *path = getenv("WTS_SESSIONS_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    int count = 0;
    if (f == NULL)
        return 0;
    while (count < MAX_SESSIONS && fscanf(f, "%d %255s", &ids[count], users[count]) == 2)
        count++;
    fclose(f);
    return count;
}

int WTSEnumerateSessions(void *hServer, int reserved, int version, WTS_SESSION_INFO **ppSessionInfo, int *pCount)
{
    int ids[MAX_SESSIONS];
    char users[MAX_SESSIONS][256];
    int count = readSessions(ids, users);
    WTS_SESSION_INFO *info = calloc(count + 1, sizeof(WTS_SESSION_INFO));
    for (int i = 0; i < count; i++)
    {
        info[i].SessionId = ids[i];
        info[i].pWinStationName = winStationName;
        info[i].State = WTSActive;
    }
    *ppSessionInfo = info;
    *pCount = count;
    return 1;
}

int WTSQuerySessionInformation(void *hServer, int sessionId, int infoClass, char **ppBuffer, int *pBytesReturned)
{
    int ids[MAX_SESSIONS];
    char users[MAX_SESSIONS][256];
    int count;
    if (infoClass != WTSUserName)
        return 0;
    count = readSessions(ids, users);
    for (int i = 0; i < count; i++)
    {
        if (ids[i] == sessionId)
        {
            *ppBuffer = strdup(users[i]);
            *pBytesReturned = strlen(users[i]) + 1;
            return 1;
        }
    }
    return 0;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

int WTSDisconnectSession(void *hServer, int sessionId, int bWait)
{
    printf("WTSDisconnectSession: session %d\n", sessionId);
    fflush(stdout);
    return 1;
}

int WTSSendMessage(void *hServer, int sessionId, const char *pTitle, int titleLength, const char *pMessage,
    int messageLength, int style, int timeout, int *pResponse, int bWait)
{
    printf("WTSSendMessage: session %d, title \"%s\", message \"%s\"\n", sessionId, pTitle, pMessage);
    fflush(stdout);
    /* IDASYNC: the message is not waited for. */
    *pResponse = 32001;
    return 1;
}
