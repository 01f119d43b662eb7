/*
 * Stand-in for the product's native hive reader behind DORREVEX.DF.ExternalCore.RegeditDLL
 * (built as libRegeditDLL.so). It really reads Windows registry hive (regf) files: the hive is
 * read through the caller's read callback, every key record is listed, deleted ones from free
 * cells too, and keys, subkeys and values are handed out in the structures RegeditDLL declares.
 * Everything handed out for a hive is freed by RelaseKeyValueInfo or, at the latest, UnLoadRegFile.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint64_t FileId, ParentFileId, Size, OffsetSec; int16_t OffSet; uint8_t Attr; } FILE_RECOVERY_INFO;
typedef struct LINK_REG_NODE_KEY_INFO LINK_REG_NODE_KEY_INFO;
typedef struct LINK_REG_VALUE_KEY_INFO LINK_REG_VALUE_KEY_INFO;
typedef struct {
    uint32_t check_sum, last_hbin_offset;
    uint64_t mtm;
    uint32_t nks, vks;
    LINK_REG_NODE_KEY_INFO *plnk;
    LINK_REG_VALUE_KEY_INFO *plvk;
    uint32_t ver_major, ver_minor;
    char regf_name[64];
    uint32_t type, root;
} REGF_DATA_INFO;
typedef struct { uint32_t ino, pino; char *name; uint32_t attr, vk_cnts, atm; } REG_NODE_KEY_INFO;
struct LINK_REG_NODE_KEY_INFO { REG_NODE_KEY_INFO nki; LINK_REG_NODE_KEY_INFO *next; };
typedef struct { REG_NODE_KEY_INFO nki; LINK_REG_NODE_KEY_INFO *plnk; LINK_REG_VALUE_KEY_INFO *plvk; } REG_NODE_KEY_DATA_INFO;
typedef struct { char *name, *data; uint32_t attr, flag; } REG_VALUE_KEY_INFO;
struct LINK_REG_VALUE_KEY_INFO { REG_VALUE_KEY_INFO vki; LINK_REG_VALUE_KEY_INFO *next; };
typedef struct { uint64_t pos_cur, pos_end; } CALL_BACK_SCAN_REGF_INFO;
typedef struct { char adapter[64], mac_addr_logical[64], mac_addr_physical[64]; } NETWORK_CARD_MAC_INFO;

typedef uint32_t (*lpfn_fs_read_file)(intptr_t, FILE_RECOVERY_INFO *, uint64_t, uint32_t, void *);
typedef void (*lpfnScanRegfProgress)(CALL_BACK_SCAN_REGF_INFO *);
typedef void (*lpfnInsertNetworkMacInfoList)(NETWORK_CARD_MAC_INFO *, uint32_t);

/* Every allocation handed out carries a header naming the result it belongs to. */
typedef struct block { struct block *next; void *owner; } block;
typedef struct { uint8_t *buf; uint64_t size; block *blocks; } hive;

#define HBIN 0x1000u
#define U16(p) ((uint32_t)(p)[0] | (uint32_t)(p)[1] << 8)
#define U32(p) (U16(p) | U16((p) + 2) << 16)
#define U64(p) ((uint64_t)U32(p) | (uint64_t)U32((p) + 4) << 32)

static void *hnew(hive *h, void **owner, size_t n)
{
    block *b = calloc(1, sizeof(block) + n + 2);
    void *p = b + 1;
    if (!*owner)
        *owner = p;
    b->owner = *owner;
    b->next = h->blocks;
    h->blocks = b;
    return p;
}

/* The text of in (inlen bytes, in encoding from) in encoding to, NUL-terminated; handed out
   for the hive when owner is given, else to be freed by the caller. */
static char *conv(hive *h, void **owner, const char *from, const char *to, const void *in, size_t inlen)
{
    size_t cap = inlen * 4 + 4, left = cap - 4;
    char *out = owner ? hnew(h, owner, cap) : calloc(1, cap), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    while (inlen > 0 && iconv(cd, &i, &inlen, &o, &left) == (size_t)-1) {
        size_t skip = strstr(from, "16") ? 2 : 1;   /* a character the target can't hold */
        if (inlen < skip)
            break;
        i += skip, inlen -= skip, *o++ = '?', left--;
    }
    iconv_close(cd);
    return out;
}

