/* A stand-in for the few kernel32.dll functions that SetupIni calls, for machines without
   Windows: ini profile strings and structs, and reading a PE file's resources. Strings arrive as
   UTF-16; files and paths are UTF-8. Failures set errno, which .NET reads as the last error. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t u16;

/* The UTF-8 copy of a UTF-16 string, or NULL for NULL. */
static char *u8(const u16 *s)
{
    if (!s) return NULL;
    size_t n = 0, m;
    while (s[n]) n++;
    n *= 2, m = 2 * n;
    char *r = calloc(m + 1, 1), *in = (char *)s, *o = r;
    iconv_t c = iconv_open("UTF-8", "UTF-16LE");
    iconv(c, &in, &n, &o, &m);
    iconv_close(c);
    return r;
}

/* The whole file, or NULL with errno set when it can't be read. */
static char *slurp(const char *path, size_t *n)
{
    FILE *f = fopen(path, "rb");
    char *t = NULL;
    *n = 0;
    if (f && !fseek(f, 0, SEEK_END) && (long)(*n = ftell(f)) >= 0 && (t = malloc(*n + 1)))
        rewind(f), *n = fread(t, 1, *n, f);
    if (f) fclose(f);
    return t;
}

static void trim(const char *t, size_t *s, size_t *e)
{
    while (*s < *e && strchr(" \t\r\n", t[*s])) ++*s;
    while (*e > *s && strchr(" \t\r\n", t[*e - 1])) --*e;
}

static int same(const char *t, size_t s, size_t e, const char *name)
{
    trim(t, &s, &e);
    return e - s == strlen(name) && !strncasecmp(t + s, name, e - s);
}

/* Finds key in section, names matched without regard to case: 1 with [*a, *b) its line and
   [*vs, *ve) its trimmed value; else 0 with *a = *b after the section's last line, or -1 with
   *a = *b at the end when the section is missing. */
static int find(const char *t, size_t n, const char *sec, const char *key, size_t *a, size_t *b,
                size_t *vs, size_t *ve)
{
    int in = 0, seen = 0;
    *a = *b = n;
    for (size_t p = 0, e; p < n; p = e)
    {
        for (e = p; e < n && t[e] != '\n'; e++);
        e += e < n;
        size_t s = p, f = e;
        trim(t, &s, &f);
        const char *c = memchr(t + s, ']', f - s), *q = memchr(t + s, '=', f - s);
        if (s < f && t[s] == '[')
        {
            if ((in = c && same(t, s + 1, c - t, sec))) seen = 1, *a = *b = e;
        }
        else if (in && s < f)
        {
            *a = *b = e;
            if (q && same(t, s, q - t, key))
            {
                *a = p, *vs = q - t + 1, *ve = f;
                trim(t, vs, ve);
                return 1;
            }
        }
    }
    return seen - 1;
}

/* The key's trimmed value, or NULL when the file or the key is missing. */
static char *get(const u16 *section, const u16 *key, const u16 *path)
{
    char *s = u8(section), *k = u8(key), *p = u8(path), *v = NULL, *t;
    size_t n, a, b, vs, ve;
    if ((t = slurp(p, &n)) && find(t, n, s, k, &a, &b, &vs, &ve) > 0) v = strndup(t + vs, ve - vs);
    free(s), free(k), free(p), free(t);
    return v;
}

/* Writes key=value into its place, leaving every other line as it was. */
static int put(const u16 *section, const u16 *key, const char *value, const u16 *path)
{
    char *s = u8(section), *k = u8(key), *p = u8(path), *t = NULL;
    size_t n = 0, a = 0, b = 0, vs, ve;
    int r = (t = slurp(p, &n)) ? find(t, n, s, k, &a, &b, &vs, &ve) : -1;
    FILE *f = fopen(p, "wb");
    if (f)
    {
        fwrite(t, 1, a, f);
        if (a && t[a - 1] != '\n') fputs("\r\n", f);
        if (r < 0) fprintf(f, "[%s]\r\n", s);
        fprintf(f, "%s=%s\r\n", k, value);
        fwrite(t + b, 1, n - b, f);
    }
    r = f && !fclose(f);
    free(s), free(k), free(p), free(t);
    return r;
}

unsigned GetPrivateProfileString(const u16 *section, const u16 *key, const u16 *fallback, u16 *buffer,
                                 unsigned size, const u16 *path)
{
    if (!size) return 0;
    char *v = get(section, key, path), *in;
    if (!v) v = u8(fallback);
    size_t n = v ? strlen(v) : 0, m = (size - 1) * 2;
    char *o = (char *)buffer;
    iconv_t c = iconv_open("UTF-16LE", "UTF-8");
    if ((in = v)) iconv(c, &in, &n, &o, &m);
    iconv_close(c);
    unsigned count = (o - (char *)buffer) / 2;
    buffer[count] = 0;
    free(v);
    return count;
}

