/*
 * Stand-in for the native CA module library (libCAModule.so) and the USB root and signer modules
 * that it drives. It is not the real library and holds no keys: it makes no signatures and no
 * cryptography. Each module is a text file "*.module" in the folder named by the environment
 * variable CAMOD_DEVICES, one key=value a line (README.md gives the format). The answers are
 * computed from those files and the input, and a signer's new state is written back to its file.
 * It exports the functions that CAModuleLibrary imports, with the same struct layouts.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_SUCCESS              0x0000
#define E_ERROR                0x0101
#define E_INVALID_PASSWORD     0x0102
#define E_BAD_PARAM            0x0103
#define E_CERT_TOO_LARGE       0x0104
#define E_BUFFER_TOO_SMALL     0x0302
#define E_LOCKED_SIGNER_CONFIG 0x0903
#define E_ROOT_VALIDATION      0x1000
#define E_SIGNER_VALIDATION    0x1001

#define ROOT 0
#define SIGNER 1
#define UNINITIALIZED 0
#define INITIALIZED 1
#define CONFIGURED 2

#define MAX_SIGNING_LIMIT 0x1FFFFF
#define MAX_PASSWORD 31
#define MAX_CERT 8192
#define MAX_ELEMENTS 16
#define MAX_FILE_CONTENTS 16384
#define MAX_MESSAGES 64
#define MAX_MODULES 16

#pragma pack(push, 1)
typedef struct { int32_t zone; uint8_t slot, is_genkey; uint16_t offset, count; } atcacert_device_loc_t;
typedef struct { uint16_t offset, count; } atcacert_cert_loc_t;
typedef struct { char id[16]; atcacert_device_loc_t device_loc; atcacert_cert_loc_t cert_loc; } atcacert_cert_element_t;
typedef struct {
    int32_t type;
    uint8_t template_id, chain_id, private_key_slot;
    int32_t sn_source;
    atcacert_device_loc_t cert_sn_dev_loc;
    int32_t issue_date_format, expire_date_format;
    atcacert_cert_loc_t tbs_cert_loc;
    uint8_t expire_years;
    atcacert_device_loc_t public_key_dev_loc, comp_cert_dev_loc;
    atcacert_cert_loc_t std_cert_elements[8];
    atcacert_cert_element_t *cert_elements;
    uint8_t cert_elements_count;
    uint8_t *cert_template;
    uint16_t cert_template_size;
} atcacert_def_t;
typedef struct {
    char name[64];
    uint8_t signerId[2], rootId[64], rootSN[9], caPublicKey[64];
    atcacert_def_t signerCertDef, deviceCertDef;
    char signingPassword[32];
    uint8_t accessKey[32], macSecret[32];
} camod_SignerModuleConfig;
typedef struct {
    char name[64];
    uint32_t signingLimit;
    uint8_t signerPublicKey[64], isFixed;
    atcacert_def_t signerCertDef;
    char signerCommonName[65];
    atcacert_def_t deviceCertDef;
    char deviceCommonName[65];
} camod_SignerBackup;
#pragma pack(pop)

typedef struct { uint8_t moduleSN[9]; char version[64]; int32_t type, status; char name[64]; } camod_Module;
typedef struct {
    char name[64], signingPassword[32];
    uint8_t *signerCertTemplate; int32_t signerCertTemplateSize; char signerCommonName[60]; uint8_t signerExpireYears;
    uint8_t *deviceCertTemplate; int32_t deviceCertTemplateSize; char deviceCommonName[65]; uint8_t deviceExpireYears;
} camod_BasicSignerConfig;
typedef struct { char *fileName, *hFileContents, *cFileContents; } camod_HCFileBuffers;
typedef struct { char **warnings; uint32_t warningsCount; char **errors; uint32_t errorsCount; } camod_Messages;

/* The part of a certificate definition before its pointers: stored as it is, in hex. */
#define DEF_FIXED_SIZE offsetof(atcacert_def_t, cert_elements)

typedef struct { atcacert_def_t def; atcacert_cert_element_t elements[MAX_ELEMENTS]; uint8_t tmpl[MAX_CERT]; } certdef_t;

typedef struct {
    char path[4096];
    uint32_t type, status, signingLimit, signingCount, isFixed, certSize;
    uint8_t sn[9], publicKey[64], moduleId[64], accessKey[32], macSecret[32];
    uint8_t signerId[2], rootSN[9], rootId[64], caPublicKey[64];
    char name[64], version[64], password[32], signerCommonName[65], deviceCommonName[65];
    certdef_t defs[2]; /* signer, device */
    uint8_t cert[MAX_CERT];
} module_t;

