/* Stand-in for the native engine moviestudio_shared.dll: themes, transitions and effects.
 * Each theme and effect folder is a real folder: the samples ship under Content/ beside the
 * library (primary), the user's own lie in the engine's user folder (secondary). A manager lists,
 * in name order, the sub-folders of its folders that hold a theme.xml / effect.xml. A file is
 * read into one object per element: the element's attributes are its values, its child
 * elements its kids (theme: item, font; item: layer, sound, category; effect: icon). File names
 * in it are relative to its folder. No pictures, sound or rendering. */
#include "ms.h"
#ifdef _WIN32
#include <windows.h>
#else
#include <dirent.h>
#endif

static const char *const g_thThemeTypes[] = { "unknown", "background", "subtitle", "overlay", "backgroundmusic", "audioeffect", "sticker", NULL };
static const char *const g_thPositions[] = { "none", "begin", "end", NULL };
static const char *const g_thSubtitleTypes[] = { "none", "fullscreen", "overlay", NULL };
static const char *const g_thEffectTypes[] = { "unknown", "transition", "filter", NULL };

/* values: looked up without adding them (ms_text, ms_num, ms_word), as the objects are shared between threads */
static int32_t th_is(Obj *o, const char *key, const char *word) { char b[64]; narrow(ms_text(o, key), b, sizeof b); return !strcmp(b, word); }
/* keeps in p the file URI of path (UTF-8) followed by tail; unlike ms_fileuri, "//server/share" gives "file://server/share" */
static const wch *th_uri(Prop *p, const char *path, const wch *tail)
{
    char u[4200]; size_t n, m = wlen(tail); wch *w;
    snprintf(u, sizeof u, "%s%s", path[0] != '/' ? "file:///" : path[1] == '/' ? "file:" : "file://", path);
    setcstr(p, u); n = wlen(p->s);
    w = calloc(n + m + 1, sizeof(wch));
    memcpy(w, p->s, n * sizeof(wch)); if (m) memcpy(w + n, tail, m * sizeof(wch));
    free(p->s); p->s = w;
    return w;
}

/* folders */
static int th_cmp(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }
static void th_add(char ***a, int *n, const char *name)
{
    if (!strcmp(name, ".") || !strcmp(name, "..")) return;
    *a = realloc(*a, (size_t)(*n + 1) * sizeof(char *));
    (*a)[(*n)++] = strcpy(malloc(strlen(name) + 1), name);
}
/* the names in the folder (UTF-8), sorted; -1 when it cannot be read */
static int th_list(const char *dir, char ***names)
{
    int n = 0;
#ifdef _WIN32
    wchar_t w[4200]; WIN32_FIND_DATAW fd; HANDLE h; char name[1024];
    MultiByteToWideChar(CP_UTF8, 0, dir, -1, w, 4096); wcscat(w, L"/*");
    if ((h = FindFirstFileW(w, &fd)) == INVALID_HANDLE_VALUE) return -1;
    *names = NULL;
    do {
        WideCharToMultiByte(CP_UTF8, 0, fd.cFileName, -1, name, sizeof name, NULL, NULL);
        th_add(names, &n, name);
    } while (FindNextFileW(h, &fd));
    FindClose(h);
#else
    DIR *d = opendir(dir); struct dirent *e;
    if (!d) return -1;
    *names = NULL;
    while ((e = readdir(d))) th_add(names, &n, e->d_name);
    closedir(d);
#endif
    if (n) qsort(*names, (size_t)n, sizeof(char *), th_cmp);
    return n;
}
/* adds to o what load reads from the file of each sub-folder of the folder uri; 0 when that folder cannot be read */
static int th_scan(Obj *o, const wch *uri, const char *file, Obj *(*load)(const char *path, const char *sub))
{
    char dir[4096], path[4400], **names; int i, n; size_t len; Obj *x;
    if (!uri || !ms_path(uri, dir, sizeof dir)) return 0;
    for (len = strlen(dir); len > 1 && (dir[len - 1] == '/' || dir[len - 1] == '\\'); ) dir[--len] = 0;
    if ((n = th_list(dir, &names)) < 0) return 0;
    for (i = 0; i < n; ++i) {
        snprintf(path, sizeof path, "%s/%s/%s", dir, names[i], file);
        if ((x = load(path, names[i]))) addkid(o, x);
        free(names[i]);
    }
    if (n) free(names);
    return 1;
}

/* theme and effect folders by Moviestudio.ThemesUriType: even = shipped (primary), odd = the user's (secondary);
 * animations and stickers lie in the themes folder, audio effects in the effects folder, where the program
 * resolves the theme items it stores */
static const char *const g_thFolders[5] = { "Themes", "Effects", "Themes/Animations", "Effects/AudioEffects", "Themes/Stickers" };
static Prop g_thFolderUri[10];
const wch *moviestudio_getThemeURIByType(int32_t type)
{
    char content[4200];
    if (type < 0 || type >= 10) return g_empty;
    if (!g_thFolderUri[type].s) {
        snprintf(content, sizeof content, "%s/Content", ms_libdir());
        ms_folderuri(&g_thFolderUri[type], type % 2 ? ms_userdir() : content, g_thFolders[type / 2]);
    }
    return g_thFolderUri[type].s;
}

