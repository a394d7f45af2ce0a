/* Stand-in for rapi.dll, the desktop's Remote API, with the device behind it.
 * The device is the folder that RAPI_DEVICE names: connected while that folder exists.
 * Device paths resolve inside it, each part matched without regard to case as on the device.
 * Its registry values are text files at registry/<root key>/<key>/<value name>, given back
 * as UTF-16 REG_SZ. Nothing runs here: CeCreateProcess appends the program and its
 * arguments as one line to processes.log in the device folder. */
#include <dirent.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
#define INVALID_HANDLE ((intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define ROOT_KEY 0x80000000u
#define MAX_KEYS 64

typedef struct
{
    uint32_t dwFileAttributes;
    uint32_t ftTimes[6];
    uint32_t nFileSizeHigh, nFileSizeLow, dwOID;
    WCHAR cFileName[260];
} CE_FIND_DATA;

typedef struct
{
    intptr_t hProcess, hThread;
    uint32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

static const char *root_keys[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };
static char open_keys[MAX_KEYS][PATH_MAX];

static int device(char *out, size_t size)
{
    const char *folder = getenv("RAPI_DEVICE");
    struct stat st;
    if (folder == NULL || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(out, size, "%s", folder);
    return 1;
}

static void narrow(const WCHAR *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text != NULL && *text && i + 4 < size; text++)
    {
        WCHAR c = *text;
        if (c < 0x80)
            out[i++] = (char)c;
        else if (c < 0x800)
        {
            out[i++] = (char)(0xC0 | (c >> 6));
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[i++] = (char)(0xE0 | (c >> 12));
            out[i++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[i] = 0;
}

static void widen(const char *text, WCHAR *out, size_t count)
{
    size_t i = 0;
    for (; text[i] && i + 1 < count; i++)
        out[i] = (unsigned char)text[i];
    out[i] = 0;
}

/* Device path (UTF-8, \ or / between parts) to a path on this machine. */
static int resolve(const char *path, char *out, size_t size)
{
    char parts[PATH_MAX];
    char *save = NULL;
    if (!device(out, size))
        return 0;
    snprintf(parts, sizeof parts, "%s", path);
    for (char *part = strtok_r(parts, "\\/", &save); part != NULL; part = strtok_r(NULL, "\\/", &save))
    {
        size_t length = strlen(out);
        DIR *dir = opendir(out);
        struct dirent *entry;
        const char *name = part;
        while (dir != NULL && (entry = readdir(dir)) != NULL)
        {
            if (strcasecmp(entry->d_name, part) == 0)
            {
                name = entry->d_name;
                break;
            }
        }
        snprintf(out + length, size - length, "/%s", name);
        if (dir != NULL)
            closedir(dir);
    }
    return 1;
}

static int wresolve(const WCHAR *path, char *out, size_t size)
{
    char text[PATH_MAX];
    narrow(path, text, sizeof text);
    return resolve(text, out, size);
}

int CeRapiInit(void)
{
    char folder[PATH_MAX];
    return device(folder, sizeof folder) ? 0 : (int)0x80004005;
}

int CeRapiUninit(void)
{
    return 0;
}

intptr_t CeCreateFile(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, intptr_t templateFile)
{
    static const int create[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char path[PATH_MAX];
    int mode = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (!wresolve(name, path, sizeof path) || creation > 5)
        return INVALID_HANDLE;
    int fd = open(path, mode | create[creation], 0644);
    return fd < 0 ? INVALID_HANDLE : fd;
}

int CeWriteFile(intptr_t file, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    ssize_t result = write((int)file, buffer, count);
    if (written != NULL)
        *written = result < 0 ? 0 : (uint32_t)result;
    return result >= 0;
}

int CeReadFile(intptr_t file, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    ssize_t result = read((int)file, buffer, count);
    if (read_count != NULL)
        *read_count = result < 0 ? 0 : (uint32_t)result;
    return result >= 0;
}

int CeCloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

int CeDeleteFile(const WCHAR *name)
{
    char path[PATH_MAX];
    return wresolve(name, path, sizeof path) && unlink(path) == 0;
}

int CeRemoveDirectory(const WCHAR *name)
{
    char path[PATH_MAX];
    return wresolve(name, path, sizeof path) && rmdir(path) == 0;
}

/* Like Win32's MoveFile, it fails when the new name is taken. */
int CeMoveFile(const WCHAR *from, const WCHAR *to)
{
    char source[PATH_MAX], dest[PATH_MAX];
    struct stat st;
    if (!wresolve(from, source, sizeof source) || !wresolve(to, dest, sizeof dest) || stat(dest, &st) == 0)
        return 0;
    return rename(source, dest) == 0;
}

/* Every entry of the pattern's folder; the callers' pattern is always *.* */
int CeFindAllFiles(const WCHAR *pattern, uint32_t flags, uint32_t *found, CE_FIND_DATA **data)
{
    char text[PATH_MAX], path[PATH_MAX], file[PATH_MAX * 2];
    char *last;
    DIR *dir;
    struct dirent *entry;
    struct stat st;
    *found = 0;
    *data = NULL;
    narrow(pattern, text, sizeof text);
    last = strrchr(text, '\\');
    if (last != NULL)
        *last = 0;
    if (!resolve(text, path, sizeof path) || (dir = opendir(path)) == NULL)
        return 0;
    while ((entry = readdir(dir)) != NULL)
    {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
            continue;
        snprintf(file, sizeof file, "%s/%s", path, entry->d_name);
        if (stat(file, &st) != 0)
            continue;
        *data = realloc(*data, (*found + 1) * sizeof(CE_FIND_DATA));
        CE_FIND_DATA *item = &(*data)[*found];
        memset(item, 0, sizeof *item);
        item->dwFileAttributes = S_ISDIR(st.st_mode) ? 0x10 : 0x20;
        item->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        item->nFileSizeLow = (uint32_t)st.st_size;
        widen(entry->d_name, item->cFileName, 260);
        (*found)++;
    }
    closedir(dir);
    return 1;
}

int CeRapiFreeBuffer(void *buffer)
{
    free(buffer);
    return 0;
}

int CeCreateProcess(const WCHAR *application, const WCHAR *arguments, void *processAttributes, void *threadAttributes, int inherit, uint32_t flags, void *environment, void *folder, void *startup, PROCESS_INFORMATION *info)
{
    char path[PATH_MAX + 16], program[PATH_MAX], line[PATH_MAX];
    FILE *log;
    if (!device(path, PATH_MAX))
        return 0;
    strcat(path, "/processes.log");
    if ((log = fopen(path, "a")) == NULL)
        return 0;
    narrow(application, program, sizeof program);
    narrow(arguments, line, sizeof line);
    fprintf(log, "%s %s\n", program, line);
    fclose(log);
    if (info != NULL)
    {
        info->hProcess = INVALID_HANDLE;
        info->hThread = INVALID_HANDLE;
    }
    return 1;
}

int CeRegOpenKeyEx(uint32_t key, const WCHAR *subKey, uint32_t options, uint32_t access, uint32_t *result)
{
    char name[PATH_MAX], path[PATH_MAX], folder[PATH_MAX];
    struct stat st;
    const char *parent;
    if (key >= ROOT_KEY && key - ROOT_KEY < 4)
        parent = root_keys[key - ROOT_KEY];
    else if (key >= 1 && key <= MAX_KEYS && open_keys[key - 1][0])
        parent = open_keys[key - 1];
    else
        return 6; /* ERROR_INVALID_HANDLE */
    narrow(subKey, path, sizeof path);
    snprintf(name, sizeof name, "%s/%s", parent, path);
    snprintf(path, sizeof path, "registry/%s", name);
    if (!resolve(path, folder, sizeof folder) || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
        return 2; /* ERROR_FILE_NOT_FOUND */
    for (uint32_t i = 0; i < MAX_KEYS; i++)
    {
        if (!open_keys[i][0])
        {
            snprintf(open_keys[i], PATH_MAX, "%s", name);
            *result = i + 1;
            return 0;
        }
    }
    return 1450; /* ERROR_NO_SYSTEM_RESOURCES */
}

int CeRegQueryValueEx(uint32_t key, const WCHAR *valueName, uint32_t *reserved, uint32_t *type, uint8_t *data, uint32_t *size)
{
    char name[PATH_MAX], path[PATH_MAX * 2 + 16], file_path[PATH_MAX], text[1024];
    FILE *file;
    size_t length;
    uint32_t needed;
    if (key < 1 || key > MAX_KEYS || !open_keys[key - 1][0])
        return 6;
    narrow(valueName, name, sizeof name);
    snprintf(path, sizeof path, "registry/%s/%s", open_keys[key - 1], name);
    if (!resolve(path, file_path, sizeof file_path) || (file = fopen(file_path, "r")) == NULL)
        return 2;
    length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r'))
        length--;
    text[length] = 0;
    needed = (uint32_t)(length + 1) * 2;
    if (type != NULL)
        *type = 1; /* REG_SZ */
    if (data != NULL && *size < needed)
    {
        *size = needed;
        return 234; /* ERROR_MORE_DATA */
    }
    if (data != NULL)
        widen(text, (WCHAR *)data, length + 1);
    *size = needed;
    return 0;
}

int CeRegCloseKey(uint32_t key)
{
    if (key < 1 || key > MAX_KEYS)
        return 6;
    open_keys[key - 1][0] = 0;
    return 0;
}