/* The keys of a module file (1) and of a backup (2); the certificate definitions follow them. */
#define IN_FILE 1
#define IN_BACKUP 2
typedef struct { const char *key; size_t offset, size; char kind; int where; } field_t;
#define FIELD(name, kind, where) { #name, offsetof(module_t, name), sizeof(((module_t *)0)->name), kind, where }
static const field_t fields[] = {
    FIELD(type, 't', IN_FILE), FIELD(sn, 'h', IN_FILE), FIELD(status, 'u', IN_FILE),
    FIELD(name, 's', IN_FILE | IN_BACKUP), FIELD(version, 's', IN_FILE),
    FIELD(publicKey, 'h', IN_FILE | IN_BACKUP), FIELD(moduleId, 'h', IN_FILE),
    FIELD(accessKey, 'h', IN_FILE), FIELD(macSecret, 'h', IN_FILE), FIELD(signerId, 'h', IN_FILE),
    FIELD(signingLimit, 'u', IN_FILE | IN_BACKUP), FIELD(signingCount, 'u', IN_FILE),
    FIELD(rootSN, 'h', IN_FILE), FIELD(rootId, 'h', IN_FILE), FIELD(caPublicKey, 'h', IN_FILE),
    FIELD(password, 's', IN_FILE), FIELD(isFixed, 'u', IN_BACKUP),
    FIELD(signerCommonName, 's', IN_BACKUP), FIELD(deviceCommonName, 's', IN_BACKUP),
};
static const char *const def_names[2] = { "signer", "device" };

static module_t modules[MAX_MODULES];
static int module_count;
static char line[64 * 1024];
static char messages[2][MAX_MESSAGES][160]; /* warnings, errors */
static uint32_t message_counts[2];

static int nibble(char c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
}

static size_t hex_in(const char *text, uint8_t *bytes, size_t size)
{
    size_t n = 0;
    while (n < size && nibble(text[2 * n]) >= 0 && nibble(text[2 * n + 1]) >= 0) {
        bytes[n] = (uint8_t)(nibble(text[2 * n]) * 16 + nibble(text[2 * n + 1]));
        n++;
    }
    return n;
}

/* Copies text that may lack its NUL into a buffer of size bytes, cut to fit. */
static void copy_text(char *target, const char *source, size_t size)
{
    snprintf(target, size, "%.*s", (int)(size - 1), source);
}

static void hex_out(FILE *f, const char *key, const void *bytes, size_t size)
{
    fprintf(f, "%s=", key);
    for (size_t i = 0; i < size; i++) {
        fprintf(f, "%02X", ((const uint8_t *)bytes)[i]);
    }
    fputc('\n', f);
}

/* Adds a warning or an error for SignerParseBackup; a line number of 0 names no line. */
static void message(int is_error, int line_number, const char *text, const char *detail)
{
    char *target = messages[is_error][message_counts[is_error]];
    if (message_counts[is_error] < MAX_MESSAGES) {
        int n = line_number ? snprintf(target, sizeof messages[0][0], "Line %d: ", line_number) : 0;
        snprintf(target + n, sizeof messages[0][0] - n, "%s%s", text, detail);
        message_counts[is_error]++;
    }
}

