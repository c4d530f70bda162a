/* Stand-in for the Windows Credential Manager (advapi32.dll: CredWrite, CredRead, CredDelete, CredFree)
 * and drive mapping (mpr.dll: WNetAddConnection2, WNetGetConnection, WNetCancelConnection2), as far as
 * NasCredentialService and NasLinkService call them. Mono reaches it through the dllmap in the Mono config
 * that stubs/install.sh writes (MONO_CONFIG). Saved logins and drive mappings are lines in <state>/credentials.tsv
 * and <state>/mappings.tsv, where <state> is $APPUPDATER_STANDINS/state, else ../state beside this library.
 * Build: gcc -shared -fPIC -o libwinapi-standin.so winapi.c -ldl (stubs/install.sh does it). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar;

/* The Windows CREDENTIALW layout, field for field (NasCredentialService.Credential). */
typedef struct {
    uint32_t Flags, Type;
    wchar *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    wchar *TargetAlias, *UserName;
} CREDENTIALW;

/* The Windows NETRESOURCEW layout (NasLinkService.NetResource). */
typedef struct {
    uint32_t Scope, Type, DisplayType, Usage;
    wchar *LocalName, *RemoteName, *Comment, *Provider;
} NETRESOURCEW;

enum { ERROR_MORE_DATA = 234, ERROR_NOT_FOUND = 1168, ERROR_ALREADY_ASSIGNED = 85,
       ERROR_LOGON_FAILURE = 1326, ERROR_NOT_CONNECTED = 2250 };

/* UTF-16 to UTF-8 (a NULL stays NULL); the caller frees. */
static char *to_utf8(const wchar *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

/* UTF-8 into a UTF-16 buffer of cap units (terminator included); returns the units needed. */
static size_t to_utf16(const char *s, wchar *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 1023); }
            n += 2;
        } else { if (n + 1 < cap) out[n] = c; n++; }
    }
    if (n < cap) out[n] = 0;
    return n + 1;
}

static void state_path(const char *name, char *out, size_t cap)
{
    const char *root = getenv("APPUPDATER_STANDINS");
    if (root && *root) { snprintf(out, cap, "%s/state/%s", root, name); return; }
    Dl_info info;
    char lib[4096] = ".";
    if (dladdr((void *)state_path, &info) && info.dli_fname) snprintf(lib, sizeof lib, "%s", info.dli_fname);
    snprintf(out, cap, "%s/../state/%s", dirname(lib), name);
}

/* A state file is tab-separated lines; rows[i][0] is the key matched case-insensitively, as Windows does. */
#define MAXROWS 256
typedef struct { int n; char *cols[MAXROWS][6]; } Table;

static void load(const char *name, Table *t)
{
    char path[4096], line[8192];
    state_path(name, path, sizeof path);
    t->n = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    while (t->n < MAXROWS && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *rest = line;
        for (int c = 0; c < 6; c++) t->cols[t->n][c] = strdup(strsep(&rest, "\t") ?: "");
        t->n++;
    }
    fclose(f);
}

static void save(const char *name, Table *t)
{
    char path[4096];
    state_path(name, path, sizeof path);
    FILE *f = fopen(path, "w");
    for (int r = 0; f && r < t->n; r++)
        if (t->cols[r][0]) fprintf(f, "%s\t%s\t%s\t%s\t%s\t%s\n", t->cols[r][0], t->cols[r][1],
                                   t->cols[r][2], t->cols[r][3], t->cols[r][4], t->cols[r][5]);
    if (f) fclose(f);
}

static int find(Table *t, int col, const char *key, const char *key2)
{
    for (int r = 0; r < t->n; r++)
        if (t->cols[r][0] && !strcasecmp(t->cols[r][col], key) && (!key2 || !strcmp(t->cols[r][1], key2))) return r;
    return -1;
}

/* --- advapi32: credentials.tsv holds target, type, persist, user, password (hex of the blob) --- */

int CredWrite(CREDENTIALW *cred, uint32_t flags)
{
    Table t; load("credentials.tsv", &t);
    char *target = to_utf8(cred->TargetName), type[16], persist[16];
    snprintf(type, sizeof type, "%u", cred->Type);
    snprintf(persist, sizeof persist, "%u", cred->Persist);
    int r = find(&t, 0, target, type);
    if (r < 0) r = t.n++;
    char *hex = malloc(cred->CredentialBlobSize * 2 + 1);
    for (uint32_t i = 0; i < cred->CredentialBlobSize; i++) sprintf(hex + 2 * i, "%02x", cred->CredentialBlob[i]);
    hex[cred->CredentialBlobSize * 2] = 0;
    char *user = to_utf8(cred->UserName);
    t.cols[r][0] = target; t.cols[r][1] = strdup(type); t.cols[r][2] = strdup(persist);
    t.cols[r][3] = user ? user : strdup(""); t.cols[r][4] = hex; t.cols[r][5] = strdup("");
    save("credentials.tsv", &t);
    return 1;
}

