/*
 * Stand-in for the native ConsoleUtils library: a plain replacement for the Xbox One console, not a rebuilt one.
 * It exports what ConsoleUtilsPlugin and ConsoleUtilsLog import, answers from the settings below, and calls the
 * callbacks a short moment later on another thread, as the console does when the user closes its UI.
 * Settings (environment variables): CONSOLEUTILS_TITLE_ID (decimal), CONSOLEUTILS_SCID, CONSOLEUTILS_SANDBOX_ID,
 * CONSOLEUTILS_ONLINE_STATE (0 offline, 1 online), CONSOLEUTILS_UPLOAD_BPS, CONSOLEUTILS_DOWNLOAD_BPS.
 * SetConsoleOnlineState is for tests only: it changes the state as a network change does.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define S_OK 0u
#define ASYNC_COMPLETED 1u
#define CLOSE_DELAY_US 100000

typedef uint16_t char16;
typedef void (*OnlineStateCallback)(int32_t state);
typedef void (*BandwidthCallback)(float upBPS, float downBPS);
typedef void (*ActionCallback)(uint32_t result, uint32_t status, void *userData);
typedef void (*ObjectCallback)(uint32_t result, void *lresult, void *userData);
typedef void (*SnapCallback)(uint32_t result, int32_t lresult, void *userData);

/* One answer the console gives later: whichever callback is set is called */
typedef struct Job {
    ActionCallback action;
    ObjectCallback object;
    SnapCallback snap;
    BandwidthCallback bandwidth;
    void *userData;
    char16 **picked; /* NULL-terminated, owned by the job */
} Job;

static OnlineStateCallback s_onlineStateChanged;
static int32_t s_onlineState;

static float Setting(const char *name) {
    const char *value = getenv(name);
    return value ? (float)atof(value) : 0.0f;
}

static void *RunJob(void *arg) {
    Job *job = arg;
    usleep(CLOSE_DELAY_US);
    if (job->action) job->action(S_OK, ASYNC_COMPLETED, job->userData);
    if (job->object) job->object(S_OK, job->picked, job->userData);
    if (job->snap) job->snap(S_OK, 1, job->userData);
    if (job->bandwidth) job->bandwidth(Setting("CONSOLEUTILS_UPLOAD_BPS"), Setting("CONSOLEUTILS_DOWNLOAD_BPS"));
    for (char16 **p = job->picked; p && *p; p++) free(*p);
    free(job->picked);
    free(job);
    return NULL;
}

static int32_t Later(Job job) {
    Job *copy = malloc(sizeof job);
    pthread_t thread;
    *copy = job;
    pthread_create(&thread, NULL, RunJob, copy);
    pthread_detach(thread);
    return 1;
}

static int32_t Close(ActionCallback callback, void *userData) {
    return Later((Job){ .action = callback, .userData = userData });
}