/* Reads key=value lines; with report set, what it doesn't take becomes a message. */
static void read_fields(FILE *f, module_t *m, int where, int report)
{
    int number = 0;
    while (fgets(line, sizeof line, f)) {
        number++;
        line[strcspn(line, "\r\n")] = '\0';
        char *value = strchr(line, '=');
        if (!value) {
            if (report && line[0]) message(1, number, "not a key=value line.", "");
            continue;
        }
        *value++ = '\0';
        size_t i, count = sizeof fields / sizeof fields[0];
        for (i = 0; i < count && !((fields[i].where & where) && !strcmp(fields[i].key, line)); i++) {
        }
        if (i < count) {
            char *target = (char *)m + fields[i].offset;
            if (fields[i].kind == 't') *(uint32_t *)target = !strcmp(value, "signer") ? SIGNER : ROOT;
            else if (fields[i].kind == 'u') *(uint32_t *)target = (uint32_t)strtoul(value, NULL, 10);
            else if (fields[i].kind == 's') copy_text(target, value, fields[i].size);
            else hex_in(value, (uint8_t *)target, fields[i].size);
            continue;
        }
        int d = !strncmp(line, "signer", 6) ? 0 : !strncmp(line, "device", 6) ? 1 : -1;
        certdef_t *def = d < 0 ? NULL : &m->defs[d];
        if (def && !strcmp(line + 6, "Def")) {
            hex_in(value, (uint8_t *)&def->def, DEF_FIXED_SIZE);
        } else if (def && !strcmp(line + 6, "Elements")) {
            def->def.cert_elements_count = (uint8_t)(hex_in(value, (uint8_t *)def->elements, sizeof def->elements) / sizeof def->elements[0]);
        } else if (def && !strcmp(line + 6, "Template")) {
            def->def.cert_template_size = (uint16_t)hex_in(value, def->tmpl, MAX_CERT);
        } else if ((where & IN_FILE) && !strcmp(line, "signerCert")) {
            m->certSize = (uint32_t)hex_in(value, m->cert, MAX_CERT);
        } else if (report) {
            message(0, number, "unknown key ignored: ", line);
        }
    }
}

static void write_fields(FILE *f, const module_t *m, int where)
{
    for (size_t i = 0; i < sizeof fields / sizeof fields[0]; i++) {
        const char *source = (const char *)m + fields[i].offset;
        if (!(fields[i].where & where)) continue;
        if (fields[i].kind == 't') fprintf(f, "type=%s\n", *(const uint32_t *)source == SIGNER ? "signer" : "root");
        else if (fields[i].kind == 'u') fprintf(f, "%s=%u\n", fields[i].key, *(const uint32_t *)source);
        else if (fields[i].kind == 's') fprintf(f, "%s=%s\n", fields[i].key, source);
        else hex_out(f, fields[i].key, source, fields[i].size);
    }
    for (int d = 0; d < 2; d++) {
        char key[32];
        snprintf(key, sizeof key, "%sDef", def_names[d]);
        hex_out(f, key, &m->defs[d].def, DEF_FIXED_SIZE);
        snprintf(key, sizeof key, "%sElements", def_names[d]);
        hex_out(f, key, m->defs[d].elements, m->defs[d].def.cert_elements_count * sizeof(atcacert_cert_element_t));
        snprintf(key, sizeof key, "%sTemplate", def_names[d]);
        hex_out(f, key, m->defs[d].tmpl, m->defs[d].def.cert_template_size);
    }
    if ((where & IN_FILE) && m->certSize) hex_out(f, "signerCert", m->cert, m->certSize);
}

static int is_module_file(const struct dirent *entry)
{
    size_t n = strlen(entry->d_name);
    return n > 7 && !strcmp(entry->d_name + n - 7, ".module");
}

/* Reads every module file anew, so each call sees the modules as they are now. */
static void load_modules(void)
{
    const char *folder = getenv("CAMOD_DEVICES");
    struct dirent **names;
    int n;
    module_count = 0;
    if (!folder || (n = scandir(folder, &names, is_module_file, alphasort)) < 0) return;
    for (int i = 0; i < n; i++) {
        module_t *m = &modules[module_count];
        FILE *f;
        if (module_count < MAX_MODULES) {
            memset(m, 0, sizeof *m);
            snprintf(m->path, sizeof m->path, "%s/%s", folder, names[i]->d_name);
            if ((f = fopen(m->path, "r"))) {
                read_fields(f, m, IN_FILE, 0);
                fclose(f);
                module_count++;
            }
        }
        free(names[i]);
    }
    free(names);
}

static int save_module(const module_t *m)
{
    FILE *f = fopen(m->path, "w");
    if (!f) return E_ERROR;
    write_fields(f, m, IN_FILE);
    return fclose(f) ? E_ERROR : E_SUCCESS;
}

/* Finds a module among those already read. */
static module_t *find_loaded(const camod_Module *module, uint32_t type)
{
    for (int i = 0; module && i < module_count; i++) {
        if (modules[i].type == type && !memcmp(modules[i].sn, module->moduleSN, sizeof modules[i].sn)) return &modules[i];
    }
    return NULL;
}

/* Reads the modules anew and finds one; a second lookup in the same call uses find_loaded, so
 * the first one's module is not read again under it. */
static module_t *find_module(const camod_Module *module, uint32_t type)
{
    load_modules();
    return find_loaded(module, type);
}

