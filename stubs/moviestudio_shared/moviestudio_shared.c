/* Stand-in for the native engine moviestudio_shared.dll (built as libmoviestudio_shared.so).
 * Objects are handles holding a class name, a unique id, named values and a list of child
 * objects; getters return what setters stored. No pictures, sound or encoding. Edition
 * features are all off. Strings are UTF-16, as the wrappers marshal them (LPWStr). */
#define _GNU_SOURCE
#include "ms.h"
#include <inttypes.h>
#include <sys/stat.h>
#ifdef _WIN32
#include <windows.h>
#include <direct.h>
#else
#include <dlfcn.h>
#endif

int64_t g_nextId = 1;   /* the next unique id; project.c moves it past the ids it loads */
Obj g_settings;
wch g_empty[1];

size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) ++n; return n; }
wch *wdup(const wch *s) { size_t n = wlen(s); wch *r = calloc(n + 1, sizeof(wch)); if (s) memcpy(r, s, n * sizeof(wch)); return r; }
void narrow(const wch *s, char *out, size_t max) { size_t i = 0; for (; s && s[i] && i + 1 < max; ++i) out[i] = (char)s[i]; out[i] = 0; }

Prop *findprop(Obj *o, const char *key)
{
    Prop *p;
    for (p = o ? o->props : NULL; p; p = p->next) if (!strcmp(p->key, key)) return p;
    return NULL;
}
Prop *prop(Obj *o, const char *key)
{
    Prop *p = findprop(o, key);
    if (p) return p;
    p = calloc(1, sizeof(Prop));
    strncpy(p->key, key, sizeof(p->key) - 1);
    p->next = o->props; o->props = p;
    return p;
}
Prop *wprop(Obj *o, const wch *name) { char k[128]; narrow(name, k, sizeof k); return prop(o, k); }
wch *str(Prop *p) { return p->s ? p->s : g_empty; }
void setstr(Prop *p, const wch *s) { wch *old = p->s; p->s = wdup(s); free(old); }
const wch *setcstr(Prop *p, const char *utf8)
{
    const unsigned char *c = (const unsigned char *)utf8; size_t n = 0;
    wch *w = calloc(strlen(utf8) * 2 + 1, sizeof(wch));
    while (*c) {
        uint32_t u = *c++; int more = u >= 0xF0 ? 3 : u >= 0xE0 ? 2 : u >= 0xC0 ? 1 : 0;
        if (more) u &= 0x3F >> more;
        while (more-- && (*c & 0xC0) == 0x80) u = (u << 6) | (*c++ & 0x3F);
        if (u >= 0x10000) { u -= 0x10000; w[n++] = (wch)(0xD800 + (u >> 10)); u = 0xDC00 + (u & 0x3FF); }
        w[n++] = (wch)u;
    }
    free(p->s); p->s = w;
    return w;
}

Obj *newobj(const char *cls) { Obj *o = calloc(1, sizeof(Obj)); strncpy(o->cls, cls, sizeof(o->cls) - 1); o->uid = g_nextId++; return o; }
Obj *cloneobj(const Obj *src)
{
    Obj *o = calloc(1, sizeof(Obj)); Prop *p; int i;
    memcpy(o->cls, src->cls, sizeof o->cls); o->uid = src->uid;
    for (p = src->props; p; p = p->next) { Prop *q = prop(o, p->key); q->d = p->d; q->i = p->i; memcpy(q->blob, p->blob, sizeof q->blob); if (p->s) q->s = wdup(p->s); }
    for (i = 0; i < src->nkids; ++i) addkid(o, cloneobj(src->kids[i]));
    return o;
}
void addkid(Obj *o, Obj *k)
{
    if (o->nkids == o->cap) { o->cap = o->cap ? o->cap * 2 : 8; o->kids = realloc(o->kids, o->cap * sizeof(Obj *)); }
    o->kids[o->nkids++] = k;
}
void removekid(Obj *o, int i) { if (i < 0 || i >= o->nkids) return; memmove(o->kids + i, o->kids + i + 1, (o->nkids - i - 1) * sizeof(Obj *)); --o->nkids; }
Obj *kid(Obj *o, int i) { return (i >= 0 && i < o->nkids) ? o->kids[i] : NULL; }
Obj *ms_child(Obj *o, const char *cls, int i)
{
    int k;
    for (k = 0; o && k < o->nkids; ++k) if (!strcmp(o->kids[k]->cls, cls) && i-- == 0) return o->kids[k];
    return NULL;
}
int32_t ms_count(Obj *o, const char *cls) { int k, n = 0; for (k = 0; o && k < o->nkids; ++k) n += !strcmp(o->kids[k]->cls, cls); return n; }
const wch *ms_text(Obj *o, const char *key) { Prop *p = findprop(o, key); return p ? str(p) : g_empty; }
double ms_num(Obj *o, const char *key) { Prop *p = findprop(o, key); return p ? p->d : 0; }

