/* Stand-in for kernel32's GetPrivateProfileString and WritePrivateProfileString, which Mono on
   Linux lacks: built by the project's build into libkernel32.so beside the launcher exe, where
   Mono looks first. Strings come as UTF-16, as CharSet.Unicode passes them; the ini file is
   plain text (ASCII or UTF-8). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar;

/* UTF-16 to a new UTF-8 string. */
static char *to_utf8(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* The whole file as a NUL-terminated string, or NULL when it can't be read. */
static char *read_file(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(size + 1);
    *length = fread(data, 1, size, f);
    data[*length] = 0;
    fclose(f);
    return data;
}

/* The text from start to end with the spaces and tabs around it left out. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && (**start == ' ' || **start == '\t')) (*start)++;
    while (*end > *start && ((*end)[-1] == ' ' || (*end)[-1] == '\t' || (*end)[-1] == '\r')) (*end)--;
}

static int same(const char *start, const char *end, const char *name)
{
    return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

/* Finds the key in its section. On return, *key_start..*key_end is the key's whole line (both
   NULL when it is missing), and *section_end is where a new key of that section goes (NULL when
   the section is missing). */
static void find(const char *data, const char *section, const char *key,
                 const char **key_start, const char **key_end, const char **section_end)
{
    int inside = 0;
    *key_start = *key_end = *section_end = NULL;
    for (const char *line = data; *line; )
    {
        const char *next = strchr(line, '\n');
        const char *stop = next ? next : line + strlen(line);
        const char *a = line, *b = stop;
        trim(&a, &b);
        if (a < b && *a == '[')
        {
            const char *close = memchr(a, ']', b - a);
            if (inside) return;
            const char *na = a + 1, *nb = close ? close : b;
            trim(&na, &nb);
            inside = same(na, nb, section);
            if (inside) *section_end = next ? next + 1 : stop;
        }
        else if (inside && a < b)
        {
            const char *eq = memchr(a, '=', b - a);
            *section_end = next ? next + 1 : stop;
            if (eq)
            {
                const char *ka = a, *kb = eq;
                trim(&ka, &kb);
                if (same(ka, kb, key))
                {
                    *key_start = line;
                    *key_end = stop;
                    return;
                }
            }
        }
        line = next ? next + 1 : stop;
    }
}

int GetPrivateProfileString(const wchar *section, const wchar *key, const wchar *def,
                            wchar *buffer, int size, const wchar *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *path = to_utf8(file);
    size_t length;
    char *data = read_file(path, &length);
    const char *ks = NULL, *ke, *se;
    if (data) find(data, s, k, &ks, &ke, &se);

    int count = 0;
    if (size <= 0) goto done;
    if (ks)
    {
        /* UTF-8 to UTF-16, at most size-1 units. */
        const char *a = (const char *)memchr(ks, '=', ke - ks) + 1, *b = ke;
        trim(&a, &b);
        while (a < b && count < size - 1)
        {
            uint32_t c = (unsigned char)*a++;
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            if (more) c &= 0x3F >> more;
            while (more-- > 0 && a < b) c = c << 6 | (*a++ & 0x3F);
            if (c >= 0x10000)
            {
                if (count + 2 > size - 1) break;
                c -= 0x10000;
                buffer[count++] = 0xD800 | c >> 10;
                c = 0xDC00 | (c & 0x3FF);
            }
            buffer[count++] = c;
        }
    }
    else if (def)
    {
        while (def[count] && count < size - 1)
        {
            buffer[count] = def[count];
            count++;
        }
    }
    buffer[count] = 0;
done:
    free(s); free(k); free(path); free(data);
    return count;
}

int WritePrivateProfileString(const wchar *section, const wchar *key, const wchar *value, const wchar *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value), *path = to_utf8(file);
    size_t length = 0;
    char *data = read_file(path, &length);
    if (!data) data = calloc(1, 1);
    const char *ks, *ke, *se;
    find(data, s, k, &ks, &ke, &se);

    FILE *f = fopen(path, "wb");
    int ok = f != NULL;
    if (ok)
    {
        if (ks)
        {
            /* The key's line is replaced; a '\r' before its '\n' stays. */
            int cr = ke > ks && ke[-1] == '\r';
            fwrite(data, 1, ks - data, f);
            fprintf(f, "%s=%s%s", k, v, cr ? "\r" : "");
            fputs(ke, f);
        }
        else if (se)
        {
            fwrite(data, 1, se - data, f);
            fprintf(f, "%s%s=%s\n", se > data && se[-1] != '\n' ? "\n" : "", k, v);
            fputs(se, f);
        }
        else
        {
            fputs(data, f);
            fprintf(f, "%s[%s]\n%s=%s\n", length > 0 && data[length - 1] != '\n' ? "\n" : "", s, k, v);
        }
        ok = fclose(f) == 0;
    }
    free(s); free(k); free(v); free(path); free(data);
    return ok;
}