static void to_module(const module_t *m, camod_Module *module)
{
    memset(module, 0, sizeof *module);
    memcpy(module->moduleSN, m->sn, sizeof m->sn);
    copy_text(module->version, m->version, sizeof module->version);
    module->type = (int32_t)m->type;
    module->status = (int32_t)m->status;
    copy_text(module->name, m->name, sizeof module->name);
}

/* Copies a definition with its elements and template into the module's store. */
static int store_def(certdef_t *d, const atcacert_def_t *def)
{
    uint8_t count = def->cert_elements ? def->cert_elements_count : 0;
    uint16_t size = def->cert_template ? def->cert_template_size : 0;
    if (count > MAX_ELEMENTS || size > MAX_CERT) return E_CERT_TOO_LARGE;
    memcpy(&d->def, def, DEF_FIXED_SIZE);
    memcpy(d->elements, def->cert_elements, count * sizeof d->elements[0]);
    memcpy(d->tmpl, def->cert_template, size);
    d->def.cert_elements_count = count;
    d->def.cert_template_size = size;
    return E_SUCCESS;
}

/* Copies a stored definition into the caller's, whose pointers give room for the most. */
static void load_def(atcacert_def_t *def, const certdef_t *d)
{
    atcacert_cert_element_t *elements = def->cert_elements;
    uint8_t *tmpl = def->cert_template;
    memcpy(def, &d->def, DEF_FIXED_SIZE);
    def->cert_elements = elements;
    def->cert_template = tmpl;
    def->cert_elements_count = elements ? d->def.cert_elements_count : 0;
    def->cert_template_size = tmpl ? d->def.cert_template_size : 0;
    if (elements) memcpy(elements, d->elements, def->cert_elements_count * sizeof d->elements[0]);
    if (tmpl) memcpy(tmpl, d->tmpl, def->cert_template_size);
}

/* A plain X.509 definition whose template is a DER Name holding the common name. */
static int default_def(atcacert_def_t *def, const char *common_name, uint8_t years)
{
    static certdef_t d;
    size_t n = strnlen(common_name, 64);
    const uint8_t head[] = { 0x30, (uint8_t)(n + 11), 0x31, (uint8_t)(n + 9), 0x30, (uint8_t)(n + 7),
                             0x06, 0x03, 0x55, 0x04, 0x03, 0x0C, (uint8_t)n };
    if (!def->cert_template) return E_BAD_PARAM;
    memset(&d, 0, sizeof d);
    d.def.expire_years = years;
    memcpy(d.tmpl, head, sizeof head);
    memcpy(d.tmpl + sizeof head, common_name, n);
    d.def.cert_template_size = (uint16_t)(sizeof head + n);
    d.def.tbs_cert_loc.count = d.def.cert_template_size;
    load_def(def, &d);
    return E_SUCCESS;
}

/* The common name that a template holds, or an empty one. */
static void template_common_name(const certdef_t *d, char *common_name, size_t size)
{
    static const uint8_t oid[] = { 0x06, 0x03, 0x55, 0x04, 0x03, 0x0C };
    common_name[0] = '\0';
    for (size_t i = 0; i + sizeof oid < d->def.cert_template_size; i++) {
        if (!memcmp(d->tmpl + i, oid, sizeof oid)) {
            size_t n = d->tmpl[i + sizeof oid];
            if (n >= size || i + sizeof oid + 1 + n > d->def.cert_template_size) return;
            memcpy(common_name, d->tmpl + i + sizeof oid + 1, n);
            common_name[n] = '\0';
            return;
        }
    }
}

static void fill_from_root(const module_t *signer, const module_t *root, camod_SignerModuleConfig *config)
{
    memcpy(config->signerId, signer->signerId, sizeof config->signerId);
    memcpy(config->rootId, root->moduleId, sizeof config->rootId);
    memcpy(config->rootSN, root->sn, sizeof config->rootSN);
    memcpy(config->caPublicKey, root->publicKey, sizeof config->caPublicKey);
    memcpy(config->accessKey, root->accessKey, sizeof config->accessKey);
    memcpy(config->macSecret, root->macSecret, sizeof config->macSecret);
}

int camod_GetNumModules(uint32_t *numRootModules, uint32_t *numSignerModules)
{
    if (!numRootModules || !numSignerModules) return E_BAD_PARAM;
    load_modules();
    *numRootModules = *numSignerModules = 0;
    for (int i = 0; i < module_count; i++) {
        ++*(modules[i].type == SIGNER ? numSignerModules : numRootModules);
    }
    return E_SUCCESS;
}