/* themes: <theme textid text preview> with <item textid text type position subtitle duration minimum>
 * (holding <layer kind font size color>, <sound uri>, <category textid text>) and <font name uri> */
static Obj *th_loadTheme(const char *path, const char *sub)
{
    Obj *t = ms_xmlroot(ms_fopenpath(path, "rb"), "theme"), *it; char dir[4096], uri[4200]; int32_t i;
    (void)sub;
    if (!t) return NULL;
    th_uri(prop(t, "<uri>"), path, NULL);
    snprintf(dir, sizeof dir, "%s", path); strrchr(dir, '/')[1] = 0;
    if (ms_text(t, "preview")[0]) th_uri(prop(t, "<preview>"), dir, ms_text(t, "preview"));
    for (i = 0; (it = ms_child(t, "item", i)); ++i) {
        snprintf(uri, sizeof uri, "%s#%d", path, (int)i);
        th_uri(prop(it, "<uri>"), uri, NULL);
    }
    return t;
}
Obj *moviestudio_CThemeManager_create(void) { return newobj("CThemeManager"); }
void moviestudio_CThemeManager_scanPathes(Obj *o, const wch *p1, const wch *p2)
{
    o->nkids = 0;
    th_scan(o, p1, "theme.xml", th_loadTheme);
    th_scan(o, p2, "theme.xml", th_loadTheme);
}
int32_t moviestudio_CThemeManager_getThemeCount(Obj *o) { return o->nkids; }
Obj *moviestudio_CThemeManager_getTheme(Obj *o, int32_t i) { return kid(o, i); }

Obj *moviestudio_CThemeXml_createFromURI(const wch *uri) { char path[4096]; return ms_path(uri, path, sizeof path) ? th_loadTheme(path, NULL) : NULL; }
int32_t moviestudio_CThemeXml_getThemeItemCount(Obj *o) { return ms_count(o, "item"); }
Obj *moviestudio_CThemeXml_getThemeItem(Obj *o, int32_t i) { return ms_child(o, "item", i); }
int32_t moviestudio_CThemeXml_getThemeFontCount(Obj *o) { return ms_count(o, "font"); }
Obj *moviestudio_CThemeXml_getThemeFont(Obj *o, int32_t i) { return ms_child(o, "font", i); }
const wch *moviestudio_CThemeXml_getTextID(Obj *o) { return ms_text(o, "textid"); }
const wch *moviestudio_CThemeXml_getDefaultText(Obj *o) { return ms_text(o, "text"); }
const wch *moviestudio_CThemeXml_getThemeURI(Obj *o) { return ms_text(o, "<uri>"); }
const wch *moviestudio_CThemeXml_getThemePreviewURI(Obj *o) { const wch *s = ms_text(o, "<preview>"); return s[0] ? s : NULL; }

const wch *moviestudio_CThemeItem_getTextID(Obj *o) { return ms_text(o, "textid"); }
const wch *moviestudio_CThemeItem_getDefaultText(Obj *o) { return ms_text(o, "text"); }
const wch *moviestudio_CThemeItem_getThemeItemURI(Obj *o) { return ms_text(o, "<uri>"); }
int32_t moviestudio_CThemeItem_getThemeType(Obj *o) { return ms_word(o, "type", g_thThemeTypes); }
int32_t moviestudio_CThemeItem_getThemePosition(Obj *o) { return ms_word(o, "position", g_thPositions); }
int32_t moviestudio_CThemeItem_getThemeSubtitleType(Obj *o) { return ms_word(o, "subtitle", g_thSubtitleTypes); }
double moviestudio_CThemeItem_getDefaultDuration(Obj *o) { return ms_num(o, "duration"); }
double moviestudio_CThemeItem_getMinimumDuration(Obj *o) { return ms_num(o, "minimum"); }
int32_t moviestudio_CThemeItem_getLayerCount(Obj *o) { return ms_count(o, "layer"); }
Obj *moviestudio_CThemeItem_getLayer(Obj *o, int32_t i) { return ms_child(o, "layer", i); }
int32_t moviestudio_CThemeItem_getSoundLayerCount(Obj *o) { return ms_count(o, "sound"); }
Obj *moviestudio_CThemeItem_getSoundLayer(Obj *o, int32_t i) { return ms_child(o, "sound", i); }
int32_t moviestudio_CThemeItem_getCategoryCount(Obj *o) { return ms_count(o, "category"); }
const wch *moviestudio_CThemeItem_getCategoryTextId(Obj *o, int32_t i) { Obj *c = ms_child(o, "category", i); return c ? ms_text(c, "textid") : g_empty; }
const wch *moviestudio_CThemeItem_getCategoryDefaultText(Obj *o, int32_t i) { Obj *c = ms_child(o, "category", i); return c ? ms_text(c, "text") : g_empty; }

