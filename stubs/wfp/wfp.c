/*
 * Stand-in for fwpuclnt.dll, iphlpapi.dll and ntdll.dll on Linux (the Windows Filtering Platform,
 * the IP helper API and RtlCreateServiceSid are Windows itself). It exports the calls FFPSharp
 * makes, with the Windows signatures and structure layouts, and keeps the engine in memory: one
 * store of providers, sublayers and filters shared by all sessions, filter ids, one explicit
 * transaction at a time (another session's begin waits for it; commit keeps, abort rolls back), and removal of a dynamic session's
 * objects when it closes. Interfaces come from the Linux host. Built by the test project.
 */
#include <ctype.h>
#include <net/if.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t *name, *description; } DISPLAY_DATA;
typedef struct { uint32_t size; uint8_t *data; } BYTE_BLOB;
typedef struct { uint32_t type; union { uint64_t u; void *p; } v; } VALUE;
typedef struct { GUID fieldKey; uint32_t matchType; VALUE conditionValue; } FILTER_CONDITION;
typedef struct { GUID sessionKey; DISPLAY_DATA displayData; uint32_t flags; } SESSION; /* leading members */
typedef struct { GUID providerKey; DISPLAY_DATA displayData; uint32_t flags; BYTE_BLOB providerData; uint16_t *serviceName; } PROVIDER;
typedef struct { GUID subLayerKey; DISPLAY_DATA displayData; uint32_t flags; GUID *providerKey; BYTE_BLOB providerData; uint16_t weight; } SUBLAYER;
typedef struct {
    GUID filterKey; DISPLAY_DATA displayData; uint32_t flags; GUID *providerKey; BYTE_BLOB providerData;
    GUID layerKey, subLayerKey; VALUE weight; uint32_t numFilterConditions; FILTER_CONDITION *filterCondition;
    struct { uint32_t type; GUID filterType; } action; union { uint64_t rawContext; GUID providerContextKey; } context;
    GUID *reserved; uint64_t filterId; VALUE effectiveWeight;
} FILTER;

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_LAYER_NOT_FOUND 0x80320004u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define FWP_E_TYPE_MISMATCH 0x80320027u
#define FWP_V4_ADDR_MASK 0x100u
#define FWP_V6_ADDR_MASK 0x101u

/* The ALE layers this engine knows: three IPv4 layers, then the same three for IPv6. */
static const GUID layers[6] = {
    {0xc38d57d1, 0x05a7, 0x4c33, {0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82}}, /* AUTH_CONNECT_V4 */
    {0xaf80470a, 0x5596, 0x4c13, {0x99, 0x92, 0x53, 0x9e, 0x6f, 0xe5, 0x79, 0x67}}, /* FLOW_ESTABLISHED_V4 */
    {0xe1cd9fe7, 0xf4b5, 0x4273, {0x96, 0xc0, 0x59, 0x2e, 0x48, 0x7b, 0x86, 0x50}}, /* AUTH_RECV_ACCEPT_V4 */
    {0x4a72393b, 0x319f, 0x44bc, {0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4}}, /* AUTH_CONNECT_V6 */
    {0x7021d2b3, 0xdfa4, 0x406e, {0xaf, 0xeb, 0x6a, 0xfa, 0xf7, 0xe7, 0x0e, 0xfd}}, /* FLOW_ESTABLISHED_V6 */
    {0xa3b42c97, 0x9f04, 0x4672, {0xb8, 0x7e, 0xce, 0xe9, 0xc4, 0x83, 0x25, 0x7f}}, /* AUTH_RECV_ACCEPT_V6 */
};

enum { PROV, SUBL, FILT };
typedef struct { int kind; GUID key, layer, sublayer, provider; int hasProvider; uint64_t id; void *session; } OBJ;
typedef struct { OBJ *o; size_t n; } STORE;
typedef struct { uint32_t flags; } ENGINE;

static STORE live, saved;   /* saved: the store as it was when the open transaction began */
static void *txn;           /* the session whose transaction is open */
static uint64_t nextId = 1;

static int eq(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }
static int isnull(const GUID *g) { static const GUID zero; return eq(g, &zero); }
static int family(const GUID *layer) { for (int i = 0; i < 6; i++) if (eq(layer, &layers[i])) return i / 3; return -1; }

static OBJ *find(int kind, const GUID *key)
{
    for (size_t i = 0; i < live.n; i++) if (live.o[i].kind == kind && eq(&live.o[i].key, key)) return &live.o[i];
    return NULL;
}