static uint8_t *cell(hive *h, uint32_t off, int32_t *size)
{
    if (off == 0xFFFFFFFFu || (uint64_t)off + HBIN + 8 > h->size)
        return NULL;
    if (size)
        *size = (int32_t)U32(h->buf + HBIN + off);
    return h->buf + HBIN + off + 4;
}

static uint8_t *nk(hive *h, uint32_t off)
{
    uint8_t *d = cell(h, off, NULL);
    return d && d[0] == 'n' && d[1] == 'k' && HBIN + off + 80 + U16(d + 72) <= h->size ? d : NULL;
}

static uint32_t hive_root(hive *h) { return U32(h->buf + 0x24); }

/* A key's or value's name in the given encoding (names are Latin-1 or UTF-16 in the hive). */
static char *name_of(hive *h, void **owner, const uint8_t *name, uint32_t len, int compressed, const char *to)
{
    return conv(h, owner, compressed ? "ISO-8859-1" : "UTF-16LE", to, name, len);
}

static char *key_name(hive *h, void **owner, uint32_t off, const char *to)
{
    uint8_t *d = nk(h, off);
    return name_of(h, owner, d + 76, U16(d + 72), U16(d + 2) & 0x20, to);
}

typedef void (*each_fn)(hive *h, uint32_t off, void *ctx);

static void each_in_list(hive *h, uint32_t list, each_fn fn, void *ctx, int depth)
{
    uint8_t *d = cell(h, list, NULL);
    if (!d || depth > 2)
        return;
    uint32_t n = U16(d + 2), step = (d[0] == 'l' && (d[1] == 'f' || d[1] == 'h')) ? 8 : 4;
    if (HBIN + list + 8 + (uint64_t)n * step > h->size)
        return;
    for (uint32_t i = 0; i < n; i++) {
        uint32_t off = U32(d + 4 + i * step);
        if (d[0] == 'r' && d[1] == 'i')
            each_in_list(h, off, fn, ctx, depth + 1);
        else if (nk(h, off))
            fn(h, off, ctx);
    }
}

static void each_subkey(hive *h, uint32_t key, each_fn fn, void *ctx)
{
    uint8_t *d = nk(h, key);
    if (d && U32(d + 20) > 0)
        each_in_list(h, U32(d + 28), fn, ctx, 0);
}

/* Value records: vk cells listed in the key's value list. */
static uint32_t value_count(hive *h, uint32_t key, uint8_t **list)
{
    uint8_t *d = nk(h, key);
    uint32_t n = d ? U32(d + 36) : 0;
    *list = n ? cell(h, U32(d + 40), NULL) : NULL;
    return *list && HBIN + U32(d + 40) + 4 + (uint64_t)n * 4 <= h->size ? n : 0;
}

static uint8_t *vk(hive *h, uint8_t *list, uint32_t i, int32_t *size)
{
    uint8_t *v = cell(h, U32(list + i * 4), size);
    return v && v[0] == 'v' && v[1] == 'k' ? v : NULL;
}

/* A value's data. Data over 16344 bytes may stand in a big-data record (db): its segments are
   joined into *big, which the caller frees. */
static const uint8_t *value_data(hive *h, uint8_t *v, uint32_t *len, uint8_t **big)
{
    uint32_t size = U32(v + 4);
    *len = size & 0x7FFFFFFFu;
    *big = NULL;
    if (size & 0x80000000u) {
        if (*len > 4)
            *len = 4;
        return v + 8;
    }
    const uint8_t *d = cell(h, U32(v + 8), NULL);
    if (d && *len > 16344 && d[0] == 'd' && d[1] == 'b') {
        const uint8_t *list = cell(h, U32(d + 4), NULL);
        uint32_t have = 0, count = list && (uint64_t)(list - h->buf) + U16(d + 2) * 4u <= h->size ? U16(d + 2) : 0;
        *big = malloc(*len);
        for (uint32_t i = 0; i < count && have < *len; i++) {
            const uint8_t *seg = cell(h, U32(list + i * 4), NULL);
            uint32_t n = *len - have < 16344 ? *len - have : 16344;
            if (!seg || (uint64_t)(seg - h->buf) + n > h->size)
                break;
            memcpy(*big + have, seg, n);
            have += n;
        }
        *len = have;
        return *big;
    }
    if (!d || (uint64_t)(d - h->buf) + *len > h->size)
        *len = 0;
    return d;
}