int32_t moviestudio_CThemeLayer_isTextLayer(Obj *o) { return th_is(o, "kind", "text"); }
int32_t moviestudio_CThemeLayer_isVideoLayer(Obj *o) { return th_is(o, "kind", "video"); }
/* the colour is written as hex AARRGGBB */
uint32_t moviestudio_CThemeTextLayer_getFontColorARGB(Obj *o) { char b[64]; narrow(ms_text(o, "color"), b, sizeof b); return (uint32_t)strtoul(b[0] == '#' ? b + 1 : b, NULL, 16); }
int32_t moviestudio_CThemeTextLayer_getFontSize(Obj *o) { return (int32_t)ms_num(o, "size"); }
const wch *moviestudio_CThemeTextLayer_getFontName(Obj *o) { return ms_text(o, "font"); }
/* sound and font URIs as written: the program resolves them against the theme item and the theme */
const wch *moviestudio_CThemeSoundLayer_getAudioSourceUri(Obj *o) { return ms_text(o, "uri"); }
const wch *moviestudio_CThemeFont_getFontName(Obj *o) { return ms_text(o, "name"); }
const wch *moviestudio_CThemeFont_getFontUri(Obj *o) { return ms_text(o, "uri"); }

/* effects: <effect textid text type> with <icon size uri>; the effect's URI is that of its effect.xml,
 * its relative URI "<folder>/effect.xml" within the scanned folder */
static Obj *th_loadEffect(const char *path, const char *sub)
{
    Obj *e = ms_xmlroot(ms_fopenpath(path, "rb"), "effect"), *ic; char dir[4096], rel[1100]; int32_t i;
    if (!e) return NULL;
    th_uri(prop(e, "<uri>"), path, NULL);
    snprintf(rel, sizeof rel, "%s/effect.xml", sub);
    setcstr(prop(e, "<rel>"), rel);
    snprintf(dir, sizeof dir, "%s", path); strrchr(dir, '/')[1] = 0;
    for (i = 0; (ic = ms_child(e, "icon", i)); ++i) th_uri(prop(ic, "<uri>"), dir, ms_text(ic, "uri"));
    return e;
}
static int32_t th_countType(Obj *o, int32_t type) { int32_t k, n = 0; for (k = 0; k < o->nkids; ++k) n += ms_word(o->kids[k], "type", g_thEffectTypes) == type; return n; }
static Obj *th_nthType(Obj *o, int32_t type, int32_t i)
{
    int32_t k;
    for (k = 0; k < o->nkids; ++k) if (ms_word(o->kids[k], "type", g_thEffectTypes) == type && i-- == 0) return o->kids[k];
    return NULL;
}
Obj *moviestudio_CEffectManager_create(void) { return newobj("CEffectManager"); }
/* MS_OK when the (primary) folder was read */
int32_t moviestudio_CEffectManager_scanPathes(Obj *o, const wch *p1, const wch *p2)
{
    int ok;
    o->nkids = 0;
    ok = th_scan(o, p1, "effect.xml", th_loadEffect);
    th_scan(o, p2, "effect.xml", th_loadEffect);
    return ok ? MS_OK : MS_ERROR;
}
int32_t moviestudio_CEffectManager_scanPath(Obj *o, const wch *p) { o->nkids = 0; return th_scan(o, p, "effect.xml", th_loadEffect) ? MS_OK : MS_ERROR; }
int32_t moviestudio_CEffectManager_getFilterCount(Obj *o) { return th_countType(o, 2); }
Obj *moviestudio_CEffectManager_getFilter(Obj *o, int32_t i) { return th_nthType(o, 2, i); }
int32_t moviestudio_CEffectManager_getTransitionCount(Obj *o) { return th_countType(o, 1); }
Obj *moviestudio_CEffectManager_getTransition(Obj *o, int32_t i) { return th_nthType(o, 1, i); }

int32_t moviestudio_CEffectXml_getType(Obj *o) { return ms_word(o, "type", g_thEffectTypes); }
const wch *moviestudio_CEffectXml_getTextID(Obj *o) { return ms_text(o, "textid"); }
const wch *moviestudio_CEffectXml_getDefaultText(Obj *o) { return ms_text(o, "text"); }
const wch *moviestudio_CEffectXml_getEffectURI(Obj *o) { return ms_text(o, "<uri>"); }
const wch *moviestudio_CEffectXml_getEffectURIRelative(Obj *o) { return ms_text(o, "<rel>"); }
/* the smallest icon not smaller than nSize, else the biggest; "" when there is none */
const wch *moviestudio_CEffectXml_getIconURIForSize(Obj *o, int32_t nSize)
{
    Obj *best = NULL, *ic; int32_t i;
    for (i = 0; (ic = ms_child(o, "icon", i)); ++i) {
        double s = ms_num(ic, "size"), b = best ? ms_num(best, "size") : 0;
        if (!best || (b < nSize ? s > b : (s >= nSize && s < b))) best = ic;
    }
    return best ? ms_text(best, "<uri>") : g_empty;
}