/* files */
size_t ms_utf8(const wch *s, char *out, size_t max)
{
    size_t n = 0;
    for (; s && *s && n + 4 < max; ++s) {
        uint32_t u = *s;
        if (u >= 0xD800 && u < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { u = 0x10000 + ((u - 0xD800) << 10) + (s[1] - 0xDC00); ++s; }
        if (u < 0x80) out[n++] = (char)u;
        else if (u < 0x800) { out[n++] = (char)(0xC0 | u >> 6); out[n++] = (char)(0x80 | (u & 0x3F)); }
        else if (u < 0x10000) { out[n++] = (char)(0xE0 | u >> 12); out[n++] = (char)(0x80 | ((u >> 6) & 0x3F)); out[n++] = (char)(0x80 | (u & 0x3F)); }
        else { out[n++] = (char)(0xF0 | u >> 18); out[n++] = (char)(0x80 | ((u >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((u >> 6) & 0x3F)); out[n++] = (char)(0x80 | (u & 0x3F)); }
    }
    out[n] = 0;
    return n;
}
int32_t ms_word(Obj *o, const char *key, const char *const *words)
{
    char t[64]; int32_t i;
    ms_utf8(ms_text(o, key), t, sizeof t);
    for (i = 0; words[i]; ++i) if (!strcmp(words[i], t)) return i;
    return 0;
}
int ms_path(const wch *uri, char *out, size_t max)
{
    char u[4096]; const char *p = u; char *h;
    ms_utf8(uri, u, sizeof u);
    if ((h = strchr(u, '#'))) *h = 0;
    if (strncmp(u, "file://", 7)) { out[0] = 0; return 0; }
    p += 7;
    if (p[0] == '/' && p[1] && p[2] == ':') ++p;   /* file:///C:/x gives C:/x */
    else if (p[0] != '/') p -= 2;                  /* file://server/share gives //server/share */
    snprintf(out, max, "%s", p);
    return 1;
}
FILE *ms_fopenpath(const char *path, const char *mode)
{
#ifdef _WIN32
    wchar_t wp[4096], wm[8]; MultiByteToWideChar(CP_UTF8, 0, path, -1, wp, 4096); MultiByteToWideChar(CP_UTF8, 0, mode, -1, wm, 8);
    return _wfopen(wp, wm);
#else
    return fopen(path, mode);
#endif
}
void ms_remove(const char *path)
{
#ifdef _WIN32
    wchar_t wp[4096]; MultiByteToWideChar(CP_UTF8, 0, path, -1, wp, 4096); _wremove(wp);
#else
    remove(path);
#endif
}
FILE *ms_fopen(const wch *uri, const char *mode)
{
    char path[4096];
    return ms_path(uri, path, sizeof path) ? ms_fopenpath(path, mode) : NULL;
}
char *ms_readall(FILE *f)
{
    size_t n = 0, cap = 1 << 16, got; char *b;
    if (!f) return NULL;
    b = malloc(cap);
    while ((got = fread(b + n, 1, cap - n - 1, f)) > 0) { n += got; if (n + 1 == cap) b = realloc(b, cap *= 2); }
    fclose(f);
    b[n] = 0;
    return b;
}
/* the number a text starts with ("-12.5"), read the same in every locale */
static double xmlnum(const char *s)
{
    double v = 0, f = 1; int neg;
    if ((neg = (*s == '-'))) ++s;
    for (; *s >= '0' && *s <= '9'; ++s) v = v * 10 + (*s - '0');
    if (*s == '.') for (++s; *s >= '0' && *s <= '9'; ++s) v += (*s - '0') * (f /= 10);
    return neg ? -v : v;
}
/* XML: each element an object of its name, its attributes values (text, and the number it reads as),
 * its child elements children that know their parent ("<parent>") */
Obj *ms_xml(FILE *f)
{
    Obj *stack[32], *root = NULL; int depth = 0; char *text = ms_readall(f), *c = text;
    while (c && (c = strchr(c, '<'))) {
        char name[64], key[128], *val; const char *end; size_t n; Obj *e;
        if (!strncmp(c, "<!--", 4)) { if (!(c = strstr(c, "-->"))) break; c += 3; continue; }
        if (c[1] == '?' || c[1] == '!' || c[1] == '/') {
            if (c[1] == '/' && depth) --depth;
            if (!(c = strchr(c, '>'))) break;
            ++c; continue;
        }
        if (!depth && root) break;
        n = strcspn(++c, " \t\r\n/>"); if (n >= sizeof name) n = sizeof name - 1;
        memcpy(name, c, n); name[n] = 0; c += strcspn(c, " \t\r\n/>");
        e = newobj(name);
        if (depth) { prop(e, "<parent>")->i = (intptr_t)stack[depth - 1]; addkid(stack[depth - 1], e); } else root = e;
        for (;;) {
            c += strspn(c, " \t\r\n");
            if (*c == '/' || *c == '>' || !*c) break;
            n = strcspn(c, "= \t\r\n/>"); if (n >= sizeof key) n = sizeof key - 1;
            memcpy(key, c, n); key[n] = 0; c += strcspn(c, "= \t\r\n/>"); c += strspn(c, " \t\r\n");
            if (*c != '=') continue;
            c += 1 + strspn(c + 1, " \t\r\n");
            if ((*c != '"' && *c != '\'') || !(end = strchr(c + 1, *c))) break;
            val = calloc((size_t)(end - c), 1);
            for (++c, n = 0; c < end; ++c) {   /* the five XML entities */
                static const char *const ent[] = { "&amp;&", "&lt;<", "&gt;>", "&quot;\"", "&apos;'" }; int k;
                for (k = 0; k < 5; ++k) { size_t l = strlen(ent[k]) - 1; if (!strncmp(c, ent[k], l)) { val[n++] = ent[k][l]; c += l - 1; break; } }
                if (k == 5) val[n++] = *c;
            }
            ++c;
            { Prop *p = prop(e, key); setcstr(p, val); p->d = xmlnum(val); p->i = (int64_t)p->d; }
            free(val);
        }
        if (*c == '>' && depth < 32) stack[depth++] = e;
        if (!(c = strchr(c, '>'))) break;
        ++c;
    }
    free(text);
    return root;
}
Obj *ms_xmlroot(FILE *f, const char *root) { Obj *o = ms_xml(f); return (o && !strcmp(o->cls, root)) ? o : NULL; }
/* a UTF-8 path: whether it exists, and making one folder */
static int exists(const char *p)
{
#ifdef _WIN32
    wchar_t w[4096]; MultiByteToWideChar(CP_UTF8, 0, p, -1, w, 4096);
    return GetFileAttributesW(w) != INVALID_FILE_ATTRIBUTES;
#else
    struct stat st; return !stat(p, &st);
#endif
}
static void makedir(const char *p)
{
#ifdef _WIN32
    wchar_t w[4096]; MultiByteToWideChar(CP_UTF8, 0, p, -1, w, 4096);
    CreateDirectoryW(w, NULL);
#else
    mkdir(p, 0755);
#endif
}
int ms_mkdirs(const char *path)
{
    char p[4096]; char *c;
    snprintf(p, sizeof p, "%s", path);
    for (c = p + 1; ; ++c) {
        if (*c == '/' || *c == '\\' || !*c) {
            char end = *c; *c = 0;
            if (!exists(p) && !(c == p + 2 && p[1] == ':'))
                makedir(p);
            if (!(*c = end)) break;
        }
    }
    return exists(p) ? 0 : -1;
}
const char *ms_libdir(void)
{
    static char dir[4096]; char *s;
    if (dir[0]) return dir;
#ifdef _WIN32
    {
        HMODULE m; wchar_t w[4096];
        GetModuleHandleExW(GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, (LPCWSTR)(void *)ms_libdir, &m);
        GetModuleFileNameW(m, w, 4096);
        WideCharToMultiByte(CP_UTF8, 0, w, -1, dir, sizeof dir, NULL, NULL);
        for (s = dir; *s; ++s) if (*s == '\\') *s = '/';
    }
#else
    {
        Dl_info info;
        if (dladdr((void *)ms_libdir, &info) && info.dli_fname) snprintf(dir, sizeof dir, "%s", info.dli_fname);
    }
#endif
    if ((s = strrchr(dir, '/'))) *s = 0; else strcpy(dir, ".");
    return dir;
}
const char *ms_userdir(void)
{
    static char dir[4096]; const char *base; char *s;
    if (dir[0]) return dir;
#ifdef _WIN32
    {
        const wchar_t *w = _wgetenv(L"APPDATA"); char b[4096] = ".";
        if (w) WideCharToMultiByte(CP_UTF8, 0, w, -1, b, sizeof b, NULL, NULL);
        (void)base;
        snprintf(dir, sizeof dir, "%s/MovieStudio", b);
    }
    for (s = dir; *s; ++s) if (*s == '\\') *s = '/';
#else
    (void)s;
    if ((base = getenv("XDG_CONFIG_HOME")) && *base) snprintf(dir, sizeof dir, "%s/MovieStudio", base);
    else snprintf(dir, sizeof dir, "%s/.config/MovieStudio", (base = getenv("HOME")) ? base : ".");
#endif
    ms_mkdirs(dir);
    return dir;
}
const wch *ms_fileuri(Prop *p, const char *path, const char *tail)
{
    char uri[4200];
    snprintf(uri, sizeof uri, "file://%s%s%s", path[0] == '/' ? "" : "/", path, tail);
    return setcstr(p, uri);
}
const wch *ms_folderuri(Prop *p, const char *dir, const char *sub)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, sub);
    ms_mkdirs(path);
    return ms_fileuri(p, path, path[strlen(path) - 1] == '/' ? "" : "/");
}

/* XmlSerializable */
const wch *moviestudio_XmlSerializable_getClassName(Obj *o) { return setcstr(prop(o, "<class>"), o->cls); }
Obj *moviestudio_XmlSerializable_createClass(const wch *name)
{
    char c[64]; Obj *o; narrow(name, c, sizeof c); o = newobj(c);
    /* a new Ken Burns effect starts and ends on the whole picture (0,0 to 1,1) */
    if (!strcmp(c, "CKenBurnsVideoEffect")) { Rect r = { 0, 0, 1, 1 }; memcpy(prop(o, "StartRect")->blob, &r, sizeof r); memcpy(prop(o, "EndRect")->blob, &r, sizeof r); }
    return o;
}
Obj *moviestudio_XmlSerializable_clone(Obj *o) { return cloneobj(o); }
int32_t moviestudio_XmlSerializable_compare(Obj *a, Obj *b)
{
    Prop *p; int i, c = strcmp(a->cls, b->cls);
    if (c) return c < 0 ? -1 : 1;
    for (p = a->props; p; p = p->next) prop(b, p->key);
    for (p = b->props; p; p = p->next) prop(a, p->key);
    for (p = a->props; p; p = p->next) {
        Prop *q = prop(b, p->key);
        if (p->key[0] == '<') continue;
        if (p->d != q->d) return p->d < q->d ? -1 : 1;
        if (p->i != q->i) return p->i < q->i ? -1 : 1;
        if ((c = memcmp(p->blob, q->blob, sizeof p->blob))) return c < 0 ? -1 : 1;
        if (wlen(p->s) != wlen(q->s) || memcmp(str(p), str(q), wlen(p->s) * sizeof(wch))) return 1;
    }
    if (a->nkids != b->nkids) return a->nkids < b->nkids ? -1 : 1;
    for (i = 0; i < a->nkids; ++i) if ((c = moviestudio_XmlSerializable_compare(a->kids[i], b->kids[i]))) return c;
    return 0;
}

/* items */
DBL(CItemData, StartTime) DBL(CItemData, Duration) INT(CItemData, SortIndex) BOOL(CItemData, Enabled)
int64_t moviestudio_CItemData_getUniqueId(Obj *o) { return o->uid; }
Obj *moviestudio_CItemData_generateNewUniqueId(Obj *o) { o->uid = g_nextId++; return o; }
const wch *moviestudio_CItemData_getUniqueIdAsString(Obj *o) { char b[32]; snprintf(b, sizeof b, "%" PRId64, o->uid); return setcstr(prop(o, "<uid>"), b); }
int64_t moviestudio_IReferenceItemData_getReferenceId(Obj *o) { return prop(o, "ReferenceId")->i; }
void moviestudio_IReferenceItemData_setReferenceId(Obj *o, int64_t v) { prop(o, "ReferenceId")->i = v; }

void moviestudio_CVideoItemData_Init(Obj *o, const wch *uri, double fDur) { setstr(prop(o, "URI"), uri); prop(o, "SourceDuration")->d = fDur; }
const wch *moviestudio_CVideoItemData_getURI(Obj *o) { return str(prop(o, "URI")); }
double moviestudio_CVideoItemData_getVideoSourceDuration(Obj *o) { return prop(o, "SourceDuration")->d; }
DBL(CVideoItemData, VideoStartTime) INT(CVideoItemData, ForcedPixelAspectNum) INT(CVideoItemData, ForcedPixelAspectDen)
void moviestudio_CAudioItemData_Init(Obj *o, const wch *uri, double fDur) { setstr(prop(o, "URI"), uri); prop(o, "SourceDuration")->d = fDur; }
const wch *moviestudio_CAudioItemData_getURI(Obj *o) { return str(prop(o, "URI")); }
double moviestudio_CAudioItemData_getAudioSourceDuration(Obj *o) { return prop(o, "SourceDuration")->d; }
DBL(CAudioItemData, AudioStartTime) KIDS(CAudioItemData, Effect)
STR(CPictureItemData, URI) STR(CThemeItemData, URI) DBL(CThemeItemData, MinimumDuration) STR(CTransitionItemData, URI)
STR(CTextItemData, Text) STR(CTextItemData, FontFamily) INT(CTextItemData, FontStyles) INT(CTextItemData, FontSize)
INT(CTextItemData, Effect) BLOB(CTextItemData, TargetRect, Rect) BLOB(CTextItemData, ContentAlign, Align) BLOB(CTextItemData, FontColor, Color)

/* effects */
DBL(CVideoSpeedEffect, SpeedFactor) DBL(CVideoSharpenEffect, Sharpness) STR(CSimpleShaderEffect, URI)
BLOB(CKenBurnsVideoEffect, StartRect, Rect) BLOB(CKenBurnsVideoEffect, EndRect, Rect)
BLOB(CKenBurnsVideoEffect, BackgroundColor, Color) BOOL(CKenBurnsVideoEffect, ShadowEnabled)
int32_t moviestudio_CVideoEffectItemData_hasEffect(Obj *o) { return o->nkids > 0; }
Obj *moviestudio_CVideoEffectItemData_getEffect(Obj *o) { return kid(o, 0); }
void moviestudio_CVideoEffectItemData_setEffect(Obj *o, Obj *e) { o->nkids = 0; addkid(o, e); }
void moviestudio_CVideoEffectItemData_removeEffect(Obj *o) { o->nkids = 0; }

/* engine and application start */
int32_t moviestudio_init(void) { return MS_OK; }
int32_t moviestudio_initGUI(const wch *app, const wch *prod, const wch *ver, int32_t beta, const wch *reg, const wch *lang) { setstr(prop(&g_settings, "<lang>"), lang); return MS_OK; }
int32_t moviestudio_deinit(void) { return MS_OK; }
int32_t moviestudio_onWindowShown(void *hwnd) { return MS_OK; }
int32_t moviestudio_onBeforeStartup(int32_t bTrace) { return MS_OK; }
int32_t moviestudio_onAddProxyLogManager(void *p) { return MS_OK; }
int32_t moviestudio_onRemoveProxyLogManager(void *p) { return MS_OK; }
void moviestudio_setCurrentLanguage(const wch *lang) { setstr(prop(&g_settings, "<lang>"), lang); }
void moviestudio_addslavelogs(void) { }
void moviestudio_DoAnalytics(const wch *module) { }
int32_t moviestudio_ShowHelp(void *hwnd, const wch *lang, const wch *topic, int32_t mode) { return MS_ERROR; }
/* edition features: the caller's struct size is kept, every flag stays 0 */
int32_t moviestudio_fillFeatures(int32_t *pFeatures) { int32_t n = *pFeatures; memset(pFeatures, 0, (size_t)n); *pFeatures = n; return MS_OK; }
int32_t moviestudio_check3dDevice(void) { return 1; }
int32_t moviestudio_checkAudioDevice(void) { return 1; }
int32_t moviestudio_isWmfPluginLoaded(void) { return 1; }
int32_t moviestudio_guessAnyAudioEffectsInstalled(void) { return 0; }
int32_t moviestudio_getNvEncSupport(void) { return 0; }
int32_t moviestudio_getIntelEncSupport(void) { return 0; }
void *moviestudio_loadMediaInfoDll(void) { return NULL; }
/* file extensions by Filetypes (movie, effects, overlays, audio, picture, main themes, theme items, filters), without the dot */
static const char *g_ext[8] = { "mp4 m4v mov avi wmv mpg mpeg mts m2ts mkv flv 3gp vob", "xml", "xml", "mp3 wav wma m4a aac ogg flac",
                                "jpg jpeg png bmp gif tif tiff", "xml", "xml", "xml" };
static int32_t g_extTypes[8] = { 0, 1, 2, 3, 4, 5, 6, 7 };
static wch g_extBuf[16];
void *moviestudio_getExtensionsForType(int32_t type) { return (type >= 0 && type < 8) ? &g_extTypes[type] : NULL; }
int32_t moviestudio_IFileExtensions_getFileExtensionCount(int32_t *t)
{
    const char *c = g_ext[*t]; int32_t n = 1;
    for (; *c; ++c) n += (*c == ' ');
    return n;
}
const wch *moviestudio_IFileExtensions_getFileExtension(int32_t *t, int32_t i)
{
    const char *c = g_ext[*t]; int k = 0;
    for (; *c && i > 0; ++c) i -= (*c == ' ');
    while (*c && *c != ' ' && k < 15) g_extBuf[k++] = (wch)*c++;
    g_extBuf[k] = 0;
    return g_extBuf;
}
void moviestudio_startCancelAutoplay(void) { }
void moviestudio_stopCancelAutoplay(void) { }
void moviestudio_startBlockScreensaver(void) { }
void moviestudio_stopBlockScreensaver(void) { }
/* whether a file can be made in the URI's folder (a folder URI ends in '/'): one is made there and removed */
int32_t moviestudio_writeToDirectoryAllowed(const wch *uri)
{
    char path[4096], *s; FILE *f;
    if (!ms_path(uri, path, sizeof path - 32) || !(s = strrchr(path, '/'))) return 0;
    strcpy(s + 1, "~moviestudio_write.tmp");
    if (!(f = ms_fopenpath(path, "wb"))) return 0;
    fclose(f);
    ms_remove(path);
    return 1;
}
const wch *moviestudio_GetBackgroundText(int32_t n) { return g_empty; }
