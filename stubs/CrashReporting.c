/*
 * Stand-in for the native CrashReporting.dll, which is Windows-only and not on these machines.
 * It keeps the state that CrashpadInterop hands it and a real crash database folder per product,
 * <TMPDIR or /tmp>/<productName>/Crashpad: "settings" holds the client id, "pipe" the published
 * pipe name, "reports/<uuid>.dmp" a text stand-in for each minidump and "metadata" the report
 * records that CrashpadDatabaseReader reads. No handler process runs and nothing is uploaded.
 */
#include <errno.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#include "utf16.h"

#define EXPORT __attribute__((visibility("default")))
#define MAGIC_CPAD 0x44415043u
#define STATE_COMPLETED 2
#define ATTRIBUTE_UPLOADED 1

struct record {
    uint8_t uuid[16];
    uint32_t file_path_index, id_index;
    int64_t creation_time, last_upload_attempt_time;
    int32_t upload_attempts, state;
    uint8_t attributes, padding[7];
};
_Static_assert(sizeof(struct record) == 56, "metadata records are 56 bytes");

struct list { char **items; uint32_t count; };

static char *product, *version, *product_id, *stack_traces;
static char db[4096], client_id[37], pipe_name[300];
static struct list keys, values, attachments;
static bool ready;
static FILE *log_file;

static void say(const char *format, ...)
{
    if (!log_file)
        return;
    va_list args;
    va_start(args, format);
    vfprintf(log_file, format, args);
    va_end(args);
    fputc('\n', log_file);
    fflush(log_file);
}

static void set(char **field, const char *value)
{
    free(*field);
    *field = strdup(value ? value : "");
}

static void clear(struct list *list)
{
    for (uint32_t i = 0; i < list->count; i++)
        free(list->items[i]);
    free(list->items);
    list->items = NULL;
    list->count = 0;
}

static void add(struct list *list, char *item)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof(char *));
    list->items[list->count++] = item;
}

static void random_bytes(uint8_t *buf, size_t n)
{
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(buf, 1, n, f) != n)
        for (size_t i = 0; i < n; i++)
            buf[i] = (uint8_t)rand();
    if (f)
        fclose(f);
}

/* Formats 16 bytes as Guid.ToString() does: the first three fields are little-endian. */
static void format_uuid(const uint8_t *b, char *out)
{
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6],
            b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

static void db_path(char *out, size_t size, const char *dir, const char *name)
{
    snprintf(out, size, "%s/%s", dir, name);
}

static bool make_dir(const char *path)
{
    return mkdir(path, 0755) == 0 || errno == EEXIST;
}

/* Puts the product's database folder into out (sizeof db) and, when create is set, makes it. */
static bool product_db(const char *product_name, char *out, bool create)
{
    const char *tmp = getenv("TMPDIR");
    char dir[sizeof db - 16];
    snprintf(dir, sizeof dir, "%s/%s", tmp && *tmp ? tmp : "/tmp", product_name);
    snprintf(out, sizeof db, "%s/Crashpad", dir);
    return !create || (make_dir(dir) && make_dir(out));
}

/* Reads the first line of a database file into out; false when it is missing or empty. */
static bool read_db_line(const char *dir, const char *name, char *out, size_t size)
{
    char path[sizeof db + 32];
    db_path(path, sizeof path, dir, name);
    *out = 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return false;
    if (!fgets(out, (int)size, f))
        *out = 0;
    fclose(f);
    out[strcspn(out, "\r\n")] = 0;
    return *out != 0;
}

static bool write_db_line(const char *name, const char *text)
{
    char path[sizeof db + 32];
    db_path(path, sizeof path, db, name);
    FILE *f = fopen(path, "w");
    if (!f)
        return false;
    fprintf(f, "%s\n", text);
    return fclose(f) == 0;
}

