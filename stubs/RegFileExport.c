/*
 * Stand-in for the product's export tool toolkit\RegFileExport.exe, over the hive reader of
 * regf.c. Usage: RegFileExport.exe "hive file" "output file" ["key"]. It writes the key and every
 * key below it (or the whole hive) as UTF-16 text with a BOM: a "[key]" line, one "name"=data line
 * a value, an empty line after each key. Data is REG_SZ as "text", DWORD and QWORD in signed decimal,
 * REG_BINARY as comma hex, any other type as hex(N): and its bytes.
 */
#include "regf.c"

static FILE *out;

static void put(const char *utf8)
{
    char *text = conv(NULL, NULL, "UTF-8", "UTF-16LE", utf8, strlen(utf8));
    size_t n = 0;
    while (text[n] || text[n + 1])
        n += 2;
    fwrite(text, 1, n, out);
    free(text);
}

static void export_key(hive *h, uint32_t key, const char *name);

static void export_sub(hive *h, uint32_t off, void *parent)
{
    char *sub = key_name(h, NULL, off, "UTF-8");
    char *name = malloc(strlen(parent) + strlen(sub) + 2);
    sprintf(name, "%s\\%s", (char *)parent, sub);
    export_key(h, off, name);
    free(name);
    free(sub);
}

static void export_key(hive *h, uint32_t key, const char *name)
{
    uint8_t *list;
    put("[");
    put(name);
    put("]\r\n");
    for (uint32_t i = 0, n = value_count(h, key, &list); i < n; i++) {
        uint8_t *v = vk(h, list, i, NULL);
        if (!v)
            continue;
        char *vname = name_of(h, NULL, v + 20, U16(v + 2), U16(v + 16) & 1, "UTF-8");
        char *text = value_text(h, NULL, v, "UTF-8", 1);
        int quoted = U32(v + 12) == 1;
        put(*vname ? "\"" : "@");
        put(vname);
        put(*vname ? "\"=" : "=");
        put(quoted ? "\"" : "");
        put(text);
        put(quoted ? "\"\r\n" : "\r\n");
        free(vname);
        free(text);
    }
    put("\r\n");
    each_subkey(h, key, export_sub, (void *)name);
}

/* A path with the Windows separators the callers give, on this host. */
static char *host_path(const char *path)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

int main(int argc, char **argv)
{
    if (argc < 3) {
        fprintf(stderr, "usage: RegFileExport.exe \"hive file\" \"output file\" [\"key\"]\n");
        return 2;
    }
    char *file = host_path(argv[1]);
    FILE *in = fopen(file, "rb");
    uint8_t *buf = NULL;
    long size = 0;
    if (in && fseek(in, 0, SEEK_END) == 0 && (size = ftell(in)) > 0) {
        buf = malloc(size);
        rewind(in);
        size = (long)fread(buf, 1, size, in);
    }
    if (in)
        fclose(in);
    hive *h = hive_from(buf, size);
    if (!h) {
        fprintf(stderr, "RegFileExport: %s is no hive\n", argv[1]);
        return 1;
    }
    out = fopen(host_path(argv[2]), "wb");
    if (!out)
        return 1;
    fwrite("\xFF\xFE", 1, 2, out);
    const char *base = strrchr(file, '/') ? strrchr(file, '/') + 1 : file;
    if (argc > 3) {
        /* HKEY_LOCAL_MACHINE\<HIVE> and HKEY_CURRENT_USER stand for the hive's root. */
        const char *path = argv[3];
        if (!strncasecmp(path, "HKEY_LOCAL_MACHINE", 18) || !strncasecmp(path, "HKEY_CURRENT_USER", 17))
            for (int skip = path[5] == 'L' ? 2 : 1; skip > 0; skip--)
                path = strchr(path, '\\') ? strchr(path, '\\') + 1 : "";
        uint32_t key = find_key(h, hive_root(h), path);
        if (nk(h, key))
            export_key(h, key, argv[3]);
    } else {
        char root[300];
        if (!strcasecmp(base, "NTUSER.DAT"))
            strcpy(root, "HKEY_CURRENT_USER");
        else
            snprintf(root, sizeof root, "HKEY_LOCAL_MACHINE\\%s", base);
        export_key(h, hive_root(h), root);
    }
    fclose(out);
    return 0;
}