static size_t Length16(const char16 *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static int Same16(const char16 *a, const char16 *b) {
    size_t n = Length16(a);
    return n == Length16(b) && memcmp(a, b, n * sizeof(char16)) == 0;
}

static int Contains16(char16 **list, int32_t count, const char16 *s) {
    for (int32_t i = 0; i < count; i++) {
        if (list[i] && Same16(list[i], s)) return 1;
    }
    return 0;
}

static char16 *Copy16(const char16 *s) {
    size_t size = (Length16(s) + 1) * sizeof(char16);
    return memcpy(malloc(size), s, size);
}

/* Widens an ASCII setting into a UTF-16 string that stays valid until the same id is asked again */
static const char16 *IdSetting(char16 *buffer, size_t size, const char *name) {
    const char *value = getenv(name);
    size_t i = 0;
    for (; value && value[i] && i + 1 < size; i++) buffer[i] = (unsigned char)value[i];
    buffer[i] = 0;
    return buffer;
}

void LogCallbackException(const char16 *message) {
    for (size_t i = 0; message && message[i]; i++) fputc(message[i] < 128 ? message[i] : '?', stderr);
    fputc('\n', stderr);
}

void InitializePlugin(int32_t creationFlags) {
    s_onlineState = (int32_t)Setting("CONSOLEUTILS_ONLINE_STATE");
}

int32_t GetConsoleOnlineState(void) { return s_onlineState; }

void RegisterOnlineStateChangedCallback(OnlineStateCallback callback) { s_onlineStateChanged = callback; }

void SetConsoleOnlineState(int32_t state) {
    s_onlineState = state;
    if (s_onlineStateChanged) s_onlineStateChanged(state);
}

void RequestBandwidthMeasurement(BandwidthCallback callback) {
    Later((Job){ .bandwidth = callback });
}

int32_t ShowEpg(int32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t ShowMiniGuide(int32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t LaunchKinectSetupUIAsync(uint32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t LaunchPartyUIAsync(uint32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t ShowSendInvitesUIAsync(int32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t SnapDefaultBroadcastApp(int32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }
int32_t LaunchRecentPlayersUIAsync(uint32_t userId, ActionCallback callback, void *userData) { return Close(callback, userData); }

int32_t LaunchAchievementsUIAsync(uint32_t userId, uint32_t titleId, ActionCallback callback, void *userData) {
    return Close(callback, userData);
}

int32_t ShowMiniGuideWithCommandUIAsync(int32_t userId, int32_t command, ActionCallback callback, void *userData) {
    return Close(callback, userData);
}

int32_t ShowComposeMessageUIAsync(uint32_t userId, const char16 *text, char16 **recipients, int32_t count,
                                  ActionCallback callback, void *userData) {
    return count > 0 && Close(callback, userData);
}

int32_t ShowProfileCardUIAsync(int32_t userId, const char16 *targetXuid, ActionCallback callback, void *userData) {
    return Length16(targetXuid) > 0 && Close(callback, userData);
}

/* Picks the preselected people that are in the list, tops them up from the list to the minimum, at most the maximum */
int32_t ShowPeoplePickerUIAsync(uint32_t userId, const char16 *prompt, char16 **selectFrom, int32_t selectFromCount,
                                char16 **preselected, int32_t preselectedCount, uint32_t minimum, uint32_t maximum,
                                ObjectCallback callback, void *userData) {
    if (minimum > maximum || (uint32_t)selectFromCount < minimum) return 0;
    char16 **picked = calloc((size_t)selectFromCount + 1, sizeof(char16 *));
    uint32_t count = 0;
    for (int32_t i = 0; i < preselectedCount && count < maximum; i++) {
        if (Contains16(selectFrom, selectFromCount, preselected[i]) && !Contains16(picked, (int32_t)count, preselected[i])) {
            picked[count++] = Copy16(preselected[i]);
        }
    }
    for (int32_t i = 0; i < selectFromCount && count < minimum; i++) {
        if (!Contains16(picked, (int32_t)count, selectFrom[i])) picked[count++] = Copy16(selectFrom[i]);
    }
    return Later((Job){ .object = callback, .userData = userData, .picked = picked });
}

int32_t TrySnapSelf(SnapCallback callback, void *userData) {
    return Later((Job){ .snap = callback, .userData = userData });
}

int32_t TrySnapOther(uint32_t userId, const char16 *uri, SnapCallback callback, void *userData) {
    return Later((Job){ .snap = callback, .userData = userData });
}

const char16 *TitleId(void) {
    static char16 buffer[64];
    return IdSetting(buffer, 64, "CONSOLEUTILS_TITLE_ID");
}

const char16 *PrimaryServiceConfigId(void) {
    static char16 buffer[64];
    return IdSetting(buffer, 64, "CONSOLEUTILS_SCID");
}

const char16 *SandboxId(void) {
    static char16 buffer[64];
    return IdSetting(buffer, 64, "CONSOLEUTILS_SANDBOX_ID");
}