int WritePrivateProfileString(const u16 *section, const u16 *key, const u16 *value, const u16 *path)
{
    char *v = u8(value);
    int r = put(section, key, v, path);
    free(v);
    return r;
}

/* Structs are stored as their bytes in hex, then one checksum byte: their sum modulo 256. */
int GetPrivateProfileStruct(const u16 *section, const u16 *key, unsigned char *bytes, unsigned size,
                            const u16 *path)
{
    char *v = get(section, key, path);
    unsigned sum = 0, x = 0;
    int ok = v && strlen(v) == 2 * size + 2;
    for (unsigned i = 0; ok && i <= size; i++)
    {
        ok = sscanf(v + 2 * i, "%2x", &x) == 1;
        if (i < size) bytes[i] = x, sum += x;
    }
    ok = ok && x == sum % 256;
    if (!ok) errno = EINVAL;
    free(v);
    return ok;
}

int WritePrivateProfileStruct(const u16 *section, const u16 *key, const unsigned char *bytes,
                              unsigned size, const u16 *path)
{
    char *v = malloc(2 * size + 3);
    unsigned sum = 0;
    for (unsigned i = 0; i < size; i++) sprintf(v + 2 * i, "%02X", bytes[i]), sum += bytes[i];
    sprintf(v + 2 * size, "%02X", sum % 256);
    int r = put(section, key, v, path);
    free(v);
    return r;
}

/* A module is the file's bytes; resource handles point into them. */
typedef struct { size_t n; unsigned char *t; } module;

/* The little-endian number of w bytes at o, or 0 past the end. */
static unsigned rd(module *m, size_t o, int w)
{
    unsigned v = 0;
    if (o + w <= m->n) while (w--) v = v << 8 | m->t[o + w];
    return v;
}

/* The file offset of a relative virtual address, through the section table; 0 if none holds it. */
static size_t offset(module *m, unsigned rva)
{
    size_t pe = rd(m, 60, 4), s = pe + 24 + rd(m, pe + 20, 2);
    for (unsigned i = rd(m, pe + 6, 2); i--; s += 40)
        if (rva - rd(m, s + 12, 4) < rd(m, s + 16, 4)) return rd(m, s + 20, 4) + rva - rd(m, s + 12, 4);
    return 0;
}

int FreeLibrary(module *m)
{
    if (m) free(m->t);
    free(m);
    return 1;
}

module *LoadLibraryEx(const u16 *path, void *file, unsigned flags)
{
    char *p = u8(path);
    module *m = calloc(1, sizeof *m);
    m->t = (unsigned char *)slurp(p, &m->n);
    free(p);
    if (m->t && rd(m, 0, 2) == 0x5a4d && rd(m, rd(m, 60, 4), 4) == 0x4550) return m; /* MZ, PE */
    if (m->t) errno = ENOEXEC;
    FreeLibrary(m);
    return NULL;
}

/* The entry for id in the resource directory at d, or its first entry for id -1. */
static unsigned entry(module *m, size_t d, intptr_t id)
{
    unsigned count = rd(m, d + 12, 2) + rd(m, d + 14, 2);
    for (size_t e = d + 16; count--; e += 8)
        if (id < 0 || rd(m, e, 4) == id) return rd(m, e + 4, 4);
    return 0;
}

/* Walks type, name and the first language to the resource's data entry. */
unsigned char *FindResource(module *m, intptr_t name, intptr_t type)
{
    size_t pe = rd(m, 60, 4), optional = pe + 24;
    size_t root = offset(m, rd(m, optional + (rd(m, optional, 2) == 0x20b ? 112 : 96) + 16, 4));
    unsigned e = 1u << 31;
    intptr_t path[] = { type, name, -1 };
    for (int i = 0; i < 3; i++) e = e >> 31 ? entry(m, root + (e & ~(1u << 31)), path[i]) : 0;
    return root && e && root + e + 16 <= m->n ? m->t + root + e : NULL;
}

/* The resource's size, or 0 when its bytes lie outside the file. */
unsigned SizeofResource(module *m, unsigned char *r)
{
    size_t at = offset(m, rd(m, r - m->t, 4)), size = rd(m, r - m->t + 4, 4);
    return at && at + size <= m->n ? size : 0;
}

unsigned char *LoadResource(module *m, unsigned char *r) { return m->t + offset(m, rd(m, r - m->t, 4)); }

unsigned char *LockResource(unsigned char *data) { return data; }