int CredRead(const wchar *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    Table t; load("credentials.tsv", &t);
    char *name = to_utf8(target), ty[16];
    snprintf(ty, sizeof ty, "%u", type);
    int r = find(&t, 0, name, ty);
    free(name);
    if (r < 0) { errno = ERROR_NOT_FOUND; return 0; }
    /* One block holds the structure, the blob and both strings, so CredFree is a single free. As on
     * Windows, the secret of a domain password (type 2) is for the logon only: no blob comes back. */
    size_t blob = type == 2 ? 0 : strlen(t.cols[r][4]) / 2, tl = to_utf16(t.cols[r][0], NULL, 0), ul = to_utf16(t.cols[r][3], NULL, 0);
    CREDENTIALW *c = calloc(1, sizeof *c + blob + 2 + (tl + ul) * sizeof(wchar));
    c->Type = type;
    c->Persist = atoi(t.cols[r][2]);
    c->CredentialBlobSize = blob;
    c->CredentialBlob = (uint8_t *)(c + 1);
    for (size_t i = 0; i < blob; i++) sscanf(t.cols[r][4] + 2 * i, "%2hhx", &c->CredentialBlob[i]);
    c->TargetName = (wchar *)(c->CredentialBlob + blob + 2 - (blob & 1));
    to_utf16(t.cols[r][0], c->TargetName, tl);
    c->UserName = c->TargetName + tl;
    to_utf16(t.cols[r][3], c->UserName, ul);
    *out = c;
    return 1;
}

int CredDelete(const wchar *target, uint32_t type, uint32_t flags)
{
    Table t; load("credentials.tsv", &t);
    char *name = to_utf8(target), ty[16];
    snprintf(ty, sizeof ty, "%u", type);
    int r = find(&t, 0, name, ty);
    free(name);
    if (r < 0) { errno = ERROR_NOT_FOUND; return 0; }
    t.cols[r][0] = NULL;
    save("credentials.tsv", &t);
    return 1;
}

void CredFree(void *buffer) { free(buffer); }

/* --- mpr: mappings.tsv holds local name, remote name, user; a null login uses the host's saved one --- */

int WNetAddConnection2(NETRESOURCEW *res, const wchar *password, const wchar *username, uint32_t flags)
{
    char *local = to_utf8(res->LocalName), *remote = to_utf8(res->RemoteName), *user = to_utf8(username);
    Table m; load("mappings.tsv", &m);
    if (local && *local && find(&m, 0, local, NULL) >= 0) return ERROR_ALREADY_ASSIGNED;
    if (!user) {
        /* Windows falls back to the login saved for the host: \\host\share -> host. */
        char host[1024] = "";
        sscanf(remote ? remote : "", "\\\\%1023[^\\]", host);
        Table c; load("credentials.tsv", &c);
        int r = find(&c, 0, host, "2");
        if (r < 0) return ERROR_LOGON_FAILURE;
        user = c.cols[r][3];
    }
    int r = m.n++;
    m.cols[r][0] = local ? local : strdup(""); m.cols[r][1] = remote; m.cols[r][2] = user;
    m.cols[r][3] = strdup(flags & 1 ? "persistent" : ""); m.cols[r][4] = strdup(""); m.cols[r][5] = strdup("");
    save("mappings.tsv", &m);
    return 0;
}

int WNetGetConnection(const wchar *local, wchar *remote, int *length)
{
    char *name = to_utf8(local);
    Table m; load("mappings.tsv", &m);
    int r = find(&m, 0, name, NULL);
    free(name);
    if (r < 0) return ERROR_NOT_CONNECTED;
    size_t need = to_utf16(m.cols[r][1], remote, *length);
    if (need > (size_t)*length) { *length = need; return ERROR_MORE_DATA; }
    return 0;
}

/* name is a drive ("N:") or a remote name; every mapping it names goes. */
int WNetCancelConnection2(const wchar *name, uint32_t flags, int force)
{
    char *n = to_utf8(name);
    Table m; load("mappings.tsv", &m);
    int gone = 0;
    for (int r = 0; r < m.n; r++)
        if (!strcasecmp(m.cols[r][0], n) || !strcasecmp(m.cols[r][1], n)) { m.cols[r][0] = NULL; gone++; }
    free(n);
    if (!gone) return ERROR_NOT_CONNECTED;
    save("mappings.tsv", &m);
    return 0;
}
