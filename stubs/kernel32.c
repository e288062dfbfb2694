/*
 * Stand-in for the profile functions of Windows' kernel32 that the program calls through
 * IniFile (WritePrivateProfileString, GetPrivateProfileString, GetPrivateProfileSection). Mono resolves
 * [DllImport("kernel32")] to libkernel32.so in the exe's folder, where the build puts this.
 * It reads and writes the plain INI file: "[section]" lines, then "key=value" lines; section and
 * key names match without regard to case, and white space around names and values is dropped.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096

typedef struct {
    char *line[MAX_LINES];
    int count;
} ini_t;

static void load(const char *path, ini_t *ini)
{
    char buf[4096];
    FILE *f = fopen(path, "r");
    ini->count = 0;
    if (!f)
        return;
    while (ini->count < MAX_LINES && fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini->line[ini->count++] = strdup(buf);
    }
    fclose(f);
}

static int save(const char *path, ini_t *ini)
{
    FILE *f = fopen(path, "w");
    int i;
    if (!f)
        return 0;
    for (i = 0; i < ini->count; i++)
        fprintf(f, "%s\r\n", ini->line[i]);
    return fclose(f) == 0;
}

static void release(ini_t *ini)
{
    int i;
    for (i = 0; i < ini->count; i++)
        free(ini->line[i]);
}

static void remove_line(ini_t *ini, int at)
{
    free(ini->line[at]);
    memmove(&ini->line[at], &ini->line[at + 1], (ini->count - at - 1) * sizeof(char *));
    ini->count--;
}

static void insert_line(ini_t *ini, int at, char *text)
{
    if (ini->count >= MAX_LINES)
        return;
    memmove(&ini->line[at + 1], &ini->line[at], (ini->count - at) * sizeof(char *));
    ini->line[at] = text;
    ini->count++;
}

/* Compares the n characters at s, white space around them dropped, with name. */
static int same_name(const char *s, size_t n, const char *name)
{
    while (n > 0 && isspace((unsigned char)*s)) {
        s++;
        n--;
    }
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        n--;
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

/* Whether line is a section header; with a name, whether it is that section's. */
static int is_section(const char *line, const char *name)
{
    const char *end;
    while (isspace((unsigned char)*line))
        line++;
    if (*line != '[' || !(end = strchr(line, ']')))
        return 0;
    return !name || same_name(line + 1, end - line - 1, name);
}

/* The value of line when it holds key, else NULL. */
static const char *value_of(const char *line, const char *key)
{
    const char *equals = strchr(line, '=');
    if (!equals || !same_name(line, equals - line, key))
        return NULL;
    equals++;
    while (isspace((unsigned char)*equals))
        equals++;
    return equals;
}

static int find_section(ini_t *ini, const char *section)
{
    int i;
    for (i = 0; i < ini->count; i++)
        if (is_section(ini->line[i], section))
            return i;
    return -1;
}

static int section_end(ini_t *ini, int header)
{
    int i;
    for (i = header + 1; i < ini->count; i++)
        if (is_section(ini->line[i], NULL))
            return i;
    return ini->count;
}

static char *key_line(const char *key, const char *value)
{
    char *text = malloc(strlen(key) + strlen(value) + 2);
    sprintf(text, "%s=%s", key, value);
    return text;
}

/* A NULL value removes the key, a NULL key the whole section. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    ini_t ini;
    int header, end, i, ok;
    char *text;
    if (!section || !path)
        return 0;
    load(path, &ini);
    header = find_section(&ini, section);
    if (header < 0 && key && value) {
        text = malloc(strlen(section) + 3);
        sprintf(text, "[%s]", section);
        insert_line(&ini, ini.count, text);
        header = ini.count - 1;
    }
    if (header >= 0) {
        end = section_end(&ini, header);
        if (!key) {
            while (end-- > header)
                remove_line(&ini, header);
        } else {
            for (i = header + 1; i < end && !value_of(ini.line[i], key); i++)
                ;
            if (i < end && !value) {
                remove_line(&ini, i);
            } else if (i < end) {
                free(ini.line[i]);
                ini.line[i] = key_line(key, value);
            } else if (value) {
                while (end > header + 1 && ini.line[end - 1][0] == 0)
                    end--;
                insert_line(&ini, end, key_line(key, value));
            }
        }
    }
    ok = save(path, &ini);
    release(&ini);
    return ok;
}

/* Copies the value, or def when there is none, cut to size - 1 characters; returns its length. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    ini_t ini;
    int header, end, i;
    size_t n;
    const char *value = NULL;
    if (size <= 0)
        return 0;
    load(path, &ini);
    header = section && key ? find_section(&ini, section) : -1;
    if (header >= 0) {
        end = section_end(&ini, header);
        for (i = header + 1; i < end && !value; i++)
            value = value_of(ini.line[i], key);
    }
    if (!value)
        value = def ? def : "";
    n = strlen(value);
    while (n > 0 && isspace((unsigned char)value[n - 1]))
        n--;
    if (n > (size_t)size - 1)
        n = size - 1;
    memcpy(buf, value, n);
    buf[n] = 0;
    release(&ini);
    return (int)n;
}

/* Copies the section's key=value lines, each ending in a NUL, and one more NUL after the last;
 * returns the count without that last NUL. Lines that do not fit are left out. */
int GetPrivateProfileSection(const char *section, char *buf, int size, const char *path)
{
    ini_t ini;
    int header, end, i, n = 0;
    int len;
    if (size < 2)
        return 0;
    load(path, &ini);
    header = section ? find_section(&ini, section) : -1;
    end = header >= 0 ? section_end(&ini, header) : -1;
    for (i = header + 1; i < end; i++) {
        len = (int)strlen(ini.line[i]);
        if (strchr(ini.line[i], '=') && n + len + 2 <= size) {
            memcpy(buf + n, ini.line[i], len + 1);
            n += len + 1;
        }
    }
    buf[n] = 0;
    release(&ini);
    return n;
}