/* Reads <db>/metadata; NULL, with no records, when it is missing, short or not 'CPAD' version 1. */
static uint8_t *read_metadata(size_t *length, uint32_t *num_records)
{
    char path[sizeof db + 32];
    db_path(path, sizeof path, db, "metadata");
    *length = 0;
    *num_records = 0;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    uint8_t *data = malloc(size > 16 ? (size_t)size : 16);
    uint32_t header[4] = {0};
    bool read = size >= 16 && fread(data, 1, (size_t)size, f) == (size_t)size;
    fclose(f);
    if (read)
        memcpy(header, data, sizeof header);
    if (!read || header[0] != MAGIC_CPAD || header[1] != 1 ||
        (uint64_t)size < 16 + (uint64_t)header[2] * sizeof(struct record)) {
        free(data);
        return NULL;
    }
    *length = (size_t)size;
    *num_records = header[2];
    return data;
}

/* Appends a Pending record for report_path, keeping the records and strings already there. */
static bool add_pending_record(const uint8_t *uuid, const char *report_path)
{
    size_t length;
    uint32_t count;
    uint8_t *old = read_metadata(&length, &count);
    size_t records_end = 16 + (size_t)count * sizeof(struct record);
    size_t old_strings = old ? length - records_end : 0;

    struct record r = {0};
    memcpy(r.uuid, uuid, 16);
    r.file_path_index = (uint32_t)old_strings;
    r.id_index = (uint32_t)(old_strings + strlen(report_path));  /* the path's terminator: "" */
    r.creation_time = (int64_t)time(NULL);

    uint32_t header[4] = {MAGIC_CPAD, 1, count + 1, 0};
    char path[sizeof db + 32];
    db_path(path, sizeof path, db, "metadata");
    FILE *f = fopen(path, "wb");
    bool ok = f != NULL;
    if (ok) {
        fwrite(header, sizeof header, 1, f);
        if (old)
            fwrite(old + 16, 1, records_end - 16, f);
        fwrite(&r, sizeof r, 1, f);
        if (old)
            fwrite(old + records_end, 1, old_strings, f);
        fwrite(report_path, 1, strlen(report_path) + 1, f);
        ok = fclose(f) == 0;
    }
    free(old);
    return ok;
}

EXPORT bool register_crash_handler(const uint16_t *product_name, const uint16_t *hpe_version,
                                   const uint16_t *product_id_, const uint16_t *handler_path,
                                   const uint16_t **annotation_keys, const uint16_t **annotation_values,
                                   uint32_t annotations_size, const uint16_t **process_attachments,
                                   uint32_t attachments_size)
{
    char *handler = to_utf8(handler_path), *name = to_utf8(product_name), dir[sizeof db];
    bool handler_exists = access(handler, F_OK) == 0;
    if (!handler_exists || !product_db(name, dir, true)) {
        say("register_crash_handler: %s", handler_exists ? "cannot make the database" : "no handler");
        free(handler);
        free(name);
        return false;
    }
    free(handler);
    memcpy(db, dir, sizeof db);
    free(product);
    product = name;
    free(version);
    version = to_utf8(hpe_version);
    free(product_id);
    product_id = to_utf8(product_id_);
    clear(&keys);
    clear(&values);
    clear(&attachments);
    for (uint32_t i = 0; i < annotations_size; i++) {
        add(&keys, to_utf8(annotation_keys[i]));
        add(&values, to_utf8(annotation_values[i]));
    }
    for (uint32_t i = 0; i < attachments_size; i++)
        add(&attachments, to_utf8(process_attachments[i]));

    if (!read_db_line(db, "settings", client_id, sizeof client_id)) {
        uint8_t b[16];
        random_bytes(b, sizeof b);
        b[7] = (b[7] & 0x0F) | 0x40;
        b[8] = (b[8] & 0x3F) | 0x80;
        format_uuid(b, client_id);
        write_db_line("settings", client_id);
    }
    uint8_t r[8];
    random_bytes(r, sizeof r);
    snprintf(pipe_name, sizeof pipe_name, "\\\\.\\pipe\\crashpad_%d_%02X%02X%02X%02X%02X%02X%02X%02X",
             (int)getpid(), r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7]);
    write_db_line("pipe", pipe_name);
    ready = true;
    say("registered %s %s with client id %s on %s", product, version, client_id, pipe_name);
    return true;
}