static int inUse(int kind, const GUID *key)
{
    for (size_t i = 0; i < live.n; i++) {
        const OBJ *o = &live.o[i];
        if ((kind == SUBL && o->kind == FILT && eq(&o->sublayer, key)) || (kind == PROV && o->hasProvider && eq(&o->provider, key))) return 1;
    }
    return 0;
}

static void add(const OBJ *o) { live.o = realloc(live.o, (live.n + 1) * sizeof(OBJ)); live.o[live.n++] = *o; }
static void del(OBJ *o) { *o = live.o[--live.n]; }
static void copy(STORE *to, const STORE *from)
{
    to->o = realloc(to->o, (from->n + 1) * sizeof(OBJ));
    memcpy(to->o, from->o, from->n * sizeof(OBJ));
    to->n = from->n;
}

static DWORD drop(int kind, const GUID *key, DWORD missing)
{
    OBJ *o = find(kind, key);
    if (!o) return missing;
    if (inUse(kind, key)) return FWP_E_IN_USE;
    del(o);
    return 0;
}

/* ---- fwpuclnt.dll ---- */

DWORD FwpmEngineOpen0(const uint16_t *serverName, uint32_t authnService, void *authIdentity, const SESSION *session, void **engineHandle)
{
    ENGINE *e = calloc(1, sizeof *e);
    if (session) e->flags = session->flags;
    *engineHandle = e;
    return 0;
}

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t txnEnded = PTHREAD_COND_INITIALIZER;

/* Called with the lock held: waits until no other session's transaction is open. */
static void waitForOthers(void *e) { while (txn && txn != e) pthread_cond_wait(&txnEnded, &lock); }

static DWORD endTxn(void *e, int keep)
{
    if (!txn || txn != e) return FWP_E_NO_TXN_IN_PROGRESS;
    if (!keep) copy(&live, &saved);
    txn = NULL;
    pthread_cond_broadcast(&txnEnded);
    return 0;
}

DWORD FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    waitForOthers(engineHandle);
    DWORD result = txn ? FWP_E_TXN_IN_PROGRESS : 0;
    if (!txn) { copy(&saved, &live); txn = engineHandle; }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD FwpmTransactionCommit0(void *engineHandle)
{
    pthread_mutex_lock(&lock);
    DWORD result = endTxn(engineHandle, 1);
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD FwpmTransactionAbort0(void *engineHandle)
{
    pthread_mutex_lock(&lock);
    DWORD result = endTxn(engineHandle, 0);
    pthread_mutex_unlock(&lock);
    return result;
}

/* Closing aborts the session's open transaction; a dynamic session (flag 1) takes its objects with it. */
DWORD FwpmEngineClose0(void *engineHandle)
{
    ENGINE *e = engineHandle;
    pthread_mutex_lock(&lock);
    waitForOthers(e);
    endTxn(e, 0);
    if (e->flags & 1u)
        for (size_t i = live.n; i-- > 0;) if (live.o[i].session == e) del(&live.o[i]);
    pthread_mutex_unlock(&lock);
    free(e);
    return 0;
}

DWORD FwpmProviderAdd0(void *engineHandle, const PROVIDER *provider, void *sd)
{
    if (find(PROV, &provider->providerKey)) return FWP_E_ALREADY_EXISTS;
    OBJ o = { .kind = PROV, .key = provider->providerKey, .session = engineHandle };
    add(&o);
    return 0;
}

DWORD FwpmSubLayerAdd0(void *engineHandle, const SUBLAYER *subLayer, void *sd)
{
    if (subLayer->providerKey && !find(PROV, subLayer->providerKey)) return FWP_E_PROVIDER_NOT_FOUND;
    if (find(SUBL, &subLayer->subLayerKey)) return FWP_E_ALREADY_EXISTS;
    OBJ o = { .kind = SUBL, .key = subLayer->subLayerKey, .hasProvider = subLayer->providerKey != NULL, .session = engineHandle };
    if (o.hasProvider) o.provider = *subLayer->providerKey;
    add(&o);
    return 0;
}

DWORD FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key) { return drop(SUBL, key, FWP_E_SUBLAYER_NOT_FOUND); }
DWORD FwpmProviderDeleteByKey0(void *engineHandle, const GUID *key) { return drop(PROV, key, FWP_E_PROVIDER_NOT_FOUND); }