/* A value's data as text: strings in the given encoding, DWORD and QWORD in signed decimal (as
   the registry API gives them on the running system), the rest as comma hex; hex_prefix puts "hex(N):" before the hex of types other than REG_BINARY. */
static char *value_text(hive *h, void **owner, uint8_t *v, const char *to, int hex_prefix)
{
    uint32_t len, type = U32(v + 12);
    uint8_t *big;
    const uint8_t *d = value_data(h, v, &len, &big);
    if (type == 1 || (type == 2 && !hex_prefix)) {
        uint32_t n = 0;
        while (n + 1 < len && (d[n] || d[n + 1]))
            n += 2;
        char *text = conv(h, owner, "UTF-16LE", to, d, n);
        free(big);
        return text;
    }
    char *out = owner ? hnew(h, owner, len * 3 + 32) : calloc(1, len * 3 + 32), *o = out;
    if (type == 4 && len == 4)
        sprintf(out, "%d", (int32_t)U32(d));
    else if (type == 11 && len == 8)
        sprintf(out, "%lld", (long long)U64(d));
    else {
        if (hex_prefix && type != 3)
            o += sprintf(o, "hex(%x):", type);
        for (uint32_t i = 0; i < len; i++)
            o += sprintf(o, i ? ",%02x" : "%02x", d[i]);
    }
    free(big);
    return out;
}

/* The subkey of key with the given UTF-8 name, compared without case; 0xFFFFFFFF if none. */
typedef struct { const char *name; uint32_t found; } find_ctx;

static void find_one(hive *h, uint32_t off, void *ctx)
{
    find_ctx *f = ctx;
    char *name = key_name(h, NULL, off, "UTF-8");
    if (f->found == 0xFFFFFFFFu && strcasecmp(name, f->name) == 0)
        f->found = off;
    free(name);
}

/* The key at a path of names separated by backslashes, below key. */
static uint32_t find_key(hive *h, uint32_t key, const char *path)
{
    char *copy = strdup(path), *save = NULL;
    for (char *seg = strtok_r(copy, "\\", &save); seg && key != 0xFFFFFFFFu; seg = strtok_r(NULL, "\\", &save)) {
        find_ctx f = { seg, 0xFFFFFFFFu };
        each_subkey(h, key, find_one, &f);
        key = f.found;
    }
    free(copy);
    return key;
}

static hive *hive_from(uint8_t *buf, uint64_t size)
{
    if (!buf || size < HBIN + 0x20 || memcmp(buf, "regf", 4) != 0) {
        free(buf);
        return NULL;
    }
    hive *h = calloc(1, sizeof(hive));
    h->buf = buf;
    h->size = size;
    return h;
}

/* ---- the library's exports ---- */

typedef struct { uint64_t ino; char path[4096]; } ino_ctx;

static int find_ino(int root, const char *dir, ino_ctx *c, int depth)
{
    int fd = openat(root, dir, O_RDONLY | O_DIRECTORY);
    DIR *d = fd < 0 ? NULL : fdopendir(fd);
    struct dirent *e;
    struct stat st;
    int found = 0;
    if (!d)
        return 0;
    while (!found && depth < 32 && (e = readdir(d))) {
        char sub[4096];
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        snprintf(sub, sizeof sub, "%s/%s", dir, e->d_name);
        if (fstatat(root, sub, &st, AT_SYMLINK_NOFOLLOW) != 0)
            continue;
        if (S_ISREG(st.st_mode) && st.st_ino == c->ino) {
            strcpy(c->path, sub);
            found = 1;
        } else if (S_ISDIR(st.st_mode))
            found = find_ino(root, sub, c, depth + 1);
    }
    closedir(d);
    return found;
}

/* Reads len bytes at offset of the partition's file that has the inode FileId. */
uint32_t ReadFile(intptr_t hPartition, FILE_RECOVERY_INFO *pfr, uint64_t offset, uint32_t len, void *buf)
{
    ino_ctx c = { pfr->FileId, "" };
    if (!find_ino((int)hPartition, ".", &c, 0))
        return 0;
    int fd = openat((int)hPartition, c.path, O_RDONLY);
    ssize_t n = fd < 0 ? -1 : pread(fd, buf, len, (off_t)offset);
    if (fd >= 0)
        close(fd);
    return n < 0 ? 0 : (uint32_t)n;
}