EXPORT int32_t attach_existing_crash_handler_with_version(const char *pipe, const char *product_name,
                                                          const char *hpe_version)
{
    char dir[sizeof db], published[sizeof pipe_name];
    product_db(product_name, dir, false);
    if (!read_db_line(dir, "pipe", published, sizeof published) || strcmp(published, pipe) != 0) {
        say("attach: no handler on %s", pipe);
        return 0;
    }
    memcpy(db, dir, sizeof db);
    set(&product, product_name);
    set(&version, hpe_version);
    snprintf(pipe_name, sizeof pipe_name, "%s", pipe);
    read_db_line(db, "settings", client_id, sizeof client_id);
    ready = true;
    say("attached to %s", pipe);
    return 1;
}

static void copy_out(const char *value, char *buf, uint32_t size)
{
    if (size > 0)
        snprintf(buf, size, "%s", value);
}

EXPORT void get_ipc_pipe_name(char *buf, uint32_t size)
{
    copy_out(pipe_name, buf, size);
}

EXPORT void get_client_id(char *buf, uint32_t size)
{
    copy_out(client_id, buf, size);
}

EXPORT void update_annotation(const char *key, const char *value)
{
    for (uint32_t i = 0; i < keys.count; i++) {
        if (strcmp(keys.items[i], key) == 0) {
            set(&values.items[i], value);
            return;
        }
    }
    add(&keys, strdup(key));
    add(&values, strdup(value ? value : ""));
}

EXPORT void update_stack_traces(const char *value)
{
    set(&stack_traces, value);
}

static char **copy_list(const struct list *list)
{
    char **copy = malloc((list->count + 1) * sizeof(char *));
    for (uint32_t i = 0; i < list->count; i++)
        copy[i] = strdup(list->items[i]);
    return copy;
}

EXPORT uint32_t get_annotations(char ***keys_array, char ***values_array)
{
    *keys_array = copy_list(&keys);
    *values_array = copy_list(&values);
    return keys.count;
}

EXPORT bool redirect_stderr(const char *product_name, const char *filename)
{
    FILE *f = fopen(filename, "a");
    if (!f)
        return false;
    if (log_file)
        fclose(log_file);
    log_file = f;
    say("stderr of %s redirected to %s", product_name, filename);
    return true;
}

EXPORT bool register_wer_module(const char *dll_path)
{
    return access(dll_path, F_OK) == 0;
}

EXPORT void send_simulated_crash_report(void)
{
    if (!ready) {
        say("send_simulated_crash_report: not registered");
        return;
    }
    uint8_t uuid[16];
    char name[40], dir[sizeof db + 32], path[sizeof dir + 48];
    random_bytes(uuid, sizeof uuid);
    format_uuid(uuid, name);
    db_path(dir, sizeof dir, db, "reports");
    snprintf(path, sizeof path, "%s/%s.dmp", dir, name);
    FILE *f = make_dir(dir) ? fopen(path, "w") : NULL;
    if (!f) {
        say("send_simulated_crash_report: cannot write %s", path);
        return;
    }
    fprintf(f, "Simulated crash report (text stand-in for a minidump)\nproduct: %s\nversion: %s\nproduct id: %s\n",
            product ? product : "", version ? version : "", product_id ? product_id : "");
    fprintf(f, "annotations:\n");
    for (uint32_t i = 0; i < keys.count; i++)
        fprintf(f, "  %s: %s\n", keys.items[i], values.items[i]);
    fprintf(f, "stack traces:\n%s\nattachments:\n", stack_traces ? stack_traces : "");
    for (uint32_t i = 0; i < attachments.count; i++)
        fprintf(f, "  %s\n", attachments.items[i]);
    fclose(f);
    bool added = add_pending_record(uuid, path);
    say("simulated crash report %s %s", path, added ? "pending" : "not recorded in metadata");
}

EXPORT bool dump_status(int32_t *num_pending, int32_t *num_uploaded, int32_t *num_skipped)
{
    *num_pending = *num_uploaded = *num_skipped = 0;
    if (!ready)
        return false;
    size_t length;
    uint32_t count;
    uint8_t *data = read_metadata(&length, &count);
    for (uint32_t i = 0; i < count; i++) {
        struct record r;
        memcpy(&r, data + 16 + (size_t)i * sizeof r, sizeof r);
        if (r.state != STATE_COMPLETED)
            ++*num_pending;
        else if (r.attributes & ATTRIBUTE_UPLOADED)
            ++*num_uploaded;
        else
            ++*num_skipped;
    }
    free(data);
    return true;
}
