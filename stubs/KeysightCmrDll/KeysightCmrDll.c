/* Stand-in for the Windows DLL KeysightCmrDll.dll, whose SetComputerNameExHelper sets the machine's
 * computer name. It never changes this machine's host name: a valid host name (1 to 63 letters,
 * digits or hyphens) is written, UTF-8 with a newline, to the file that the environment variable
 * COMPUTERNAME_FILE names. The name comes as UTF-16, as the C# char* passes it. Returns 1 when
 * the name is written, 0 when it is no valid host name or can't be written. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int SetComputerNameExHelper(const uint16_t *name)
{
    const char *path = getenv("COMPUTERNAME_FILE");
    char text[65];
    size_t length;
    FILE *file;
    int written;

    for (length = 0; name[length] != 0; length++) {
        uint16_t c = name[length];
        if (length == 63 || !((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-'))
            return 0;
        text[length] = (char)c;
    }
    text[length] = '\n';
    if (length == 0 || path == NULL || (file = fopen(path, "w")) == NULL)
        return 0;
    written = fwrite(text, 1, length + 1, file) == length + 1;
    return fclose(file) == 0 && written;
}
