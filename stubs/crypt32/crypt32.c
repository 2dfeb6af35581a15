/*
 * Stand-in for Windows' crypt32.dll, for running TslTool under Mono on Linux.
 * Built as libcrypt32.so, which Mono loads for DllImport("crypt32.dll").
 * It has only the functions that NativeCryptography declares, with the
 * structures laid out as on 64-bit Windows, and parses with OpenSSL's libcrypto.
 *
 * What it cannot do:
 * - Mono's X509Store has no native store (StoreHandle is IntPtr.Zero), so there
 *   is one CRL store: the folder named by CRYPT32_STORE, else ~/.crypt32/crl.
 *   Every store handle means that folder; a CRL is kept there as <issuer hash>.crl.
 * - Mono's certificates are no CERT_CONTEXT and its certificate stores are
 *   managed, so CertDeleteCertificateFromStore always fails.
 * - CRL entries are not decoded (cCRLEntry is 0).
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/x509.h>

#define X509_UNICODE_NAME 20

typedef int BOOL;

typedef struct { uint32_t cbData; uint8_t *pbData; } CRYPTOAPI_BLOB;
typedef struct { char *pszObjId; CRYPTOAPI_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { char *pszObjId; BOOL fCritical; CRYPTOAPI_BLOB Value; } CERT_EXTENSION;

typedef struct {
    uint32_t dwVersion;
    CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
    CRYPTOAPI_BLOB Issuer;
    uint64_t ThisUpdate; /* FILETIME */
    uint64_t NextUpdate;
    uint32_t cCRLEntry;
    void *rgCRLEntry;
    uint32_t cExtension;
    CERT_EXTENSION *rgExtension;
} CRL_INFO;

typedef struct {
    uint32_t dwCertEncodingType;
    uint8_t *pbCrlEncoded;
    uint32_t cbCrlEncoded;
    CRL_INFO *pCrlInfo;
    void *hCertStore;
} CRL_CONTEXT;

typedef struct { uint32_t cRDN; struct CERT_RDN *rgRDN; } CERT_NAME_INFO;
typedef struct { char *pszObjId; uint32_t dwValueType; CRYPTOAPI_BLOB Value; } CERT_RDN_ATTR;
typedef struct CERT_RDN { uint32_t cRDNAttr; CERT_RDN_ATTR *rgRDNAttr; } CERT_RDN;

/* A context as handed out: the CRL_CONTEXT comes first. */
typedef struct {
    CRL_CONTEXT context;
    CRL_INFO info;
    int refs;
    char *path; /* its file, when it was read from the store */
} Crl;

static uint64_t to_filetime(const ASN1_TIME *t)
{
    struct tm tm;
    if (t == NULL || !ASN1_TIME_to_tm(t, &tm))
        return 0;
    return ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
}

static char *oid_text(const ASN1_OBJECT *obj)
{
    char buf[128];
    OBJ_obj2txt(buf, sizeof buf, obj, 1);
    return strdup(buf);
}

static void set_blob(CRYPTOAPI_BLOB *blob, const uint8_t *data, size_t size)
{
    blob->cbData = (uint32_t)size;
    blob->pbData = malloc(size ? size : 1);
    memcpy(blob->pbData, data, size);
}

BOOL CertFreeCRLContext(CRL_CONTEXT *context)
{
    Crl *crl = (Crl *)context;
    if (crl == NULL || --crl->refs > 0)
        return 1;
    for (uint32_t i = 0; i < crl->info.cExtension; i++) {
        free(crl->info.rgExtension[i].pszObjId);
        free(crl->info.rgExtension[i].Value.pbData);
    }
    free(crl->info.rgExtension);
    free(crl->info.SignatureAlgorithm.pszObjId);
    free(crl->info.Issuer.pbData);
    free(crl->context.pbCrlEncoded);
    free(crl->path);
    free(crl);
    return 1;
}

