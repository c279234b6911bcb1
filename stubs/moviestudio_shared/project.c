/* Stand-in for the native engine moviestudio_shared.dll: settings, the engine's folders and
 * project files.
 * - Settings (Store/Load String, SystemString, Int) live in "settings.txt" in the user's engine
 *   folder: read at first use, written again on each store, so they last to the next start.
 * - Folders are real folders under the user's engine folder; the autosave, last-project and
 *   switch-to-expert projects are files in its "projects" folder.
 * - A project file is plain text: every object reachable from the items handed in (class, unique
 *   id, each stored value, its children by number; an object reached twice is written once),
 *   the numbers of the items, and the value store's XML. Loading builds new objects from it. */
#include "ms.h"
#include <inttypes.h>

extern int64_t g_nextId;

/* text escapes: UTF-8 with spaces, controls and '%' as %XX */
static void proj_put(FILE *f, const char *s)
{
    for (; *s; ++s) {
        unsigned char c = (unsigned char)*s;
        if (c <= ' ' || c == '%' || c == 0x7F) fprintf(f, "%%%02X", c); else fputc(c, f);
    }
}
static void proj_unescape(char *s)
{
    char *o = s; unsigned int c;
    for (; *s; ++s) {
        if (*s == '%' && s[1] && s[2] && sscanf(s + 1, "%2x", &c) == 1) { *o++ = (char)c; s += 2; }
        else *o++ = *s;
    }
    *o = 0;
}
static void proj_putw(FILE *f, const wch *s)
{
    size_t max = wlen(s) * 4 + 5; char *b = malloc(max);
    ms_utf8(s, b, max);
    proj_put(f, b);
    free(b);
}
/* the whole file as lines (the buffer is changed in place); NULL when it cannot be read */
static char *proj_line(char **p)
{
    char *l = *p, *e;
    if (!l || !*l) return NULL;
    e = strchr(l, '\n');
    if (e) { *e = 0; *p = e + 1; } else *p = l + strlen(l);
    if ((e = strchr(l, '\r'))) *e = 0;
    return l;
}
/* a file in the user's engine folder, opened by path */
static FILE *proj_open(const char *name, const char *mode)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", ms_userdir(), name);
    return ms_fopenpath(path, mode);
}

/* settings: kept in g_settings under "u:", "s:" and "i:" and the name; d != 0 marks a stored value */
static void proj_settings(void)
{
    static int read; char *all, *p, *l;
    if (read) return;
    read = 1;
    if (!(p = all = ms_readall(proj_open("settings.txt", "rb")))) return;
    while ((l = proj_line(&p))) {
        char kind[4], key[128], *v; Prop *q;
        if (sscanf(l, "%3s %120s", kind, key) != 2 || strlen(kind) != 1) continue;
        v = strchr(strchr(l, ' ') + 1, ' ');
        v = v ? v + 1 : l + strlen(l);
        proj_unescape(key);
        memmove(key + 2, key, strlen(key) + 1); key[0] = kind[0]; key[1] = ':';
        q = prop(&g_settings, key);
        proj_unescape(v);
        if (kind[0] == 'i') q->i = strtoll(v, NULL, 10); else setcstr(q, v);
        q->d = 1;
    }
    free(all);
}
static void proj_storeSettings(void)
{
    Prop *p; FILE *f = proj_open("settings.txt", "wb");
    if (!f) return;
    for (p = g_settings.props; p; p = p->next) {
        if (!p->d || !strchr("usi", p->key[0]) || p->key[1] != ':') continue;
        fprintf(f, "%c ", p->key[0]); proj_put(f, p->key + 2); fputc(' ', f);
        if (p->key[0] == 'i') fprintf(f, "%" PRId64, p->i); else proj_putw(f, p->s);
        fputc('\n', f);
    }
    fclose(f);
}
static Prop *proj_setting(const char *kind, const wch *name)
{
    char k[128];
    proj_settings();
    strcpy(k, kind); narrow(name, k + 2, sizeof k - 2);
    return prop(&g_settings, k);
}
static const wch *proj_load(const char *kind, const wch *name, const wch *def)
{
    Prop *p = proj_setting(kind, name);
    if (!p->d) setstr(p, def);
    return str(p);
}
static void proj_store(const char *kind, const wch *name, const wch *v) { Prop *p = proj_setting(kind, name); setstr(p, v); p->d = 1; proj_storeSettings(); }
void moviestudio_StoreString(const wch *name, const wch *v) { proj_store("u:", name, v); }
const wch *moviestudio_LoadString(const wch *name, const wch *def) { return proj_load("u:", name, def); }
void moviestudio_StoreSystemString(const wch *name, const wch *v) { proj_store("s:", name, v); }
const wch *moviestudio_LoadSystemString(const wch *name, const wch *def) { return proj_load("s:", name, def); }
const wch *moviestudio_LoadStaticString(const wch *name, const wch *def) { return def ? def : g_empty; }
void moviestudio_StoreInt(const wch *name, int32_t v) { Prop *p = proj_setting("i:", name); p->i = v; p->d = 1; proj_storeSettings(); }
int32_t moviestudio_LoadInt(const wch *name, int32_t def) { Prop *p = proj_setting("i:", name); return p->d ? (int32_t)p->i : def; }