/* The layer must be one this engine knows, and an address condition must match its IP version. */
DWORD FwpmFilterAdd0(void *engineHandle, const FILTER *filter, void *sd, uint64_t *id)
{
    int v6 = family(&filter->layerKey);
    if (v6 < 0) return FWP_E_LAYER_NOT_FOUND;
    if (filter->providerKey && !find(PROV, filter->providerKey)) return FWP_E_PROVIDER_NOT_FOUND;
    if (!isnull(&filter->subLayerKey) && !find(SUBL, &filter->subLayerKey)) return FWP_E_SUBLAYER_NOT_FOUND;
    if (!isnull(&filter->filterKey) && find(FILT, &filter->filterKey)) return FWP_E_ALREADY_EXISTS;
    for (uint32_t i = 0; i < filter->numFilterConditions; i++) {
        uint32_t type = filter->filterCondition[i].conditionValue.type;
        if ((type == FWP_V4_ADDR_MASK && v6) || (type == FWP_V6_ADDR_MASK && !v6)) return FWP_E_TYPE_MISMATCH;
    }
    OBJ o = { .kind = FILT, .key = filter->filterKey, .layer = filter->layerKey, .sublayer = filter->subLayerKey,
              .hasProvider = filter->providerKey != NULL, .id = nextId++, .session = engineHandle };
    if (o.hasProvider) o.provider = *filter->providerKey;
    add(&o);
    *id = o.id;
    return 0;
}

DWORD FwpmFilterDeleteById0(void *engineHandle, uint64_t id)
{
    for (size_t i = 0; i < live.n; i++)
        if (live.o[i].kind == FILT && live.o[i].id == id) { del(&live.o[i]); return 0; }
    return FWP_E_FILTER_NOT_FOUND;
}

/* The application id is the file's path, lower-cased, as a NUL-terminated UTF-16 blob. */
DWORD FwpmGetAppIdFromFileName0(const uint16_t *fileName, BYTE_BLOB **appId)
{
    char path[4096];
    size_t n = 0, k = 0;
    for (; fileName[n] && k < sizeof path - 4; n++) {
        uint16_t c = fileName[n];
        if (c < 0x80) path[k++] = (char)c;
        else if (c < 0x800) { path[k++] = (char)(0xC0 | c >> 6); path[k++] = (char)(0x80 | (c & 63)); }
        else { path[k++] = (char)(0xE0 | c >> 12); path[k++] = (char)(0x80 | (c >> 6 & 63)); path[k++] = (char)(0x80 | (c & 63)); }
    }
    path[k] = 0;
    if (access(path, F_OK)) return 2; /* ERROR_FILE_NOT_FOUND */
    BYTE_BLOB *blob = malloc(sizeof *blob + (n + 1) * 2);
    uint16_t *data = (uint16_t *)(blob + 1);
    for (size_t i = 0; i <= n; i++) data[i] = fileName[i] < 0x80 ? (uint16_t)tolower(fileName[i]) : fileName[i];
    blob->size = (uint32_t)((n + 1) * 2);
    blob->data = (uint8_t *)data;
    *appId = blob;
    return 0;
}

void FwpmFreeMemory0(void **p) { free(*p); *p = NULL; }

/* ---- iphlpapi.dll ---- */

typedef struct {
    uint64_t InterfaceLuid; uint32_t InterfaceIndex; GUID InterfaceGuid; uint16_t Alias[257], Description[257];
    uint32_t PhysicalAddressLength; uint8_t PhysicalAddress[32], PermanentPhysicalAddress[32];
    uint32_t Mtu, Type, TunnelType, MediaType, PhysicalMediumType, AccessType, DirectionType;
    uint8_t InterfaceAndOperStatusFlags; uint32_t OperStatus, AdminStatus, MediaConnectState; GUID NetworkGuid;
    uint32_t ConnectionType; uint64_t TransmitLinkSpeed, ReceiveLinkSpeed, Counters[18];
} MIB_IF_ROW2;
_Static_assert(sizeof(MIB_IF_ROW2) == 1352, "MIB_IF_ROW2 layout");
typedef struct { uint32_t NumEntries; MIB_IF_ROW2 Table[]; } MIB_IF_TABLE2;

/* IFTYPE from the Linux ARPHRD type: Ethernet 6, PPP 23, software loopback 24, tunnel 53, else other 1. */
static uint32_t ifType(const char *name)
{
    char path[64 + IF_NAMESIZE];
    int arphrd = 0;
    snprintf(path, sizeof path, "/sys/class/net/%s/type", name);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%d", &arphrd) != 1) arphrd = 0; fclose(f); }
    switch (arphrd) { case 1: return 6; case 512: return 23; case 772: return 24; case 65534: return 53; default: return 1; }
}

/* NET_LUID: NetLuidIndex in bits 24-47, IfType in bits 48-63. */
static uint64_t luidOf(uint32_t index, const char *name) { return (uint64_t)ifType(name) << 48 | (uint64_t)(index & 0xFFFFFF) << 24; }

