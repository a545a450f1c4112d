/* Stands in for the one Windows function that BrareDex imports from kernel32: GetPrivateProfileSection,
   which copies the lines of one section of an ini file into a buffer, each ended by '\0'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

int GetPrivateProfileSection(const char *section, char *buffer, int size, const char *file) {
    FILE *ini = fopen(file, "r");
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    int copied = 0, inSection = 0;
    if (!ini)
        return 0;
    while ((length = getline(&line, &capacity, ini)) != -1) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
            line[--length] = '\0';
        if (line[0] == '[') {
            if (inSection)
                break;
            /* Section names match without regard to case, as on Windows. */
            char *end = strchr(line, ']');
            inSection = end && (size_t)(end - line - 1) == strlen(section) && strncasecmp(line + 1, section, end - line - 1) == 0;
            continue;
        }
        if (!inSection || length == 0)
            continue;
        /* The list ends with one more '\0'; what doesn't fit is cut off, and size - 2 tells the caller so. */
        if (copied + length + 2 > size) {
            memset(buffer + copied, 0, size - copied);
            copied = size - 2;
            break;
        }
        memcpy(buffer + copied, line, length + 1);
        copied += length + 1;
    }
    buffer[copied] = '\0';
    free(line);
    fclose(ini);
    return copied;
}
