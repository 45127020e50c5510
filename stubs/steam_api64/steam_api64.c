/*
 * Stand-in for the Steam client's steam_api64 library, for machines without a running Steam
 * client. Built into a file named steam_api64.dll beside the Steam ticket helper (QuataNo.RealLauncher.SteamAuth).
 * Only the flat functions the helper declares:
 * - init needs SteamAppId in the environment; the user is always logged on;
 * - an app's install folder is read from the Steam library folder that STEAM_LIBRARY_PATH names
 *   (steamapps/appmanifest_<appid>.acf and its "installdir");
 * - web-API tickets are fresh random bytes, answered through callback 168 by manual dispatch.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TICKET_RESPONSE 168
#define TICKET_LENGTH 128
#define TICKET_CAPACITY 2560

typedef struct
{
    int32_t user;
    int32_t callback;
    uint8_t *data;
    int32_t size;
} CallbackMessage;

typedef struct
{
    uint32_t ticket;
    int32_t result;
    int32_t length;
    uint8_t bytes[TICKET_CAPACITY];
} TicketResponse;

typedef struct QueuedCallback
{
    CallbackMessage message;
    struct QueuedCallback *next;
} QueuedCallback;

static int user_object, apps_object, utils_object;
static bool initialized;
static uint32_t app_id;
static uint32_t last_ticket;
static QueuedCallback *queue_head, *queue_tail;

static void free_queue(void)
{
    while (queue_head)
    {
        QueuedCallback *next = queue_head->next;
        free(queue_head->message.data);
        free(queue_head);
        queue_head = next;
    }
    queue_tail = NULL;
}

int SteamAPI_InitFlat(char *error)
{
    const char *value = getenv("SteamAppId");
    unsigned long parsed = value ? strtoul(value, NULL, 10) : 0;
    if (parsed == 0 || parsed > UINT32_MAX)
    {
        if (error) snprintf(error, 1024, "SteamAppId is not set: start the game from Steam.");
        return 1;
    }
    app_id = (uint32_t)parsed;
    initialized = true;
    return 0;
}

void SteamAPI_Shutdown(void)
{
    free_queue();
    initialized = false;
}

void *SteamAPI_SteamUser_v023(void) { return initialized ? &user_object : NULL; }
void *SteamAPI_SteamApps_v009(void) { return initialized ? &apps_object : NULL; }
void *SteamAPI_SteamUtils_v010(void) { return initialized ? &utils_object : NULL; }
bool SteamAPI_ISteamUser_BLoggedOn(void *self) { return self == &user_object; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { return self == &utils_object ? app_id : 0; }

/* Reads the quoted value after "installdir" in an app manifest. */
static bool read_install_dir(const char *manifest, char *out, size_t size)
{
    FILE *file = fopen(manifest, "r");
    if (!file) return false;
    char line[4096];
    bool found = false;
    while (!found && fgets(line, sizeof line, file))
    {
        char *key = strstr(line, "\"installdir\"");
        if (!key) continue;
        char *start = strchr(key + 12, '"');
        char *end = start ? strchr(start + 1, '"') : NULL;
        if (!end || (size_t)(end - start - 1) >= size || end == start + 1) break;
        memcpy(out, start + 1, (size_t)(end - start - 1));
        out[end - start - 1] = 0;
        found = true;
    }
    fclose(file);
    return found;
}

uint32_t SteamAPI_ISteamApps_GetAppInstallDir(void *self, uint32_t app, char *folder, uint32_t size)
{
    const char *library = getenv("STEAM_LIBRARY_PATH");
    if (self != &apps_object || !library || !*library || !folder) return 0;
    char manifest[4096], install_dir[1024], path[8192];
    snprintf(manifest, sizeof manifest, "%s/steamapps/appmanifest_%u.acf", library, app);
    if (!read_install_dir(manifest, install_dir, sizeof install_dir)) return 0;
    int length = snprintf(path, sizeof path, "%s/steamapps/common/%s", library, install_dir);
    if (length < 0 || (size_t)length >= sizeof path || (uint32_t)length + 1 > size) return 0;
    memcpy(folder, path, (size_t)length + 1);
    return (uint32_t)length + 1;
}

uint32_t SteamAPI_ISteamUser_GetAuthTicketForWebApi(void *self, const char *identity)
{
    if (self != &user_object || !identity) return 0;
    TicketResponse *response = calloc(1, sizeof *response);
    QueuedCallback *queued = calloc(1, sizeof *queued);
    FILE *random = fopen("/dev/urandom", "rb");
    if (!response || !queued || !random || fread(response->bytes, 1, TICKET_LENGTH, random) != TICKET_LENGTH)
    {
        if (random) fclose(random);
        free(response);
        free(queued);
        return 0;
    }
    fclose(random);
    response->ticket = ++last_ticket;
    response->result = 1;
    response->length = TICKET_LENGTH;
    queued->message.user = 1;
    queued->message.callback = TICKET_RESPONSE;
    queued->message.data = (uint8_t *)response;
    queued->message.size = (int32_t)sizeof *response;
    if (queue_tail) queue_tail->next = queued;
    else queue_head = queued;
    queue_tail = queued;
    return response->ticket;
}

void SteamAPI_ISteamUser_CancelAuthTicket(void *self, uint32_t ticket)
{
    (void)self;
    /* An unanswered response for a cancelled ticket is dropped. */
    QueuedCallback **link = &queue_head, *previous = NULL;
    while (*link)
    {
        QueuedCallback *current = *link;
        if (current->message.callback == TICKET_RESPONSE && ((TicketResponse *)current->message.data)->ticket == ticket)
        {
            *link = current->next;
            if (queue_tail == current) queue_tail = previous;
            free(current->message.data);
            free(current);
            continue;
        }
        previous = current;
        link = &current->next;
    }
}

int SteamAPI_GetHSteamPipe(void) { return initialized ? 1 : 0; }
void SteamAPI_ManualDispatch_Init(void) {}
void SteamAPI_ManualDispatch_RunFrame(int pipe) { (void)pipe; }

bool SteamAPI_ManualDispatch_GetNextCallback(int pipe, CallbackMessage *message)
{
    if (pipe != 1 || !queue_head || !message) return false;
    *message = queue_head->message;
    return true;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int pipe)
{
    if (pipe != 1 || !queue_head) return;
    QueuedCallback *head = queue_head;
    queue_head = head->next;
    if (!queue_head) queue_tail = NULL;
    free(head->message.data);
    free(head);
}