static int get_modules(uint32_t type, camod_Module *list, uint32_t *count)
{
    uint32_t n = 0;
    if (!list || !count) return E_BAD_PARAM;
    load_modules();
    for (int i = 0; i < module_count && n < *count; i++) {
        if (modules[i].type == type) to_module(&modules[i], &list[n++]);
    }
    *count = n;
    return E_SUCCESS;
}

int camod_GetRootModules(camod_Module *list, uint32_t *count) { return get_modules(ROOT, list, count); }
int camod_GetSignerModules(camod_Module *list, uint32_t *count) { return get_modules(SIGNER, list, count); }

int camod_GetRemainingSigningCount(const camod_Module *signer, uint32_t *count)
{
    module_t *s = find_module(signer, SIGNER);
    if (!s) return E_SIGNER_VALIDATION;
    if (!count) return E_BAD_PARAM;
    *count = s->signingLimit > s->signingCount ? s->signingLimit - s->signingCount : 0;
    return E_SUCCESS;
}

int camod_InitSignerModule(camod_Module *signer, uint32_t signingLimit)
{
    module_t *s = find_module(signer, SIGNER);
    if (!s) return E_SIGNER_VALIDATION;
    if (signingLimit == 0 || signingLimit > MAX_SIGNING_LIMIT) return E_BAD_PARAM;
    if (s->status != UNINITIALIZED) return E_LOCKED_SIGNER_CONFIG;
    s->status = INITIALIZED;
    s->signingLimit = signingLimit;
    s->signingCount = 0;
    to_module(s, signer);
    return save_module(s);
}

int camod_GetDefaultSignerConfig(const camod_Module *signer, const camod_Module *root,
                                 const camod_BasicSignerConfig *basic, camod_SignerModuleConfig *config)
{
    module_t *s = find_module(signer, SIGNER), *r = find_loaded(root, ROOT);
    if (!s) return E_SIGNER_VALIDATION;
    if (!r) return E_ROOT_VALIDATION;
    if (!basic || !config) return E_BAD_PARAM;
    fill_from_root(s, r, config);
    copy_text(config->name, basic->name, sizeof config->name);
    copy_text(config->signingPassword, basic->signingPassword, sizeof config->signingPassword);
    int status = default_def(&config->signerCertDef, basic->signerCommonName, basic->signerExpireYears);
    return status ? status : default_def(&config->deviceCertDef, basic->deviceCommonName, basic->deviceExpireYears);
}

int camod_GetCustomSignerConfig(const camod_Module *signer, const camod_Module *root, const camod_SignerBackup *backup,
                                const char *password, camod_SignerModuleConfig *config)
{
    static certdef_t d;
    module_t *s = find_module(signer, SIGNER), *r = find_loaded(root, ROOT);
    if (!s) return E_SIGNER_VALIDATION;
    if (!r) return E_ROOT_VALIDATION;
    if (!backup || !password || !config) return E_BAD_PARAM;
    if (strlen(password) > MAX_PASSWORD) return E_INVALID_PASSWORD;
    fill_from_root(s, r, config);
    copy_text(config->name, backup->name, sizeof config->name);
    strcpy(config->signingPassword, password);
    int status = store_def(&d, &backup->signerCertDef);
    if (status) return status;
    load_def(&config->signerCertDef, &d);
    status = store_def(&d, &backup->deviceCertDef);
    if (status) return status;
    load_def(&config->deviceCertDef, &d);
    return E_SUCCESS;
}

int camod_ConfigSignerModule(camod_Module *signer, const camod_SignerModuleConfig *config,
                             const uint8_t *signerCert, uint32_t signerCertSize)
{
    module_t *s = find_module(signer, SIGNER);
    if (!s) return E_SIGNER_VALIDATION;
    if (!config) return E_BAD_PARAM;
    if (s->status == CONFIGURED) return E_LOCKED_SIGNER_CONFIG;
    if (s->status != INITIALIZED) return E_ERROR;
    if (signerCert && signerCertSize > MAX_CERT) return E_CERT_TOO_LARGE;
    int status = store_def(&s->defs[0], &config->signerCertDef);
    if (status || (status = store_def(&s->defs[1], &config->deviceCertDef))) return status;
    s->certSize = signerCert ? signerCertSize : 0;
    if (s->certSize) memcpy(s->cert, signerCert, s->certSize);
    memcpy(s->name, config->name, sizeof s->name - 1);
    memcpy(s->rootId, config->rootId, sizeof s->rootId);
    memcpy(s->rootSN, config->rootSN, sizeof s->rootSN);
    memcpy(s->caPublicKey, config->caPublicKey, sizeof s->caPublicKey);
    memcpy(s->accessKey, config->accessKey, sizeof s->accessKey);
    memcpy(s->macSecret, config->macSecret, sizeof s->macSecret);
    memcpy(s->password, config->signingPassword, sizeof s->password - 1);
    s->status = CONFIGURED;
    to_module(s, signer);
    return save_module(s);
}

