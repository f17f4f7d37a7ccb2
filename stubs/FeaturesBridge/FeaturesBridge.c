/*
 * Stand-in for the desktop application's native DLL FeaturesBridge and for the three Windows
 * APIs ROAHelper calls (wininet InternetGetConnectedState, kernel32 GetPrivateProfileString,
 * crypt32 CryptUnprotectData). The host program and the OS are not rebuilt: each entry point
 * answers from its arguments and from the host's settings.
 *
 * - The host's data folder is named by the environment variable FEATURESBRIDGE_DATA.
 * - The host's answers come from FeaturesBridge.ini in that folder: section [FeaturesBridge],
 *   keys named after the entry points (".Payments" appended for a payment id), [SBSSettings]
 *   for GetSBSSettingsFor, and any section for GetQBDataPrivateProfileInt.
 * - What the library tells the host is appended to FeaturesBridge-calls.txt in that folder,
 *   one tab-separated line a call.
 * - DPAPI can't be had here: a protected blob is the entropy's bytes followed by the plain bytes.
 *
 * Strings handed back to managed code are malloc'd: Mono frees them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

#define HOST_INI "FeaturesBridge.ini"
#define HOST_CALLS "FeaturesBridge-calls.txt"
#define INTERNET_CONNECTION_LAN 0x2

typedef struct
{
    int cbData;
    unsigned char *pbData;
} DATA_BLOB;

static char *copy_string(const char *text)
{
    char *copy = malloc(strlen(text) + 1);
    strcpy(copy, text);
    return copy;
}

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* The data folder with a trailing '/', or "" when the variable is not set. */
static char *data_folder(void)
{
    const char *folder = getenv("FEATURESBRIDGE_DATA");
    if (folder == NULL || *folder == '\0')
        return copy_string("");
    size_t length = strlen(folder);
    char *result = malloc(length + 2);
    strcpy(result, folder);
    if (result[length - 1] != '/')
        strcat(result, "/");
    return result;
}

static char *host_file(const char *name)
{
    char *folder = data_folder();
    char *path = malloc(strlen(folder) + strlen(name) + 1);
    strcpy(path, folder);
    strcat(path, name);
    free(folder);
    return path;
}

/* Copies the value of key in section (both matched ignoring case) into value; 0 when absent. */
static int read_ini(const char *path, const char *section, const char *key, char *value, size_t size)
{
    char *unix_path = copy_string(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(unix_path, "r");
    free(unix_path);
    if (file == NULL)
        return 0;

    char line[1024];
    int in_section = 0, found = 0;
    while (!found && fgets(line, sizeof line, file))
    {
        char *text = trim(line);
        char *end = text + strlen(text) - 1;
        if (*text == '[' && end > text && *end == ']')
        {
            *end = '\0';
            in_section = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (in_section && *text != ';' && strchr(text, '='))
        {
            char *equals = strchr(text, '=');
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                snprintf(value, size, "%s", trim(equals + 1));
                found = 1;
            }
        }
    }
    fclose(file);
    return found;
}

static int host_setting(const char *section, const char *key, const char *def, char *value, size_t size)
{
    char *path = host_file(HOST_INI);
    int found = read_ini(path, section, key, value, size);
    free(path);
    if (!found)
        snprintf(value, size, "%s", def);
    return found;
}

static int host_int(const char *key, int is_payment_id, int def)
{
    char name[128], value[64];
    snprintf(name, sizeof name, "%s%s", key, is_payment_id ? ".Payments" : "");
    return host_setting("FeaturesBridge", name, "", value, sizeof value) ? atoi(value) : def;
}

static void record_call(const char *call, const char *first, const char *second)
{
    char *path = host_file(HOST_CALLS);
    FILE *file = fopen(path, "a");
    free(path);
    if (file == NULL)
        return;
    fputs(call, file);
    if (first)
        fprintf(file, "\t%s", first);
    if (second)
        fprintf(file, "\t%s", second);
    fputc('\n', file);
    fclose(file);
}

/* FeaturesBridge */

char *GetQBDataFolder(void) { return data_folder(); }

char *GetLogFileDirectory(void) { return data_folder(); }

void *GetQBMainWindow(void) { return NULL; }

int GetQBDataPrivateProfileInt(const char *section, const char *key)
{
    char value[64];
    return host_setting(section, key, "", value, sizeof value) ? atoi(value) : 0;
}

char *GetSBSSettingsFor(const char *name)
{
    char value[1024];
    host_setting("SBSSettings", name, "", value, sizeof value);
    return copy_string(value);
}

/* Expired unless the host's settings say otherwise. */
int IsTokenExpiredViaOCD(int is_payment_id) { return host_int("IsTokenExpiredViaOCD", is_payment_id, 1) != 0; }

int GetNumberOfDaysForTokenAlert(int is_payment_id) { return host_int("GetNumberOfDaysForTokenAlert", is_payment_id, 0); }

int IsMultiUserMode(void) { return host_int("IsMultiUserMode", 0, 0) != 0; }

unsigned char AcquireRowLockForPaymentsPreMFA(void) { return host_int("AcquireRowLockForPaymentsPreMFA", 0, 0) != 0; }

char *GetVersionValue(void)
{
    char value[256];
    host_setting("FeaturesBridge", "GetVersionValue", "", value, sizeof value);
    return copy_string(value);
}

void SetVersionToDB(const char *version, int is_payment_id)
{
    record_call("SetVersionToDB", version, is_payment_id ? "1" : "0");
}

void SetPaymentTokenExpiringFlagToDB(void) { record_call("SetPaymentTokenExpiringFlagToDB", NULL, NULL); }

void TrackOAuth2Info(const char *info) { record_call("TrackOAuth2Info", info, NULL); }

int OpenQBPreMFABrowser(const char *url, const char *param)
{
    record_call("OpenQBPreMFABrowser", url, param);
    return 0;
}

/* Windows */

int InternetGetConnectedState(int *flags, int reserved)
{
    *flags = INTERNET_CONNECTION_LAN;
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *value, int size, const char *path)
{
    if (size <= 0)
        return 0;
    if (!read_ini(path, section, key, value, (size_t)size))
    {
        snprintf(value, (size_t)size, "%s", def ? def : "");
        return 0;
    }
    return (int)strlen(value);
}

int CryptUnprotectData(DATA_BLOB *protected_blob, char **description, DATA_BLOB *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *plain)
{
    if (protected_blob->cbData < entropy->cbData
        || memcmp(protected_blob->pbData, entropy->pbData, (size_t)entropy->cbData) != 0)
        return 0;
    plain->cbData = protected_blob->cbData - entropy->cbData;
    plain->pbData = malloc(plain->cbData > 0 ? (size_t)plain->cbData : 1);
    memcpy(plain->pbData, protected_blob->pbData + entropy->cbData, (size_t)plain->cbData);
    return 1;
}
