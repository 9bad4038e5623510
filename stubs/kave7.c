/*
 * Stand-in for the native scanning engine kave7.dll, which can't be had here: a small working
 * replacement written from the callers in src/kavefunctions.cs, built by gcc into a file named
 * kave7.dll beside the assemblies that load it. It finds signatures by literal text; it reaches
 * no memory, boot sectors or startup objects, intercepts nothing for the monitors, and holds no
 * licence key.
 *
 * Signature databases: every regular file in the databases folder, read line by line; a line
 * Name<TAB>Category<TAB>Pattern is one signature, Pattern being the literal text to find. Other
 * lines are ignored.
 *
 * Strings from the wrappers are UTF-16; paths are kept in UTF-8 for the file system.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <iconv.h>
#include <limits.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Status codes: 0 is success, every other one a failure of the stand-in's own. */
enum {
    KAVE_OK = 0,
    KAVE_E_NOT_INITIALIZED = 1,
    KAVE_E_ALREADY_INITIALIZED = 2,
    KAVE_E_PATH = 3,             /* a folder that doesn't exist or can't be read */
    KAVE_E_ARGUMENT = 4,         /* a zero count, a type outside its enum, a settings size */
    KAVE_E_NOT_FOUND = 5,        /* an object ID that is not running, an unknown virus name */
    KAVE_E_NO_LICENSE = 6,
    KAVE_E_MONITOR_LOADED = 7,
    KAVE_E_MONITOR_NOT_LOADED = 8,
    KAVE_E_BUFFER = 9            /* the buffer is too small for the text */
};

/* KAV_RESULT, KaveConstants and CALLBACK_RESULT values that the stand-in uses. */
enum { KAV_S_R_CLEAN = 0, KAV_S_R_INFECTED = 1, KAV_S_R_DISINFECTED = 2, KAV_S_R_NONSCANNED = 4,
       KAV_S_R_ACCESSDENIED = 6, KAV_S_R_CANCELED = 7, KAV_S_R_SKIPPED = 9 };
enum { EVENT_DETECT = 0x04, EVENT_DELETED = 0x0C, EVENT_OBJECT_BEGIN = 0x101,
       EVENT_RELOAD_DATABASES_STARTED = 0x200, EVENT_RELOAD_DATABASES_FINISHED = 0x400 };
enum { KAV_DELETE = 2, KAV_CLEAN_DELETE = 3 };
enum { CLBK_CANCEL_OBJECT = 1, CLBK_CANCEL_ALL = 2, CLBK_SKIP_OBJECT = 6 };
enum { CRITICAL_AREA_TYPES = 3, MONITOR_TYPES = 5, FILE_MONITOR = 1 };

typedef int (*callback_t)(uint32_t event, uint32_t param, const uint16_t *object_name,
                          const uint16_t *virus_name, uint32_t user_value, uint32_t object_id,
                          uint32_t monitor_id);

/* A COM IStream as Mono hands it in: only Read, slot 3 of its vtable, is used. */
typedef struct stream {
    struct {
        void *query_interface, *add_ref, *release;
        int32_t (*read)(struct stream *self, void *buf, uint32_t cb, uint32_t *read);
    } *vtable;
} stream;

struct signature { char *name, *category, *pattern; };

/* Monitor settings as the wrappers pass them: a header holding the whole struct's size and the
   monitor type, then the monitor's own fields. The file monitor's struct is the largest, and the
   only one holding strings. */
struct monitor_header { uint32_t size, type; };
struct file_monitor_settings {
    struct monitor_header s;
    uint32_t scanning_mode, cleaning_mode, timeout, size_limit_mb;
    uint16_t *exclude_mask, *include_mask;
    uint16_t reserved;
};

static int initialized, auto_reload, cancelled;
static char *temp_folder, *databases_path;
static uint32_t host_type, scanners_count, threads_count, queue_length;
static callback_t callback;
static struct signature *signatures;
static size_t signatures_count;
static struct timespec loaded_newest;
static uint32_t last_object_id, running_object_id;
static struct {
    int loaded;
    struct file_monitor_settings settings;
    callback_t callback;
} monitors[MONITOR_TYPES + 1];