int camod_ChangeSignerPassword(const camod_Module *signer, const camod_Module *root, const char *password)
{
    module_t *s = find_module(signer, SIGNER), *r = find_loaded(root, ROOT);
    if (!s) return E_SIGNER_VALIDATION;
    if (!r) return E_ROOT_VALIDATION;
    if (!password) return E_BAD_PARAM;
    if (strlen(password) > MAX_PASSWORD) return E_INVALID_PASSWORD;
    if (s->status != CONFIGURED) return E_ERROR;
    if (memcmp(s->rootSN, r->sn, sizeof r->sn)) return E_ROOT_VALIDATION;
    strcpy(s->password, password);
    return save_module(s);
}

/* The backup of a configured signer: its key=value lines, in a buffer the caller frees. */
static int make_backup(const camod_Module *signer, char **text, size_t *size)
{
    module_t *s = find_module(signer, SIGNER);
    if (!s) return E_SIGNER_VALIDATION;
    if (s->status != CONFIGURED) return E_ERROR;
    template_common_name(&s->defs[0], s->signerCommonName, sizeof s->signerCommonName);
    template_common_name(&s->defs[1], s->deviceCommonName, sizeof s->deviceCommonName);
    FILE *f = open_memstream(text, size);
    if (!f) return E_ERROR;
    write_fields(f, s, IN_BACKUP);
    fclose(f);
    return E_SUCCESS;
}

int camod_GetSignerBackupSize(const camod_Module *signer, uint32_t *size)
{
    char *text = NULL;
    size_t n = 0;
    if (!size) return E_BAD_PARAM;
    int status = make_backup(signer, &text, &n);
    if (!status) *size = (uint32_t)n;
    free(text);
    return status;
}

/* Copies bytes into a caller's buffer of *size bytes, setting *size to their count. */
static int copy_out(const void *bytes, size_t n, uint8_t *buffer, uint32_t *size)
{
    int status = (!buffer || *size < n) ? E_BUFFER_TOO_SMALL : E_SUCCESS;
    if (!status) memcpy(buffer, bytes, n);
    *size = (uint32_t)n;
    return status;
}

int camod_GenerateSignerBackup(const camod_Module *signer, uint8_t *buffer, uint32_t *size)
{
    char *text = NULL;
    size_t n = 0;
    if (!size) return E_BAD_PARAM;
    int status = make_backup(signer, &text, &n);
    if (!status) status = copy_out(text, n, buffer, size);
    free(text);
    return status;
}

int camod_SignerParseBackup(const char *data, uint32_t size, camod_SignerBackup *backup, camod_Messages *messages_out)
{
    static module_t b;
    FILE *f;
    memset(&b, 0, sizeof b);
    message_counts[0] = message_counts[1] = 0;
    if (!backup) return E_BAD_PARAM;
    if (!data || !size || !(f = fmemopen((void *)data, size, "r"))) {
        message(1, 0, "The backup is empty.", "");
    } else {
        read_fields(f, &b, IN_BACKUP, 1);
        fclose(f);
        for (int d = 0; d < 2; d++) {
            if (!b.defs[d].def.cert_template_size) message(1, 0, "The backup holds no certificate template for the ", def_names[d]);
        }
    }
    for (int kind = 0; messages_out && kind < 2; kind++) {
        char **list = kind ? messages_out->errors : messages_out->warnings;
        for (uint32_t i = 0; list && i < message_counts[kind]; i++) list[i] = messages[kind][i];
        *(kind ? &messages_out->errorsCount : &messages_out->warningsCount) = list ? message_counts[kind] : 0;
    }
    if (message_counts[1]) return E_ERROR;
    memcpy(backup->name, b.name, sizeof backup->name);
    backup->signingLimit = b.signingLimit;
    memcpy(backup->signerPublicKey, b.publicKey, sizeof backup->signerPublicKey);
    backup->isFixed = (uint8_t)b.isFixed;
    memcpy(backup->signerCommonName, b.signerCommonName, sizeof backup->signerCommonName);
    memcpy(backup->deviceCommonName, b.deviceCommonName, sizeof backup->deviceCommonName);
    load_def(&backup->signerCertDef, &b.defs[0]);
    load_def(&backup->deviceCertDef, &b.defs[1]);
    return E_SUCCESS;
}