/* folders (themes: see the themes file; profiles: see the profiles file) */
static const wch *proj_file(const char *key, const char *name)
{
    char path[4096], tail[256];
    snprintf(path, sizeof path, "%s/projects", ms_userdir());
    ms_mkdirs(path);
    snprintf(tail, sizeof tail, "/%s", name);
    return ms_fileuri(prop(&g_settings, key), path, tail);
}
const wch *moviestudio_getTempFolderURI(void)
{
    Prop *p = prop(&g_settings, "<temp>");
    return wlen(p->s) ? p->s : ms_folderuri(prop(&g_settings, "<tempdefault>"), ms_userdir(), "temp");
}
const wch *moviestudio_setTempFolderURI(const wch *uri) { setstr(prop(&g_settings, "<temp>"), uri); return moviestudio_getTempFolderURI(); }
const wch *moviestudio_getVideoCacheFolderBaseURI(void) { return ms_folderuri(prop(&g_settings, "<videocache>"), ms_userdir(), "videocache"); }
const wch *moviestudio_getPreviewSkinURI(void) { return ms_folderuri(prop(&g_settings, "<skin>"), ms_userdir(), "previewskin"); }
const wch *moviestudio_getAutosaveURI(void) { return proj_file("<autosave>", "autosave.msproj"); }
const wch *moviestudio_getSwitchToExpertUri(void) { return proj_file("<switchtoexpert>", "switchtoexpert.msproj"); }
const wch *moviestudio_getLastProjectURI(void) { return proj_file("<lastproject>", "lastproject.msproj"); }

/* project files:
 *   msproject 1
 *   objects N
 *   obj NUMBER CLASS UID            then its values and children:
 *   d KEY BITS | i KEY INT | s KEY TEXT | b KEY HEX | kid NUMBER
 *   items N                         then "item NUMBER" for each item in order
 *   valuestore XML */
static int proj_index(Obj ***all, int *n, int *cap, Obj *o)
{
    int i;
    for (i = 0; i < *n; ++i) if ((*all)[i] == o) return i;
    if (*n == *cap) *all = realloc(*all, (*cap = *cap ? *cap * 2 : 64) * sizeof(Obj *));
    (*all)[*n] = o;
    return (*n)++;
}
int32_t moviestudio_saveProjectToURI(const wch *uri, Obj **items, int32_t count, const wch *xml, int32_t logMode)
{
    Obj **all = NULL; int n = 0, cap = 0, i, k, failed; FILE *f;
    (void)logMode;
    if (count < 0 || (count && !items)) return MS_PARAMETERS;
    for (i = 0; i < count; ++i) if (!items[i]) return MS_PARAMETERS;
    if (!(f = ms_fopen(uri, "wb"))) return MS_ERROR;
    for (i = 0; i < count; ++i) proj_index(&all, &n, &cap, items[i]);
    for (i = 0; i < n; ++i) for (k = 0; k < all[i]->nkids; ++k) proj_index(&all, &n, &cap, all[i]->kids[k]);
    fprintf(f, "msproject 1\nobjects %d\n", n);
    for (i = 0; i < n; ++i) {
        Obj *o = all[i]; Prop *p;
        fprintf(f, "obj %d ", i); proj_put(f, o->cls); fprintf(f, " %" PRId64 "\n", o->uid);
        for (p = o->props; p; p = p->next) {
            int b = (int)sizeof p->blob;
            if (p->d != 0) { uint64_t u; memcpy(&u, &p->d, sizeof u); fputs("d ", f); proj_put(f, p->key); fprintf(f, " %016" PRIx64 "\n", u); }
            if (p->i) { fputs("i ", f); proj_put(f, p->key); fprintf(f, " %" PRId64 "\n", p->i); }
            if (p->s) { fputs("s ", f); proj_put(f, p->key); fputc(' ', f); proj_putw(f, p->s); fputc('\n', f); }
            while (b > 0 && !p->blob[b - 1]) --b;
            if (b) { fputs("b ", f); proj_put(f, p->key); fputc(' ', f); for (k = 0; k < b; ++k) fprintf(f, "%02x", p->blob[k]); fputc('\n', f); }
        }
        for (k = 0; k < o->nkids; ++k) fprintf(f, "kid %d\n", proj_index(&all, &n, &cap, o->kids[k]));
    }
    fprintf(f, "items %d\n", (int)count);
    for (i = 0; i < count; ++i) fprintf(f, "item %d\n", proj_index(&all, &n, &cap, items[i]));
    fputs("valuestore ", f); proj_putw(f, xml); fputc('\n', f);
    failed = ferror(f);
    if (fclose(f) || failed) failed = 1;
    free(all);
    return failed ? MS_ERROR : MS_OK;
}