/* Converts len bytes of text from one encoding to another, ending it with two zero bytes. */
static char *convert(const char *to, const char *from, const char *in, size_t len)
{
    size_t left = len * 2;
    char *out = calloc(left + 2, 1), *end = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, (char **)&in, &len, &end, &left);
    iconv_close(cd);
    return out;
}

static size_t utf16_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static uint16_t *copy_utf16(const uint16_t *s)
{
    size_t size;
    if (!s)
        return NULL;
    size = (utf16_length(s) + 1) * sizeof *s;
    return memcpy(malloc(size), s, size);
}

static char *to_utf8(const uint16_t *s)
{
    return convert("UTF-8", "UTF-16LE", (const char *)s, utf16_length(s) * 2);
}

static uint16_t *to_utf16(const char *s)
{
    return (uint16_t *)convert("UTF-16LE", "UTF-8", s, strlen(s));
}

static int is_folder(const char *path)
{
    struct stat st;
    return !stat(path, &st) && S_ISDIR(st.st_mode);
}

static int newer(struct timespec a, struct timespec b)
{
    return a.tv_sec > b.tv_sec || (a.tv_sec == b.tv_sec && a.tv_nsec > b.tv_nsec);
}

/* Walks the regular files of a databases folder: the newest modification time into *newest
   and, where list is given, their signatures appended to it. */
static int walk_databases(const char *folder, struct timespec *newest,
                          struct signature **list, size_t *count)
{
    DIR *dir = opendir(folder);
    struct dirent *entry;
    if (!dir)
        return KAVE_E_PATH;
    while ((entry = readdir(dir))) {
        char path[PATH_MAX], *line = NULL, *tab1, *tab2;
        size_t capacity = 0;
        struct stat st;
        FILE *file;
        snprintf(path, sizeof path, "%s/%s", folder, entry->d_name);
        if (stat(path, &st) || !S_ISREG(st.st_mode))
            continue;
        if (newer(st.st_mtim, *newest))
            *newest = st.st_mtim;
        if (!list || !(file = fopen(path, "r")))
            continue;
        while (getline(&line, &capacity, file) > 0) {
            line[strcspn(line, "\r\n")] = 0;
            tab1 = strchr(line, '\t');
            tab2 = tab1 ? strchr(tab1 + 1, '\t') : NULL;
            if (!tab2 || strchr(tab2 + 1, '\t') || tab1 == line || !tab2[1])
                continue;
            *tab1 = *tab2 = 0;
            *list = realloc(*list, (*count + 1) * sizeof **list);
            (*list)[(*count)++] = (struct signature){ strdup(line), strdup(tab1 + 1), strdup(tab2 + 1) };
        }
        free(line);
        fclose(file);
    }
    closedir(dir);
    return KAVE_OK;
}

static void free_signatures(void)
{
    for (size_t i = 0; i < signatures_count; i++) {
        free(signatures[i].name);
        free(signatures[i].category);
        free(signatures[i].pattern);
    }
    free(signatures);
    signatures = NULL;
    signatures_count = 0;
}

/* Replaces the loaded signatures with those of the folder; keeps them when it can't be read. */
static int load_databases(const char *folder)
{
    struct signature *list = NULL;
    size_t count = 0;
    struct timespec newest = { 0, 0 };
    int status = walk_databases(folder, &newest, &list, &count);
    if (status)
        return status;
    free_signatures();
    signatures = list;
    signatures_count = count;
    loaded_newest = newest;
    return KAVE_OK;
}

static const struct signature *find_signature(const char *data, size_t len)
{
    for (size_t i = 0; i < signatures_count; i++)
        if (memmem(data, len, signatures[i].pattern, strlen(signatures[i].pattern)))
            return &signatures[i];
    return NULL;
}

static int notify(uint32_t event, const uint16_t *object_name, const uint16_t *virus_name,
                  uint32_t user_value, uint32_t object_id)
{
    return callback ? callback(event, 0, object_name, virus_name, user_value, object_id, 0) : 0;
}