/* The signer's certificate: a SEQUENCE of its template and its public key as a BIT STRING. */
int camod_GetSignerCert(const camod_Module *signer, uint8_t *cert, uint32_t *size)
{
    static uint8_t der[MAX_CERT + 80];
    module_t *s = find_module(signer, SIGNER);
    size_t n = 0;
    if (!s) return E_SIGNER_VALIDATION;
    if (!size) return E_BAD_PARAM;
    if (s->status != CONFIGURED) return E_ERROR;
    if (s->certSize) return copy_out(s->cert, s->certSize, cert, size);
    size_t tmpl = s->defs[0].def.cert_template_size, body = tmpl + 68;
    der[n++] = 0x30;
    if (body >= 0x100) der[n++] = 0x82, der[n++] = (uint8_t)(body >> 8);
    else if (body >= 0x80) der[n++] = 0x81;
    der[n++] = (uint8_t)body;
    memcpy(der + n, s->defs[0].tmpl, tmpl);
    n += tmpl;
    der[n++] = 0x03, der[n++] = 0x42, der[n++] = 0x00, der[n++] = 0x04;
    memcpy(der + n, s->publicKey, sizeof s->publicKey);
    return copy_out(der, n + sizeof s->publicKey, cert, size);
}

/* C source text, written into the caller's buffer of MAX_FILE_CONTENTS bytes. */
typedef struct { char *text; size_t length; int overflow; } source_t;

static void emit(source_t *out, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(out->text + out->length, MAX_FILE_CONTENTS - out->length, format, args);
    va_end(args);
    if (n < 0 || (size_t)n >= MAX_FILE_CONTENTS - out->length) out->overflow = 1;
    else out->length += (size_t)n;
}

/* Declares a byte array in the header and defines it in the .c file. */
static void emit_array(source_t *h, source_t *c, const char *name, const uint8_t *bytes, size_t size)
{
    emit(h, "extern const uint8_t %s[%zu];\n", name, size);
    emit(c, "const uint8_t %s[%zu] = {", name, size);
    for (size_t i = 0; i < size; i++) emit(c, "%s0x%02X%s", i % 16 ? " " : "\n    ", bytes[i], i + 1 < size ? "," : "");
    emit(c, "\n};\n\n");
}

static int start_files(camod_HCFileBuffers *buffers, const char *name, source_t *h, source_t *c)
{
    if (!buffers || !buffers->fileName || !buffers->hFileContents || !buffers->cFileContents) return E_BAD_PARAM;
    char guard[64];
    size_t i;
    for (i = 0; name[i] && i < sizeof guard - 1; i++) guard[i] = (char)toupper((unsigned char)name[i]);
    guard[i] = '\0';
    strcpy(buffers->fileName, name);
    *h = (source_t){ buffers->hFileContents, 0, 0 };
    *c = (source_t){ buffers->cFileContents, 0, 0 };
    emit(h, "#ifndef %s_H\n#define %s_H\n\n#include <stdint.h>\n", guard, guard);
    emit(c, "#include \"%s.h\"\n\n", name);
    return E_SUCCESS;
}

static int end_files(source_t *h, source_t *c)
{
    emit(h, "\n#endif\n");
    return h->overflow || c->overflow ? E_BUFFER_TOO_SMALL : E_SUCCESS;
}