DWORD ConvertInterfaceIndexToLuid(uint32_t interfaceIndex, uint64_t *interfaceLuid)
{
    char name[IF_NAMESIZE];
    if (!interfaceLuid) return 87; /* ERROR_INVALID_PARAMETER */
    *interfaceLuid = 0;
    if (!if_indextoname(interfaceIndex, name)) return 2; /* ERROR_FILE_NOT_FOUND */
    *interfaceLuid = luidOf(interfaceIndex, name);
    return 0;
}

DWORD GetIfTable2(MIB_IF_TABLE2 **table)
{
    struct if_nameindex *ifs = if_nameindex(), *i;
    size_t n = 0;
    if (!ifs) return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    for (i = ifs; i->if_index; i++) n++;
    MIB_IF_TABLE2 *t = calloc(1, sizeof *t + n * sizeof(MIB_IF_ROW2));
    for (i = ifs; i->if_index; i++) {
        MIB_IF_ROW2 *row = &t->Table[t->NumEntries++];
        row->InterfaceIndex = i->if_index;
        row->InterfaceLuid = luidOf(i->if_index, i->if_name);
        row->Type = ifType(i->if_name);
        for (int k = 0; i->if_name[k] && k < 256; k++) row->Alias[k] = (uint8_t)i->if_name[k];
    }
    if_freenameindex(ifs);
    *table = t;
    return 0;
}

void FreeMibTable(void *memory) { free(memory); }

/* ---- ntdll.dll ---- */

static uint32_t rol(uint32_t x, int n) { return x << n | x >> (32 - n); }

static void sha1(const uint8_t *msg, size_t len, uint8_t out[20])
{
    uint32_t h[5] = {0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0}, w[80];
    size_t total = (len + 72) & ~(size_t)63;
    uint8_t *p = calloc(total, 1);
    memcpy(p, msg, len);
    p[len] = 0x80;
    for (int i = 0; i < 8; i++) p[total - 1 - i] = (uint8_t)((uint64_t)len * 8 >> (8 * i));
    for (size_t b = 0; b < total; b += 64) {
        for (int i = 0; i < 80; i++)
            w[i] = i < 16 ? (uint32_t)p[b + 4 * i] << 24 | (uint32_t)p[b + 4 * i + 1] << 16 | (uint32_t)p[b + 4 * i + 2] << 8 | p[b + 4 * i + 3]
                          : rol(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
        uint32_t a = h[0], bb = h[1], c = h[2], d = h[3], e = h[4];
        for (int i = 0; i < 80; i++) {
            uint32_t f = i < 20 ? (bb & c) | (~bb & d) : i < 40 ? bb ^ c ^ d : i < 60 ? (bb & c) | (bb & d) | (c & d) : bb ^ c ^ d;
            uint32_t k = i < 20 ? 0x5A827999 : i < 40 ? 0x6ED9EBA1 : i < 60 ? 0x8F1BBCDC : 0xCA62C1D6;
            uint32_t t = rol(a, 5) + f + e + k + w[i];
            e = d; d = c; c = rol(bb, 30); bb = a; a = t;
        }
        h[0] += a; h[1] += bb; h[2] += c; h[3] += d; h[4] += e;
    }
    free(p);
    for (int i = 0; i < 20; i++) out[i] = (uint8_t)(h[i / 4] >> (24 - 8 * (i % 4)));
}

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } UNICODE_STRING;

/* Service SID S-1-5-80-x1..x5: the SHA-1 of the upper-cased UTF-16LE name as five sub-authorities. */
uint32_t RtlCreateServiceSid(const UNICODE_STRING *serviceName, uint8_t *sid, uint32_t *sidLength)
{
    static const uint8_t head[12] = {1, 6, 0, 0, 0, 0, 0, 5, 80, 0, 0, 0};
    if (*sidLength < 32) { *sidLength = 32; return 0xC0000023u; } /* STATUS_BUFFER_TOO_SMALL */
    size_t n = serviceName->Length / 2;
    uint8_t *upper = malloc(n * 2 + 1);
    for (size_t i = 0; i < n; i++) {
        uint16_t c = serviceName->Buffer[i];
        if (c >= 'a' && c <= 'z') c -= 32;
        upper[2 * i] = (uint8_t)c;
        upper[2 * i + 1] = (uint8_t)(c >> 8);
    }
    memcpy(sid, head, 12);
    sha1(upper, n * 2, sid + 12);
    free(upper);
    *sidLength = 32;
    return 0;
}