/* The result that a callback's answer, or a cancel call made from it, ends a scan with; -1 to go on. */
static int answer_result(int answer)
{
    if (answer == CLBK_CANCEL_OBJECT || answer == CLBK_CANCEL_ALL || cancelled)
        return KAV_S_R_CANCELED;
    return answer == CLBK_SKIP_OBJECT ? KAV_S_R_SKIPPED : -1;
}

static size_t read_file(void *source, char *buf, size_t cb)
{
    return fread(buf, 1, cb, source);
}

static size_t read_stream(void *source, char *buf, size_t cb)
{
    uint32_t got = 0;
    stream *s = source;
    return s->vtable->read(s, buf, (uint32_t)cb, &got) < 0 ? 0 : got;
}

/* Reads a source to its end into one buffer. */
static char *read_all(size_t (*read)(void *, char *, size_t), void *source, size_t *len)
{
    char *data = malloc(4096);
    size_t got;
    *len = 0;
    while ((got = read(source, data + *len, 4096)) > 0) {
        *len += got;
        data = realloc(data, *len + 4096);
    }
    return data;
}

/* Scans a file (path and its UTF-16 name given) or a stream, as kavef04 and kavef06 describe. */
static int scan(const uint16_t *name, const char *path, stream *source, uint32_t cleaning_mode,
                uint32_t user_value, uint32_t *object_id, int *result)
{
    struct timespec newest = { 0, 0 };
    FILE *file = NULL;
    uint32_t id;
    int outcome;
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    if (auto_reload && !walk_databases(databases_path, &newest, NULL, NULL) && newer(newest, loaded_newest))
        load_databases(databases_path);
    id = *object_id = running_object_id = ++last_object_id;
    cancelled = 0;
    outcome = answer_result(notify(EVENT_OBJECT_BEGIN, name, NULL, user_value, id));
    if (outcome < 0 && path && !(file = fopen(path, "rb")))
        outcome = KAV_S_R_ACCESSDENIED;
    if (outcome < 0) {
        size_t len;
        char *data = file ? read_all(read_file, file, &len) : read_all(read_stream, source, &len);
        const struct signature *found = find_signature(data, len);
        uint16_t *virus_name = found ? to_utf16(found->name) : NULL;
        free(data);
        if (file)
            fclose(file);
        outcome = found ? answer_result(notify(EVENT_DETECT, name, virus_name, user_value, id)) : KAV_S_R_CLEAN;
        if (outcome < 0 && path && (cleaning_mode == KAV_DELETE || cleaning_mode == KAV_CLEAN_DELETE) && !unlink(path)) {
            notify(EVENT_DELETED, name, virus_name, user_value, id);
            outcome = KAV_S_R_DISINFECTED;
        } else if (outcome < 0) {
            outcome = KAV_S_R_INFECTED;
        }
        free(virus_name);
    }
    running_object_id = 0;
    *result = outcome;
    return KAVE_OK;
}

/* Copies text into a caller's buffer of buf_len UTF-16 chars; *written gets its length. */
static int copy_out(const char *text, uint32_t buf_len, uint16_t *buf, uint32_t *written)
{
    uint16_t *wide = to_utf16(text);
    uint32_t n = *written = (uint32_t)utf16_length(wide);
    if (n >= buf_len) {
        free(wide);
        return KAVE_E_BUFFER;
    }
    memcpy(buf, wide, (n + 1) * sizeof *wide);
    free(wide);
    return KAVE_OK;
}

static int set_count(uint32_t *count, uint32_t value)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    if (!value)
        return KAVE_E_ARGUMENT;
    *count = value;
    return KAVE_OK;
}

static int get_count(uint32_t count, uint32_t *out)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    *out = count;
    return KAVE_OK;
}

static int set_folder(char **kept, const uint16_t *folder)
{
    char *path;
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    path = to_utf8(folder);
    if (!is_folder(path)) {
        free(path);
        return KAVE_E_PATH;
    }
    free(*kept);
    *kept = path;
    return KAVE_OK;
}

/* Why a monitor type can't be used now (not initialized, unknown type, loaded or not as wanted); 0 when it can. */
static int monitor_status(uint32_t type, int want_loaded)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    if (type < 1 || type > MONITOR_TYPES)
        return KAVE_E_ARGUMENT;
    if (monitors[type].loaded != want_loaded)
        return want_loaded ? KAVE_E_MONITOR_NOT_LOADED : KAVE_E_MONITOR_LOADED;
    return KAVE_OK;
}

