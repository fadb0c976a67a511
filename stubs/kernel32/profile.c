/* Stand-in for the ini-file functions of the Windows KERNEL32.DLL that 002 IniFile calls
 * (GetPrivateProfileString, WritePrivateProfileString, GetWindowsDirectory); mapped to this library
 * by the dllmap in Akte.ServerProcesses.Separate.Helper.dll.config. Sections and keys match without
 * regard to case; values are trimmed. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Is the line "[section]"? */
static int is_section(const char *line, const char *section)
{
    char buf[4096];
    strncpy(buf, line, sizeof buf - 1);
    buf[sizeof buf - 1] = 0;
    char *t = trim(buf);
    size_t n = strlen(t);
    if (n < 2 || t[0] != '[' || t[n - 1] != ']') return -1;
    t[n - 1] = 0;
    return section && strcasecmp(trim(t + 1), section) == 0;
}

/* Is the line "key=…"? Then *value points at the value. */
static int is_key(char *line, const char *key, char **value)
{
    char name[4096];
    char *eq = strchr(line, '=');
    if (!eq || !key || (size_t)(eq - line) >= sizeof name) return 0;
    memcpy(name, line, eq - line);
    name[eq - line] = 0;
    *value = eq + 1;
    return strcasecmp(trim(name), key) == 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    const char *result = def ? def : "";
    char line[4096], found[4096];
    FILE *f = file ? fopen(file, "r") : NULL;
    if (f)
    {
        int in_section = 0;
        while (fgets(line, sizeof line, f))
        {
            int s = is_section(line, section);
            char *value;
            if (s >= 0) in_section = s;
            else if (in_section && is_key(line, key, &value))
            {
                strncpy(found, trim(value), sizeof found - 1);
                found[sizeof found - 1] = 0;
                result = found;
                break;
            }
        }
        fclose(f);
    }
    if (size <= 0) return 0;
    strncpy(ret, result, size - 1);
    ret[size - 1] = 0;
    return (int)strlen(ret);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char line[4096];
    size_t cap = 1 << 16, len = 0;
    char *out = malloc(cap);
    int in_section = 0, written = 0, section_seen = 0;
    FILE *f = fopen(file, "r");
    out[0] = 0;
#define APPEND(s) do { size_t l = strlen(s); while (len + l + 1 > cap) out = realloc(out, cap *= 2); memcpy(out + len, s, l + 1); len += l; } while (0)
    while (f && fgets(line, sizeof line, f))
    {
        int s = is_section(line, section);
        char *old;
        if (s >= 0)
        {
            if (in_section && !written && value) { APPEND(key); APPEND("="); APPEND(value); APPEND("\n"); written = 1; }
            in_section = s;
            section_seen |= s;
        }
        else if (in_section && is_key(line, key, &old))
        {
            if (value && !written) { APPEND(key); APPEND("="); APPEND(value); APPEND("\n"); }
            written = 1;
            continue;
        }
        APPEND(line);
    }
    if (f) fclose(f);
    if (!written && value)
    {
        if (len > 0 && out[len - 1] != '\n') APPEND("\n");
        if (!section_seen) { APPEND("["); APPEND(section); APPEND("]\n"); }
        APPEND(key); APPEND("="); APPEND(value); APPEND("\n");
    }
    f = fopen(file, "w");
    if (!f) { free(out); return 0; }
    fputs(out, f);
    fclose(f);
    free(out);
    return 1;
}

int GetWindowsDirectory(char *buf, int size)
{
    const char *dir = getenv("WINDIR") ? getenv("WINDIR") : "/etc";
    if (size <= 0) return 0;
    strncpy(buf, dir, size - 1);
    buf[size - 1] = 0;
    return (int)strlen(buf);
}
