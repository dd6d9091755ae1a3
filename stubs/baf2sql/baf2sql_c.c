/*
 * Stand-in for Bruker's native baf2sql_c library, which cannot be had here: the functions that
 * PluginRawBruker2 imports. Built by PluginRawBruker2.csproj as libbaf2sql_c.so.
 *
 * In place of the vendor's binary analysis.baf it reads an array file of its own, little-endian:
 *   8 bytes "BAFSTUB1", then one record per array until the end of the file:
 *   uint64 id, uint64 n, n doubles.
 * The SQLite cache (Spectra, AcquisitionKeys, Steps, Variables tables) is a real SQLite file
 * "analysis.sqlite" beside analysis.baf; unlike the vendor's library this one does not create it.
 * Paths may use '\' or '/' as separator, as with the vendor's library.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
    uint64_t id;
    uint64_t n;
    double *values;
} BafArray;

typedef struct
{
    uint64_t count;
    BafArray *arrays;
} BafStorage;

static __thread char last_error[1024] = "";
static uint32_t num_threads = 1;

static void set_error(const char *format, const char *arg)
{
    snprintf(last_error, sizeof(last_error), format, arg, strerror(errno));
}

/* Copies s into buf (at most len bytes, terminated) and returns the length s needs with its
 * terminating null. */
static uint32_t copy_string(char *buf, uint32_t len, const char *s)
{
    if (len > 0)
        snprintf(buf, len, "%s", s);
    return (uint32_t) strlen(s) + 1;
}

uint32_t baf2sql_get_last_error_string(char *buf, uint32_t len)
{
    return copy_string(buf, len, last_error);
}

/* Copies path into buf (at most len bytes) with each '\' turned into '/'. */
static void unix_path(char *buf, size_t len, const char *path)
{
    snprintf(buf, len, "%s", path);
    for (char *c = buf; *c; c++)
    {
        if (*c == '\\')
            *c = '/';
    }
}

/* Reads are single-threaded; the number is only kept. */
void baf2sql_set_num_threads(uint32_t n)
{
    num_threads = n;
}

/* The cache is analysis.sqlite in the folder of the BAF file; 0 when it is missing. */
uint32_t baf2sql_get_sqlite_cache_filename(char *buf, uint32_t len, const char *baf_filename)
{
    char name[4096], path[4096];
    unix_path(name, sizeof(name), baf_filename);
    const char *slash = strrchr(name, '/');
    int dir_len = slash ? (int) (slash - name) + 1 : 0;
    snprintf(path, sizeof(path), "%.*sanalysis.sqlite", dir_len, name);
    if (access(path, R_OK) != 0)
    {
        set_error("No SQLite cache %s: %s", path);
        return 0;
    }
    return copy_string(buf, len, path);
}

void baf2sql_array_close_storage(uint64_t handle)
{
    BafStorage *s = (BafStorage *) (uintptr_t) handle;
    for (uint64_t i = 0; i < s->count; i++)
        free(s->arrays[i].values);
    free(s->arrays);
    free(s);
}

uint64_t baf2sql_array_open_storage(const char *filename)
{
    char magic[8], path[4096];
    unix_path(path, sizeof(path), filename);
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        set_error("Cannot open %s: %s", filename);
        return 0;
    }
    if (fread(magic, 1, 8, f) != 8 || memcmp(magic, "BAFSTUB1", 8) != 0)
    {
        fclose(f);
        errno = EINVAL;
        set_error("%s is not an array file: %s", filename);
        return 0;
    }
    BafStorage *s = calloc(1, sizeof(BafStorage));
    uint64_t head[2];
    uint64_t capacity = 0;
    while (fread(head, sizeof(uint64_t), 2, f) == 2)
    {
        if (s->count == capacity)
        {
            capacity = capacity ? 2 * capacity : 64;
            s->arrays = realloc(s->arrays, capacity * sizeof(BafArray));
        }
        BafArray *a = &s->arrays[s->count++];
        a->id = head[0];
        a->n = head[1];
        a->values = malloc((a->n ? a->n : 1) * sizeof(double));
        if (fread(a->values, sizeof(double), a->n, f) != a->n)
        {
            errno = EIO;
            set_error("%s ends inside an array: %s", filename);
            fclose(f);
            baf2sql_array_close_storage((uint64_t) (uintptr_t) s);
            return 0;
        }
    }
    fclose(f);
    return (uint64_t) (uintptr_t) s;
}

static BafArray *find_array(uint64_t handle, uint64_t id)
{
    BafStorage *s = (BafStorage *) (uintptr_t) handle;
    for (uint64_t i = 0; i < s->count; i++)
    {
        if (s->arrays[i].id == id)
            return &s->arrays[i];
    }
    char text[32];
    snprintf(text, sizeof(text), "%llu", (unsigned long long) id);
    errno = ENOENT;
    set_error("No array with id %s: %s", text);
    return NULL;
}

void baf2sql_array_get_num_elements(uint64_t handle, uint64_t id, uint64_t *num_elements)
{
    BafArray *a = find_array(handle, id);
    *num_elements = a ? a->n : 0;
}

/* Each read returns 1, or 0 with the last error set. */
int baf2sql_array_read_double(uint64_t handle, uint64_t id, double *buf)
{
    BafArray *a = find_array(handle, id);
    if (!a)
        return 0;
    memcpy(buf, a->values, a->n * sizeof(double));
    return 1;
}

int baf2sql_array_read_float(uint64_t handle, uint64_t id, float *buf)
{
    BafArray *a = find_array(handle, id);
    if (!a)
        return 0;
    for (uint64_t i = 0; i < a->n; i++)
        buf[i] = (float) a->values[i];
    return 1;
}

int baf2sql_array_read_uint32(uint64_t handle, uint64_t id, uint32_t *buf)
{
    BafArray *a = find_array(handle, id);
    if (!a)
        return 0;
    for (uint64_t i = 0; i < a->n; i++)
        buf[i] = (uint32_t) a->values[i];
    return 1;
}
