/* Stand-in for the Windows Credential Manager: advapi32's CredReadW and CredFree, for Mono on Linux.
 * A generic credential is the file named as its target in the folder $CREDENTIAL_STORE: its first
 * line is the user name, the rest the secret. Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168

typedef uint16_t WCHAR;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    WCHAR *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

static void widen(WCHAR *to, const char *from, size_t length)
{
    for (size_t i = 0; i < length; i++)
        to[i] = (unsigned char)from[i];
    to[length] = 0;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    const char *store = getenv("CREDENTIAL_STORE");
    char path[4096], text[4096];
    size_t used = snprintf(path, sizeof path, "%s/", store ? store : ".");
    for (const WCHAR *c = target; *c && used < sizeof path - 1; c++)
        path[used++] = (char)*c;
    path[used] = 0;

    FILE *file = fopen(path, "rb");
    if (!file) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    size_t length = fread(text, 1, sizeof text, file);
    fclose(file);
    char *newline = memchr(text, '\n', length);
    size_t user = newline ? (size_t)(newline - text) : length;
    size_t secret = newline ? length - user - 1 : 0;
    while (secret && (text[user + secret] == '\n' || text[user + secret] == '\r'))
        secret--;

    CREDENTIALW *result = calloc(1, sizeof *result + (user + secret + 2) * sizeof(WCHAR));
    result->Type = type;
    result->UserName = (WCHAR *)(result + 1);
    widen(result->UserName, text, user);
    result->CredentialBlob = result->UserName + user + 1;
    widen(result->CredentialBlob, text + user + 1, secret);
    result->CredentialBlobSize = secret * sizeof(WCHAR);
    *credential = result;
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
