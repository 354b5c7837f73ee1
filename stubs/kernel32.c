/*
 * Stand-in for GetPrivateProfileString from the Windows kernel32.dll, which Mono lacks; the launcher
 * finds it when this file is built into a shared library and given in LD_PRELOAD.
 * It reads the profile (INI) file, finds [Section] and then Key= in it, names compared ignoring case,
 * and copies the value with its outer blanks removed, or the default where the file, section or key
 * is missing, into the buffer: at most size-1 characters and a closing NUL. Returns the count copied.
 * As in Windows, a file name that isn't a full path is looked for in the Windows folder; there is none
 * here, so such a file reads as missing.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static unsigned int copy(char *buffer, unsigned int size, const char *value)
{
    unsigned int count = strlen(value);
    if (size == 0) return 0;
    if (count > size - 1) count = size - 1;
    memcpy(buffer, value, count);
    buffer[count] = '\0';
    return count;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *buffer, unsigned int size, const char *file)
{
    char line[4096], *name, *end;
    int inSection = 0;
    unsigned int count;
    FILE *f = file[0] == '/' ? fopen(file, "r") : NULL;

    while (f != NULL && fgets(line, sizeof line, f) != NULL) {
        name = trim(line);
        if (*name == '[') {
            end = strchr(name, ']');
            if (end != NULL) *end = '\0';
            inSection = strcasecmp(trim(name + 1), section) == 0;
        } else if (inSection && (end = strchr(name, '=')) != NULL) {
            *end = '\0';
            if (strcasecmp(trim(name), key) == 0) {
                count = copy(buffer, size, trim(end + 1));
                fclose(f);
                return count;
            }
        }
    }
    if (f != NULL) fclose(f);
    return copy(buffer, size, def != NULL ? def : "");
}