/* Copies a file monitor's masks into new strings, where the settings' size reaches them: the
   marshaler frees the ones it handed in, and the ones it is handed back. */
static void copy_masks(uint32_t type, struct file_monitor_settings *settings, uint32_t size)
{
    if (type != FILE_MONITOR || size < offsetof(struct file_monitor_settings, reserved))
        return;
    settings->exclude_mask = copy_utf16(settings->exclude_mask);
    settings->include_mask = copy_utf16(settings->include_mask);
}

static void drop_settings(uint32_t type)
{
    if (type == FILE_MONITOR) {
        free(monitors[type].settings.exclude_mask);
        free(monitors[type].settings.include_mask);
    }
    memset(&monitors[type].settings, 0, sizeof monitors[type].settings);
}

/* Keeps the settings' size in bytes of them, which must hold the header and no more than the
   largest settings struct. */
static int keep_settings(uint32_t type, const struct monitor_header *settings)
{
    if (settings->size < sizeof *settings || settings->size > sizeof monitors[type].settings)
        return KAVE_E_ARGUMENT;
    drop_settings(type);
    memcpy(&monitors[type].settings, settings, settings->size);
    copy_masks(type, &monitors[type].settings, settings->size);
    return KAVE_OK;
}

int kavef01(const uint16_t *temp, const uint16_t *databases, uint32_t host, uint32_t scanners,
            uint32_t threads, uint32_t queue, callback_t user_callback)
{
    char *path;
    int status;
    if (initialized)
        return KAVE_E_ALREADY_INITIALIZED;
    path = to_utf8(databases);
    if ((status = load_databases(path))) {
        free(path);
        return status;
    }
    databases_path = path;
    temp_folder = to_utf8(temp);
    host_type = host;
    scanners_count = scanners;
    threads_count = threads;
    queue_length = queue;
    callback = user_callback;
    initialized = 1;
    return KAVE_OK;
}

int kavef03(void)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    free_signatures();
    free(databases_path);
    free(temp_folder);
    databases_path = temp_folder = NULL;
    callback = NULL;
    auto_reload = 0;
    for (uint32_t type = 1; type <= MONITOR_TYPES; type++)
        drop_settings(type);
    memset(monitors, 0, sizeof monitors);
    initialized = 0;
    return KAVE_OK;
}

int kavef04(const uint16_t *file_name, uint32_t priority, uint32_t scanning_mode,
            uint32_t cleaning_mode, uint32_t timeout, uint32_t user_value, uint32_t *object_id,
            int *result)
{
    char *path = to_utf8(file_name);
    int status = scan(file_name, path, NULL, cleaning_mode, user_value, object_id, result);
    free(path);
    return status;
}

int kavef06(stream *source, uint32_t priority, uint32_t scanning_mode, uint32_t cleaning_mode,
            uint32_t timeout, uint32_t user_value, uint32_t *object_id, int *result)
{
    return scan(NULL, NULL, source, cleaning_mode, user_value, object_id, result);
}

int kavef08(uint32_t area, uint32_t priority, uint32_t scanning_mode, uint32_t cleaning_mode,
            uint32_t timeout, uint32_t user_value, uint32_t *object_id, int *result)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    if (area >= CRITICAL_AREA_TYPES)
        return KAVE_E_ARGUMENT;
    *object_id = ++last_object_id;
    *result = KAV_S_R_NONSCANNED;
    return KAVE_OK;
}

int kavef11(uint32_t *high, uint32_t *low)
{
    *high = 7;
    *low = 0;
    return KAVE_OK;
}

int kavef12(void *license_info)
{
    return initialized ? KAVE_E_NO_LICENSE : KAVE_E_NOT_INITIALIZED;
}