/* the value store of the last load: kept until the next load, as the caller reads it after the call */
static Prop proj_valuestore;
int32_t moviestudio_loadProjectFromURI(const wch *uri, Obj ***pItems, int32_t *pCount, const wch **pXml, int32_t logMode)
{
    char *all, *p, *l; Obj **objs = NULL, *cur = NULL, **items = NULL; int nobjs = -1, nitems = -1, got = 0, ok = 1, i;
    (void)logMode;
    if (!pItems || !pCount || !pXml) return MS_PARAMETERS;
    if (!(p = all = ms_readall(ms_fopen(uri, "rb")))) return MS_ERROR;
    if (!(l = proj_line(&p)) || strcmp(l, "msproject 1")) { free(all); return MS_ERROR; }
    setcstr(&proj_valuestore, "");
    while (ok && (l = proj_line(&p))) {
        char key[128], *v = strchr(l, ' '); int num; int64_t n64;
        v = v ? v + 1 : l + strlen(l);
        if (sscanf(l, "objects %d", &num) == 1 && nobjs < 0 && num >= 0) {
            objs = calloc((size_t)num + 1, sizeof(Obj *)); nobjs = num;
            for (i = 0; i < num; ++i) objs[i] = calloc(1, sizeof(Obj));
        }
        else if (sscanf(l, "obj %d %63s %" SCNd64, &num, key, &n64) == 3) {
            if (!(ok = num >= 0 && num < nobjs)) break;
            cur = objs[num]; proj_unescape(key); strcpy(cur->cls, key); cur->uid = n64;
            if (n64 >= g_nextId) g_nextId = n64 + 1;
        }
        else if (sscanf(l, "kid %d", &num) == 1) { if ((ok = cur && num >= 0 && num < nobjs)) addkid(cur, objs[num]); }
        else if (sscanf(l, "items %d", &num) == 1 && nitems < 0 && num >= 0) { items = calloc((size_t)num + 1, sizeof(Obj *)); nitems = num; }
        else if (sscanf(l, "item %d", &num) == 1) { if ((ok = items && got < nitems && num >= 0 && num < nobjs)) items[got++] = objs[num]; }
        else if (!strncmp(l, "valuestore ", 11) || !strcmp(l, "valuestore")) { proj_unescape(v); setcstr(&proj_valuestore, v); }
        else if (l[0] && l[1] == ' ' && strchr("disb", l[0]) && cur && sscanf(l + 2, "%127s", key) == 1) {
            Prop *q; char *val = strchr(l + 2, ' ');
            val = val ? val + 1 : l + strlen(l);
            proj_unescape(key); q = prop(cur, key);
            if (l[0] == 'd') { uint64_t u = strtoull(val, NULL, 16); memcpy(&q->d, &u, sizeof u); }
            else if (l[0] == 'i') q->i = strtoll(val, NULL, 10);
            else if (l[0] == 's') { proj_unescape(val); setcstr(q, val); }
            else for (i = 0; i < (int)sizeof q->blob && val[2 * i] && val[2 * i + 1]; ++i) { unsigned int c; sscanf(val + 2 * i, "%2x", &c); q->blob[i] = (unsigned char)c; }
        }
        else ok = !l[0];
    }
    free(all);
    ok = ok && nobjs >= 0 && nitems >= 0 && got == nitems;
    for (i = 0; ok && i < nobjs; ++i) ok = objs[i]->cls[0] != 0;
    free(objs);
    if (!ok) { free(items); return MS_ERROR; }
    *pItems = items; *pCount = nitems; *pXml = proj_valuestore.s;
    return MS_OK;
}
int32_t moviestudio_loadProjectFromURIFreeResultItemDataArray(Obj ***pItems)
{
    if (!pItems) return MS_PARAMETERS;
    free(*pItems); *pItems = NULL;
    return MS_OK;
}