int camod_GetProvisionDataFromRoot(const camod_Module *signer, const camod_Module *root, camod_HCFileBuffers *buffers)
{
    module_t *s = find_module(signer, SIGNER), *r = find_loaded(root, ROOT);
    source_t h, c;
    if (!s) return E_SIGNER_VALIDATION;
    if (!r) return E_ROOT_VALIDATION;
    if (s->status != CONFIGURED) return E_ERROR;
    if (memcmp(s->rootSN, r->sn, sizeof r->sn)) return E_ROOT_VALIDATION;
    int status = start_files(buffers, "provisioning_data", &h, &c);
    if (status) return status;
    emit(&h, "\n");
    emit_array(&h, &c, "g_signer_id", s->signerId, sizeof s->signerId);
    emit_array(&h, &c, "g_root_sn", r->sn, sizeof r->sn);
    emit_array(&h, &c, "g_access_key", s->accessKey, sizeof s->accessKey);
    emit_array(&h, &c, "g_mac_secret", s->macSecret, sizeof s->macSecret);
    emit(&h, "extern const uint32_t g_signing_limit;\n");
    emit(&c, "const uint32_t g_signing_limit = %u;\n", s->signingLimit);
    return end_files(&h, &c);
}

static void emit_device_loc(source_t *c, const char *name, const atcacert_device_loc_t *l)
{
    emit(c, "    .%s = { %d, %u, %u, %u, %u },\n", name, l->zone, l->slot, l->is_genkey, l->offset, l->count);
}

static void emit_def(source_t *h, source_t *c, const certdef_t *d, const char *name)
{
    const atcacert_def_t *def = &d->def;
    char array[64];
    snprintf(array, sizeof array, "g_template_%s", name);
    emit_array(h, c, array, d->tmpl, def->cert_template_size);
    if (def->cert_elements_count) {
        emit(c, "static const atcacert_cert_element_t g_elements_%s[%u] = {\n", name, def->cert_elements_count);
        for (int i = 0; i < def->cert_elements_count; i++) {
            const atcacert_cert_element_t *e = &d->elements[i];
            emit(c, "    { \"%.15s\", { %d, %u, %u, %u, %u }, { %u, %u } },\n", e->id, e->device_loc.zone, e->device_loc.slot,
                 e->device_loc.is_genkey, e->device_loc.offset, e->device_loc.count, e->cert_loc.offset, e->cert_loc.count);
        }
        emit(c, "};\n\n");
    }
    emit(h, "extern const atcacert_def_t g_cert_def_%s;\n", name);
    emit(c, "const atcacert_def_t g_cert_def_%s = {\n    .type = %d,\n    .template_id = %u,\n    .chain_id = %u,\n"
            "    .private_key_slot = %u,\n    .sn_source = %d,\n", name, def->type, def->template_id, def->chain_id,
         def->private_key_slot, def->sn_source);
    emit_device_loc(c, "cert_sn_dev_loc", &def->cert_sn_dev_loc);
    emit(c, "    .issue_date_format = %d,\n    .expire_date_format = %d,\n    .tbs_cert_loc = { %u, %u },\n    .expire_years = %u,\n",
         def->issue_date_format, def->expire_date_format, def->tbs_cert_loc.offset, def->tbs_cert_loc.count, def->expire_years);
    emit_device_loc(c, "public_key_dev_loc", &def->public_key_dev_loc);
    emit_device_loc(c, "comp_cert_dev_loc", &def->comp_cert_dev_loc);
    emit(c, "    .std_cert_elements = {");
    for (int i = 0; i < 8; i++) emit(c, " { %u, %u }%s", def->std_cert_elements[i].offset, def->std_cert_elements[i].count, i < 7 ? "," : " },\n");
    if (def->cert_elements_count) emit(c, "    .cert_elements = g_elements_%s,\n", name);
    emit(c, "    .cert_elements_count = %u,\n    .cert_template = %s,\n    .cert_template_size = sizeof(%s)\n};\n\n",
         def->cert_elements_count, array, array);
}

int camod_GetCertDefData(const camod_Module *signer, camod_HCFileBuffers *certDef, camod_HCFileBuffers *appPublicKey)
{
    module_t *s = find_module(signer, SIGNER);
    source_t h, c;
    if (!s) return E_SIGNER_VALIDATION;
    if (s->status != CONFIGURED) return E_ERROR;
    int status = start_files(certDef, "cert_def_data", &h, &c);
    if (status) return status;
    emit(&h, "#include \"atcacert_def.h\"\n\n");
    for (int d = 0; d < 2; d++) emit_def(&h, &c, &s->defs[d], def_names[d]);
    status = end_files(&h, &c);
    if (status || (status = start_files(appPublicKey, "app_public_key", &h, &c))) return status;
    emit(&h, "\n");
    emit_array(&h, &c, "g_app_public_key", s->caPublicKey, sizeof s->caPublicKey);
    return end_files(&h, &c);
}
