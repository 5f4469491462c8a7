/*
 * credentiale.c - a stand-in for Windows Credential Manager (CredRead, CredWrite,
 * CredDelete, CredFree from advapi32.dll), for tests and trial runs under Mono on Linux.
 * Each target's blob and user name are kept in one file of a folder:
 * $DALTELOR_CREDENTIALE if set, else $HOME/.local/share/BriveTro/credentiale.
 *
 * Build: gcc -shared -fPIC -o libadvapi32.so credentiale.c
 *
 * File name: hex of the target's UTF-16 code units (ASCII letters folded to upper case,
 * since Windows matches targets case-insensitively). File content, native byte order:
 * uint32 type, persist, target length, user length (in code units), blob size; then the
 * target, the user name (UTF-16, no NUL) and the blob.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;                     /* Mono's LPWStr is UTF-16 */

typedef struct {                              /* CREDENTIALW, as Mono marshals it */
    int32_t Flags, Type;
    wchar16 *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh; /* FILETIME */
    int32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    int32_t Persist, AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias, *UserName;
} CREDENTIALW;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* Creates the folder (and its parents) if missing; fills path with folder/hex(target). */
static int file_path(const wchar16 *target, char *path, size_t size)
{
    const char *env = getenv("DALTELOR_CREDENTIALE"), *home = getenv("HOME");
    size_t n = wlen(target), i, len;
    if (n == 0 || n > 60) { errno = EINVAL; return 0; }  /* 4 hex digits each, 255-byte names */
    if (env && *env) len = snprintf(path, size, "%s", env);
    else len = snprintf(path, size, "%s/.local/share/BriveTro/credentiale", home ? home : ".");
    if (len + 2 + 4 * n >= size) { errno = ENAMETOOLONG; return 0; }
    for (char *p = path + 1; ; p++)           /* mkdir -p */
        if (*p == '/' || *p == '\0') {
            char c = *p;
            *p = '\0';
            if (mkdir(path, 0700) != 0 && errno != EEXIST) return 0;
            *p = c;
            if (c == '\0') break;
        }
    path[len++] = '/';
    for (i = 0; i < n; i++) {
        wchar16 c = target[i];
        if (c >= 'a' && c <= 'z') c -= 'a' - 'A';
        len += sprintf(path + len, "%04x", c);
    }
    return 1;
}

static int write_all(FILE *f, const void *p, size_t n) { return n == 0 || fwrite(p, 1, n, f) == n; }

int CredWriteW(const CREDENTIALW *c, int flags)
{
    char path[4096], tmp[4200];
    (void)flags;
    if (!c || !c->TargetName || c->CredentialBlobSize < 0 || (c->CredentialBlobSize && !c->CredentialBlob)) {
        errno = EINVAL; return 0;
    }
    if (!file_path(c->TargetName, path, sizeof path)) return 0;
    uint32_t head[5] = { (uint32_t)c->Type, (uint32_t)c->Persist, (uint32_t)wlen(c->TargetName),
                         (uint32_t)wlen(c->UserName), (uint32_t)c->CredentialBlobSize };
    snprintf(tmp, sizeof tmp, "%s.%ld.tmp", path, (long)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    chmod(tmp, 0600);
    int ok = write_all(f, head, sizeof head) && write_all(f, c->TargetName, 2 * head[2])
          && write_all(f, c->UserName, 2 * head[3]) && write_all(f, c->CredentialBlob, head[4]);
    if (fclose(f) != 0) ok = 0;
    if (ok && rename(tmp, path) == 0) return 1;  /* replace in one step */
    unlink(tmp);
    return 0;
}

int CredReadW(const wchar16 *target, int type, int flags, CREDENTIALW **out)
{
    char path[4096];
    struct stat st;
    uint32_t head[5];
    (void)type; (void)flags;
    if (!out) { errno = EINVAL; return 0; }
    *out = NULL;
    if (!file_path(target, path, sizeof path)) return 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;                         /* errno is ENOENT for a missing target */
    if (fstat(fileno(f), &st) != 0 || fread(head, 1, sizeof head, f) != sizeof head
        || (uint64_t)st.st_size != sizeof head + 2 * ((uint64_t)head[2] + head[3]) + head[4]) {
        fclose(f); errno = EIO; return 0;
    }
    /* One block: the struct, then target and user name (each NUL-ended), then the blob. */
    size_t strings = 2 * ((size_t)head[2] + 1 + head[3] + 1);
    CREDENTIALW *c = calloc(1, sizeof *c + strings + head[4] + 1);
    if (!c) { fclose(f); errno = ENOMEM; return 0; }
    c->TargetName = (wchar16 *)(c + 1);
    c->UserName = c->TargetName + head[2] + 1;
    c->CredentialBlob = (uint8_t *)(c->UserName + head[3] + 1);
    if (fread(c->TargetName, 2, head[2], f) != head[2] || fread(c->UserName, 2, head[3], f) != head[3]
        || fread(c->CredentialBlob, 1, head[4], f) != head[4]) {
        fclose(f); free(c); errno = EIO; return 0;
    }
    fclose(f);
    if (head[3] == 0) c->UserName = NULL;
    if (head[4] == 0) c->CredentialBlob = NULL;
    c->Type = (int32_t)head[0];
    c->Persist = (int32_t)head[1];
    c->CredentialBlobSize = (int32_t)head[4];
    uint64_t ft = ((uint64_t)st.st_mtime + 11644473600ULL) * 10000000ULL; /* since 1601 */
    c->LastWrittenLow = (uint32_t)ft;
    c->LastWrittenHigh = (uint32_t)(ft >> 32);
    *out = c;
    return 1;
}

int CredDeleteW(const wchar16 *target, int type, int flags)
{
    char path[4096];
    (void)type; (void)flags;
    return file_path(target, path, sizeof path) && unlink(path) == 0;
}

void CredFree(void *buffer) { free(buffer); }

/* Same functions under the plain names, in case Mono looks those up first. */
int CredWrite(const CREDENTIALW *c, int flags) { return CredWriteW(c, flags); }
int CredRead(const wchar16 *t, int type, int flags, CREDENTIALW **out) { return CredReadW(t, type, flags, out); }
int CredDelete(const wchar16 *t, int type, int flags) { return CredDeleteW(t, type, flags); }