void *LoadRegFile(lpfn_fs_read_file readFile, intptr_t hPartition, FILE_RECOVERY_INFO *pfr)
{
    uint8_t *buf = malloc(pfr->Size + 1);
    if (readFile(hPartition, pfr, 0, (uint32_t)pfr->Size, buf) != pfr->Size) {
        free(buf);
        return NULL;
    }
    return hive_from(buf, pfr->Size);
}

static void fill_key(hive *h, void **owner, uint32_t off, int32_t size, REG_NODE_KEY_INFO *k)
{
    uint8_t *d = nk(h, off);
    k->ino = off;
    k->pino = U32(d + 16);
    k->name = key_name(h, owner, off, "GB2312");
    k->attr = size < 0 ? 1 : 0;
    k->vk_cnts = U32(d + 36);
    k->atm = (uint32_t)(U64(d + 4) / 10000000u - 11644473600ull);
}

static LINK_REG_NODE_KEY_INFO *link_key(hive *h, void **owner, LINK_REG_NODE_KEY_INFO **tail, uint32_t off)
{
    int32_t size;
    cell(h, off, &size);
    LINK_REG_NODE_KEY_INFO *l = hnew(h, owner, sizeof *l);
    fill_key(h, owner, off, size, &l->nki);
    if (*tail)
        (*tail)->next = l;
    *tail = l;
    return l;
}

/* Lists every key record of every hbin: the root first, then the others in file order. */
uint32_t AnalysisRegFile(hive *h, lpfnScanRegfProgress progress, REGF_DATA_INFO **info)
{
    void *owner = NULL;
    REGF_DATA_INFO *r;
    LINK_REG_NODE_KEY_INFO *tail = NULL;
    if (!h)
        return 1;
    r = hnew(h, &owner, sizeof *r);
    r->check_sum = U32(h->buf + 0x1FC);
    r->mtm = U64(h->buf + 0x0C);
    r->ver_major = U32(h->buf + 0x14);
    r->ver_minor = U32(h->buf + 0x18);
    r->type = U32(h->buf + 0x1C);
    r->root = hive_root(h);
    for (int i = 0; i < 31 && h->buf[0x30 + i * 2]; i++)
        r->regf_name[i] = (char)h->buf[0x30 + i * 2];
    r->plnk = nk(h, r->root) ? link_key(h, &owner, &tail, r->root) : NULL;
    for (uint64_t pos = HBIN; pos + 0x20 <= h->size && !memcmp(h->buf + pos, "hbin", 4);) {
        uint32_t hbin_size = U32(h->buf + pos + 8);
        if (hbin_size < 0x20)
            break;
        for (uint64_t c = pos + 0x20; c + 4 < pos + hbin_size && c + 4 < h->size;) {
            int32_t size = (int32_t)U32(h->buf + c);
            uint32_t abs_size = size < 0 ? (uint32_t)-size : (uint32_t)size;
            uint32_t off = (uint32_t)(c - HBIN);
            if (abs_size < 8)
                break;
            if (off != r->root && nk(h, off) && 80 + U16(h->buf + c + 4 + 72) <= abs_size) {
                link_key(h, &owner, &tail, off);
                r->nks++;
            }
            c += abs_size;
        }
        r->last_hbin_offset = (uint32_t)(pos - HBIN);
        pos += hbin_size;
        CALL_BACK_SCAN_REGF_INFO p = { pos < h->size ? pos : h->size, h->size };
        if (progress)
            progress(&p);
    }
    *info = r;
    return 0;
}

typedef struct { hive *h; void **owner; LINK_REG_NODE_KEY_INFO *tail; } list_ctx;

static void list_one(hive *h, uint32_t off, void *ctx)
{
    list_ctx *c = ctx;
    link_key(h, c->owner, &c->tail, off);
}