int kavef14(uint32_t info[7])
{
    struct tm tm;
    time_t t;
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    t = loaded_newest.tv_sec;
    localtime_r(&t, &tm);
    info[0] = (uint32_t)signatures_count;
    info[1] = tm.tm_year + 1900;
    info[2] = tm.tm_mon + 1;
    info[3] = tm.tm_mday;
    info[4] = tm.tm_hour;
    info[5] = tm.tm_min;
    info[6] = tm.tm_sec;
    return KAVE_OK;
}

int kavef15(void)
{
    int status;
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    notify(EVENT_RELOAD_DATABASES_STARTED, NULL, NULL, 0, 0);
    status = load_databases(databases_path);
    notify(EVENT_RELOAD_DATABASES_FINISHED, NULL, NULL, 0, 0);
    return status;
}

int kavef16(const uint16_t *path) { return set_folder(&databases_path, path); }

int kavef18(uint32_t buf_len, uint16_t *buf, uint32_t *written)
{
    return initialized ? copy_out(databases_path, buf_len, buf, written) : KAVE_E_NOT_INITIALIZED;
}

int kavef20(const uint16_t *path) { return set_folder(&temp_folder, path); }

int kavef22(uint32_t buf_len, uint16_t *buf, uint32_t *written)
{
    return initialized ? copy_out(temp_folder, buf_len, buf, written) : KAVE_E_NOT_INITIALIZED;
}

int kavef24(uint32_t value) { return set_count(&queue_length, value); }
int kavef25(uint32_t *value) { return get_count(queue_length, value); }
int kavef26(uint32_t value) { return set_count(&scanners_count, value); }
int kavef27(uint32_t *value) { return get_count(scanners_count, value); }
int kavef28(uint32_t value) { return set_count(&threads_count, value); }
int kavef29(uint32_t *value) { return get_count(threads_count, value); }

int kavef30(void)
{
    return initialized ? KAVE_OK : KAVE_E_NOT_INITIALIZED;
}

int kavef31(void)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    cancelled = running_object_id != 0;
    return KAVE_OK;
}

int kavef32(uint32_t object_id)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    if (!object_id || object_id != running_object_id)
        return KAVE_E_NOT_FOUND;
    cancelled = 1;
    return KAVE_OK;
}

int kavef33(uint32_t type, const struct monitor_header *settings, callback_t user_callback)
{
    int status = monitor_status(type, 0);
    if (status || (status = keep_settings(type, settings)))
        return status;
    monitors[type].callback = user_callback;
    monitors[type].loaded = 1;
    return KAVE_OK;
}

int kavef35(uint32_t type)
{
    int status = monitor_status(type, 1);
    if (status)
        return status;
    drop_settings(type);
    memset(&monitors[type], 0, sizeof monitors[type]);
    return KAVE_OK;
}

int kavef36(uint32_t type, const struct monitor_header *settings)
{
    int status = monitor_status(type, 1);
    return status ? status : keep_settings(type, settings);
}

/* Copies the kept settings back, as far as the caller's size reaches, its strings into new
   buffers (the wrapper always asks for that). */
int kavef37(uint32_t type, struct file_monitor_settings *settings, int alloc_string_buffers)
{
    int status = monitor_status(type, 1);
    uint32_t size;
    if (status)
        return status;
    if (settings->s.size < sizeof settings->s)
        return KAVE_E_ARGUMENT;
    size = monitors[type].settings.s.size;
    if (settings->s.size < size)
        size = settings->s.size;
    memcpy(settings, &monitors[type].settings, size);
    copy_masks(type, settings, size);
    return KAVE_OK;
}

int kavef38(int enable)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    auto_reload = enable != 0;
    return KAVE_OK;
}

int kavef39(int *enabled)
{
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    *enabled = auto_reload;
    return KAVE_OK;
}

int kavef40(const uint16_t *virus_name, uint16_t *category, uint32_t buf_len)
{
    char *name;
    uint32_t written;
    if (!initialized)
        return KAVE_E_NOT_INITIALIZED;
    name = to_utf8(virus_name);
    for (size_t i = 0; i < signatures_count; i++) {
        if (!strcmp(signatures[i].name, name)) {
            free(name);
            return copy_out(signatures[i].category, buf_len, category, &written);
        }
    }
    free(name);
    return KAVE_E_NOT_FOUND;
}
