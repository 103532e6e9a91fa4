/* Stand-in for the three INI calls of Windows' kernel32 that CommonFunctions uses, built as
   libkernel32.so so that .NET finds it on Linux. They work on real files as Windows documents
   them, for what the callers use: names, values and paths come as UTF-16 (the section names call
   takes an 8-bit path and fills a byte buffer), and the file is kept in UTF-8. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE 4096

/* Converts a UTF-16 string into out, which holds LINE bytes. */
static char *utf8(const uint16_t *s, char *out)
{
    char *o = out;
    for (; *s && o < out + LINE - 4; s++)
    {
        if (*s < 0x80)
        {
            *o++ = (char)*s;
        }
        else if (*s < 0x800)
        {
            *o++ = (char)(0xC0 | *s >> 6);
            *o++ = (char)(0x80 | (*s & 0x3F));
        }
        else
        {
            *o++ = (char)(0xE0 | *s >> 12);
            *o++ = (char)(0x80 | (*s >> 6 & 0x3F));
            *o++ = (char)(0x80 | (*s & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Converts a UTF-8 string into out, at most size-1 characters and a terminator, and returns the
   count. */
static int utf16(const char *s, uint16_t *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < size - 1)
    {
        if (*p < 0x80)
        {
            out[n++] = *p++;
        }
        else if (*p < 0xE0)
        {
            out[n++] = (uint16_t)((p[0] & 0x1F) << 6 | (p[1] & 0x3F));
            p += 2;
        }
        else
        {
            out[n++] = (uint16_t)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F));
            p += 3;
        }
    }
    if (size > 0)
    {
        out[n] = 0;
    }
    return n;
}

/* The whole file, or NULL when it can't be read. */
static char *load(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, f)] = 0;
    fclose(f);
    return text;
}

static char *next_line(char *line)
{
    char *end = strchr(line, '\n');
    return end ? end + 1 : line + strlen(line);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = 0;
    }
    return s;
}

/* Returns '[' for a section line, with its name in name, '=' for a key line, with the key in name
   and its value in value, or 0 for any other line. */
static int parse(const char *line, char *name, char *value)
{
    char text[LINE], *mark;
    size_t n = strcspn(line, "\n");
    if (n >= LINE)
    {
        n = LINE - 1;
    }
    memcpy(text, line, n);
    text[n] = 0;
    char *s = trim(text);
    if (*s == '[' && (mark = strchr(s, ']')))
    {
        *mark = 0;
        strcpy(name, trim(s + 1));
        return '[';
    }
    if ((mark = strchr(s, '=')))
    {
        *mark = 0;
        strcpy(name, trim(s));
        strcpy(value, trim(mark + 1));
        return '=';
    }
    return 0;
}

int GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *fallback,
                            uint16_t *result, int size, const uint16_t *file)
{
    char path[LINE], want_section[LINE], want_key[LINE], name[LINE], value[LINE];
    char *text = load(utf8(file, path));
    int in_section = 0;
    utf8(section, want_section);
    utf8(key, want_key);
    for (char *line = text; line && *line; line = next_line(line))
    {
        int kind = parse(line, name, value);
        if (kind == '[')
        {
            in_section = !strcasecmp(name, want_section);
        }
        else if (kind == '=' && in_section && !strcasecmp(name, want_key))
        {
            free(text);
            return utf16(value, result, size);
        }
    }
    free(text);
    return utf16(utf8(fallback, value), result, size);
}

int WritePrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *value,
                              const uint16_t *file)
{
    char path[LINE], want_section[LINE], want_key[LINE], name[LINE], old[LINE], entry[2 * LINE + 2];
    char *text = load(utf8(file, path));
    utf8(section, want_section);
    utf8(key, want_key);
    snprintf(entry, sizeof entry, "%s=%s\n", want_key, utf8(value, old));
    FILE *out = fopen(path, "wb");
    if (!out)
    {
        free(text);
        return 0;
    }
    int in_section = 0, done = 0;
    for (char *line = text; line && *line;)
    {
        char *next = next_line(line);
        int kind = parse(line, name, old);
        if (kind == '[' && in_section && !done)
        {
            fputs(entry, out);
            done = 1;
        }
        if (kind == '[')
        {
            in_section = !strcasecmp(name, want_section);
        }
        if (kind == '=' && in_section && !done && !strcasecmp(name, want_key))
        {
            fputs(entry, out);
            done = 1;
        }
        else
        {
            fwrite(line, 1, next - line, out);
        }
        line = next;
    }
    if (!done)
    {
        if (text && *text && text[strlen(text) - 1] != '\n')
        {
            fputc('\n', out);
        }
        if (!in_section)
        {
            fprintf(out, "[%s]\n", want_section);
        }
        fputs(entry, out);
    }
    free(text);
    return fclose(out) == 0;
}

int GetPrivateProfileSectionNames(char *result, int size, const char *file)
{
    char name[LINE], value[LINE];
    char *text = load(file);
    char *names = calloc(1, text ? strlen(text) + 2 : 2);
    int n = 0;
    for (char *line = text; line && *line; line = next_line(line))
    {
        if (parse(line, name, value) == '[')
        {
            strcpy(names + n, name);
            n += strlen(name) + 1;
        }
    }
    if (n + 2 > size)
    {
        n = size - 2;
        names[n] = names[n + 1] = 0;
    }
    memcpy(result, names, n + 2);
    free(text);
    free(names);
    return n;
}