/* A key, its subkeys (the list starting with the key itself) and its values. */
uint32_t GetKeyValueInfo(hive *h, uint32_t ino, REG_NODE_KEY_DATA_INFO **out)
{
    void *owner = NULL;
    int32_t size;
    uint8_t *list;
    if (!h || !nk(h, ino))
        return 1;
    REG_NODE_KEY_DATA_INFO *r = hnew(h, &owner, sizeof *r);
    cell(h, ino, &size);
    fill_key(h, &owner, ino, size, &r->nki);
    list_ctx c = { h, &owner, NULL };
    r->plnk = link_key(h, &owner, &c.tail, ino);
    each_subkey(h, ino, list_one, &c);
    LINK_REG_VALUE_KEY_INFO *tail = NULL;
    for (uint32_t i = 0, n = value_count(h, ino, &list); i < n; i++) {
        uint8_t *v = vk(h, list, i, &size);
        if (!v)
            continue;
        LINK_REG_VALUE_KEY_INFO *l = hnew(h, &owner, sizeof *l);
        l->vki.name = name_of(h, &owner, v + 20, U16(v + 2), U16(v + 16) & 1, "GB2312");
        l->vki.data = value_text(h, &owner, v, "GB2312", 0);
        l->vki.attr = size < 0 ? 1 : 0;
        l->vki.flag = U32(v + 12);
        if (tail)
            tail->next = l;
        else
            r->plvk = l;
        tail = l;
    }
    *out = r;
    return 0;
}

/* The same by path: "HKLM\<HIVE>\a\b" or "HKCU\a\b". */
uint32_t GetKeyValueInfoByPath(hive *h, const char *path, REG_NODE_KEY_DATA_INFO **out)
{
    const char *rest = strchr(path, '\\');
    if (!h)
        return 1;
    if (rest && (!strncasecmp(path, "HKLM\\", 5) || !strncasecmp(path, "HKEY_LOCAL_MACHINE\\", 19)))
        rest = strchr(rest + 1, '\\');
    uint32_t key = rest ? find_key(h, hive_root(h), rest + 1) : hive_root(h);
    return key == 0xFFFFFFFFu ? 1 : GetKeyValueInfo(h, key, out);
}

void RelaseKeyValueInfo(hive *h, void **ptr)
{
    for (block **b = h ? &h->blocks : NULL; b && *b;) {
        if ((*b)->owner == *ptr) {
            block *gone = *b;
            *b = gone->next;
            free(gone);
        } else
            b = &(*b)->next;
    }
    *ptr = NULL;
}

void UnLoadRegFile(hive **h)
{
    if (!*h)
        return;
    while ((*h)->blocks) {
        block *b = (*h)->blocks;
        (*h)->blocks = b->next;
        free(b);
    }
    free((*h)->buf);
    free(*h);
    *h = NULL;
}

typedef struct { lpfnInsertNetworkMacInfoList cb; uint32_t records; } mac_ctx;

static void value_utf8(hive *h, uint32_t key, const char *name, char *out, size_t cap)
{
    uint8_t *list;
    for (uint32_t i = 0, n = value_count(h, key, &list); i < n; i++) {
        uint8_t *v = vk(h, list, i, NULL);
        char *vname = v ? name_of(h, NULL, v + 20, U16(v + 2), U16(v + 16) & 1, "UTF-8") : NULL;
        if (vname && !strcasecmp(vname, name)) {
            char *text = value_text(h, NULL, v, "UTF-8", 0);
            snprintf(out, cap, "%s", text);
            free(text);
        }
        free(vname);
    }
}

static void mac_one(hive *h, uint32_t off, void *ctx)
{
    mac_ctx *c = ctx;
    NETWORK_CARD_MAC_INFO info;
    memset(&info, 0, sizeof info);
    value_utf8(h, off, "NetCfgInstanceId", info.adapter, sizeof info.adapter);
    value_utf8(h, off, "NetworkAddress", info.mac_addr_logical, sizeof info.mac_addr_logical);
    if (info.adapter[0])
        c->cb(&info, ++c->records);
}

/* 32783: the network adapters of the SYSTEM hive, with the MAC address set by hand. A hive
   keeps no burnt-in address, so the physical one is empty. */
void RegditForensicTracks(hive *h, uint32_t type, lpfnInsertNetworkMacInfoList cb)
{
    mac_ctx c = { cb, 0 };
    if (!h || type != 32783)
        return;
    uint32_t key = find_key(h, hive_root(h), "ControlSet001\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
    if (key != 0xFFFFFFFFu)
        each_subkey(h, key, mac_one, &c);
}