CRL_CONTEXT *CertCreateCRLContext(uint32_t encoding, const uint8_t *encoded, int32_t size)
{
    const uint8_t *p = encoded;
    X509_CRL *x = d2i_X509_CRL(NULL, &p, size);
    if (x == NULL) {
        errno = EINVAL;
        return NULL;
    }

    Crl *crl = calloc(1, sizeof(Crl));
    crl->refs = 1;
    crl->context.dwCertEncodingType = encoding;
    crl->context.pbCrlEncoded = malloc(size);
    memcpy(crl->context.pbCrlEncoded, encoded, size);
    crl->context.cbCrlEncoded = (uint32_t)size;
    crl->context.pCrlInfo = &crl->info;

    crl->info.dwVersion = (uint32_t)X509_CRL_get_version(x);
    const X509_ALGOR *alg;
    const ASN1_OBJECT *algOid;
    X509_CRL_get0_signature(x, NULL, &alg);
    X509_ALGOR_get0(&algOid, NULL, NULL, alg);
    crl->info.SignatureAlgorithm.pszObjId = oid_text(algOid);

    uint8_t *issuer = NULL;
    int issuerSize = i2d_X509_NAME(X509_CRL_get_issuer(x), &issuer);
    set_blob(&crl->info.Issuer, issuer, issuerSize);
    OPENSSL_free(issuer);

    crl->info.ThisUpdate = to_filetime(X509_CRL_get0_lastUpdate(x));
    crl->info.NextUpdate = to_filetime(X509_CRL_get0_nextUpdate(x));

    int count = X509_CRL_get_ext_count(x);
    crl->info.cExtension = (uint32_t)count;
    crl->info.rgExtension = calloc(count ? count : 1, sizeof(CERT_EXTENSION));
    for (int i = 0; i < count; i++) {
        X509_EXTENSION *ext = X509_CRL_get_ext(x, i);
        ASN1_OCTET_STRING *value = X509_EXTENSION_get_data(ext);
        crl->info.rgExtension[i].pszObjId = oid_text(X509_EXTENSION_get_object(ext));
        crl->info.rgExtension[i].fCritical = X509_EXTENSION_get_critical(ext);
        set_blob(&crl->info.rgExtension[i].Value, ASN1_STRING_get0_data(value), ASN1_STRING_length(value));
    }

    X509_CRL_free(x);
    return &crl->context;
}

CRL_CONTEXT *CertDuplicateCRLContext(CRL_CONTEXT *context)
{
    if (context != NULL)
        ((Crl *)context)->refs++;
    return context;
}

static void store_folder(char *folder, size_t size)
{
    const char *env = getenv("CRYPT32_STORE");
    if (env != NULL && *env)
        snprintf(folder, size, "%s", env);
    else
        snprintf(folder, size, "%s/.crypt32/crl", getenv("HOME") ? getenv("HOME") : ".");
}

static void make_folders(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    }
    mkdir(path, 0755);
}

/* Puts the CRL into the store folder, replacing the CRL of the same issuer. */
BOOL CertAddCRLContextToStore(void *store, CRL_CONTEXT *context, uint32_t disposition, CRL_CONTEXT **storeContext)
{
    char folder[4096], path[4200];
    store_folder(folder, sizeof folder);
    make_folders(folder);

    const uint8_t *p = context->pCrlInfo->Issuer.pbData;
    X509_NAME *issuer = d2i_X509_NAME(NULL, &p, context->pCrlInfo->Issuer.cbData);
    if (issuer == NULL) {
        errno = EINVAL;
        return 0;
    }
    snprintf(path, sizeof path, "%s/%08lx.crl", folder, X509_NAME_hash_ex(issuer, NULL, NULL, NULL));
    X509_NAME_free(issuer);

    FILE *file = fopen(path, "wb");
    if (file == NULL)
        return 0;
    size_t written = fwrite(context->pbCrlEncoded, 1, context->cbCrlEncoded, file);
    if (fclose(file) != 0 || written != context->cbCrlEncoded)
        return 0;
    return 1;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Reads the next CRL of the store folder after previous (by file name), and frees previous. */
CRL_CONTEXT *CertEnumCRLsInStore(void *store, CRL_CONTEXT *previous)
{
    const char *after = previous ? strrchr(((Crl *)previous)->path, '/') + 1 : "";
    char folder[4096];
    store_folder(folder, sizeof folder);
    CRL_CONTEXT *next = NULL;
    char **names = NULL;
    size_t count = 0;

    DIR *dir = opendir(folder);
    for (struct dirent *entry; dir != NULL && (entry = readdir(dir)) != NULL;) {
        size_t length = strlen(entry->d_name);
        if (length > 4 && strcmp(entry->d_name + length - 4, ".crl") == 0 && strcmp(entry->d_name, after) > 0) {
            names = realloc(names, (count + 1) * sizeof(char *));
            names[count++] = strdup(entry->d_name);
        }
    }
    if (dir != NULL)
        closedir(dir);
    qsort(names, count, sizeof(char *), by_name);

    for (size_t i = 0; i < count && next == NULL; i++) {
        char path[4200];
        snprintf(path, sizeof path, "%s/%s", folder, names[i]);
        FILE *file = fopen(path, "rb");
        if (file == NULL)
            continue;
        fseek(file, 0, SEEK_END);
        long size = ftell(file);
        rewind(file);
        uint8_t *data = malloc(size > 0 ? size : 1);
        if (fread(data, 1, size, file) == (size_t)size && (next = CertCreateCRLContext(1, data, size)) != NULL) {
            ((Crl *)next)->path = strdup(path);
            next->hCertStore = store;
        }
        free(data);
        fclose(file);
    }

    for (size_t i = 0; i < count; i++)
        free(names[i]);
    free(names);
    CertFreeCRLContext(previous);
    if (next == NULL)
        errno = ENOENT;
    return next;
}

/* Deletes the CRL's file from the store folder; frees the context, even on failure, as crypt32 does. */
BOOL CertDeleteCRLFromStore(CRL_CONTEXT *context)
{
    Crl *crl = (Crl *)context;
    BOOL deleted = crl != NULL && crl->path != NULL && unlink(crl->path) == 0;
    CertFreeCRLContext(context);
    return deleted;
}

/* Mono's certificate handle is no context of this library: there is no count to raise. */
void *CertDuplicateCertificateContext(void *certContext)
{
    return certContext;
}

BOOL CertDeleteCertificateFromStore(void *certContext)
{
    errno = ENOTSUP;
    return 0;
}

/* Windows' CERT_RDN_* value type of an ASN.1 string type. */
static uint32_t value_type(int type)
{
    switch (type) {
    case V_ASN1_NUMERICSTRING: return 3;
    case V_ASN1_PRINTABLESTRING: return 4;
    case V_ASN1_T61STRING: return 5;
    case V_ASN1_IA5STRING: return 7;
    case V_ASN1_BMPSTRING: return 12;
    case V_ASN1_UTF8STRING: return 13;
    default: return 0;
    }
}

/* UTF-8 to UTF-16 units in out (NULL: only counts); returns the count of units. */
static size_t to_utf16(const unsigned char *s, int length, uint16_t *out)
{
    size_t n = 0;
    for (int i = 0; i < length;) {
        uint32_t c = s[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (int k = 1; k <= extra && i + k < length; k++)
            c = (c << 6) | (s[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000) {
            if (out) {
                out[n] = 0xD800 | ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 | (c & 0x3FF);
            }
            n += 2;
        } else {
            if (out)
                out[n] = (uint16_t)c;
            n++;
        }
    }
    return n;
}

/* Lays the name out as CERT_NAME_INFO in buffer (NULL: only measures); returns its size. */
static size_t lay_out_name(X509_NAME *name, uint8_t *buffer)
{
    int count = X509_NAME_entry_count(name);
    uint32_t rdns = count ? X509_NAME_ENTRY_set(X509_NAME_get_entry(name, count - 1)) + 1 : 0;
    CERT_NAME_INFO *info = (CERT_NAME_INFO *)buffer;
    CERT_RDN *rdn = (CERT_RDN *)(info + 1);
    CERT_RDN_ATTR *attr = (CERT_RDN_ATTR *)(rdn + rdns);
    size_t at = sizeof(CERT_NAME_INFO) + rdns * sizeof(CERT_RDN) + count * sizeof(CERT_RDN_ATTR);
    if (buffer) {
        info->cRDN = rdns;
        info->rgRDN = rdn;
        memset(rdn, 0, rdns * sizeof(CERT_RDN));
    }

    for (int i = 0; i < count; i++, attr++) {
        X509_NAME_ENTRY *entry = X509_NAME_get_entry(name, i);
        ASN1_STRING *data = X509_NAME_ENTRY_get_data(entry);
        char oid[128];
        size_t oidSize = OBJ_obj2txt(oid, sizeof oid, X509_NAME_ENTRY_get_object(entry), 1) + 1;
        unsigned char *utf8 = NULL;
        int utf8Length = ASN1_STRING_to_UTF8(&utf8, data);
        size_t units = to_utf16(utf8, utf8Length, NULL);
        size_t valueAt = (at + oidSize + 1) & ~(size_t)1;
        if (buffer) {
            CERT_RDN *set = &rdn[X509_NAME_ENTRY_set(entry)];
            if (set->cRDNAttr++ == 0)
                set->rgRDNAttr = attr;
            attr->pszObjId = memcpy(buffer + at, oid, oidSize);
            attr->dwValueType = value_type(ASN1_STRING_type(data));
            attr->Value.cbData = (uint32_t)(units * 2);
            attr->Value.pbData = buffer + valueAt;
            to_utf16(utf8, utf8Length, (uint16_t *)(buffer + valueAt));
            ((uint16_t *)(buffer + valueAt))[units] = 0;
        }
        at = valueAt + (units + 1) * 2;
        OPENSSL_free(utf8);
    }
    return at;
}

/* Decodes X509_UNICODE_NAME only: values as UTF-16 strings, all in the caller's buffer. */
BOOL CryptDecodeObject(uint32_t encoding, uint32_t structType, const uint8_t *encoded, uint32_t size,
                       uint32_t flags, void *structInfo, uint32_t *structInfoSize)
{
    if (structType != X509_UNICODE_NAME) {
        errno = ENOTSUP;
        return 0;
    }
    const uint8_t *p = encoded;
    X509_NAME *name = d2i_X509_NAME(NULL, &p, size);
    if (name == NULL) {
        errno = EINVAL;
        return 0;
    }

    size_t needed = lay_out_name(name, NULL);
    BOOL done = structInfo == NULL || *structInfoSize >= needed;
    if (structInfo != NULL && done)
        lay_out_name(name, structInfo);
    if (!done)
        errno = ENOMEM;
    *structInfoSize = (uint32_t)needed;
    X509_NAME_free(name);
    return done;
}
