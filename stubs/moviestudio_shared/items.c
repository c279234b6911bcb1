/* Stand-in for the native engine moviestudio_shared.dll: item data and effects. Every value is
 * stored on the object handle (see ms.h) and read back as stored; lists are the object's child
 * objects. An object with more than one list keeps its main list in its own children and each
 * other list (or single object slot) in a child "holder" whose class is the list's name in
 * angle brackets, e.g. "<AudioEffect>"; the main list skips holders. Also here: subtitle files
 * (read from SRT text), the text bounding box (computed) and the project data object. */
#include "ms.h"

/* holders of the secondary lists and slots */
static Obj *items_holder(Obj *o, const char *name, int make)
{
    int i; Obj *h;
    for (i = 0; i < o->nkids; ++i) if (!strcmp(o->kids[i]->cls, name)) return o->kids[i];
    if (!make) return NULL;
    h = newobj(name); addkid(o, h);
    return h;
}
static int32_t items_count(Obj *o, const char *name) { Obj *h = items_holder(o, name, 0); return h ? h->nkids : 0; }
static Obj *items_get(Obj *o, const char *name, int32_t i) { Obj *h = items_holder(o, name, 0); return h ? kid(h, i) : NULL; }
static void items_set(Obj *o, const char *name, Obj *k) { Obj *h = items_holder(o, name, 1); h->nkids = 0; if (k) addkid(h, k); }

/* the main list: the children that are not holders */
static int items_main(Obj *o, int32_t i)
{
    int n;
    for (n = 0; n < o->nkids; ++n) if (o->kids[n]->cls[0] != '<' && i-- == 0) return n;
    return -1;
}
int32_t moviestudio_CImageEffectItemData_getEffectCount(Obj *o) { int n, c = 0; for (n = 0; n < o->nkids; ++n) c += o->kids[n]->cls[0] != '<'; return c; }
Obj *moviestudio_CImageEffectItemData_getEffect(Obj *o, int32_t i) { return kid(o, items_main(o, i)); }
void moviestudio_CImageEffectItemData_addEffect(Obj *o, Obj *k) { addkid(o, k); }
void moviestudio_CImageEffectItemData_removeEffect(Obj *o, int32_t i) { removekid(o, items_main(o, i)); }

/* video items: audio effects and the subtitle beside the picture effects */
int32_t moviestudio_CVideoItemData_getAudioEffectCount(Obj *o) { return items_count(o, "<AudioEffect>"); }
Obj *moviestudio_CVideoItemData_getAudioEffect(Obj *o, int32_t i) { return items_get(o, "<AudioEffect>", i); }
void moviestudio_CVideoItemData_addAudioEffect(Obj *o, Obj *k) { addkid(items_holder(o, "<AudioEffect>", 1), k); }
void moviestudio_CVideoItemData_removeAudioEffect(Obj *o, int32_t i) { Obj *h = items_holder(o, "<AudioEffect>", 0); if (h) removekid(h, i); }
Obj *moviestudio_CVideoItemData_getSubtitle(Obj *o) { return items_get(o, "<Subtitle>", 0); }
void moviestudio_CVideoItemData_setSubtitle(Obj *o, Obj *k) { items_set(o, "<Subtitle>", k); }

/* subtitle of a video item: the URI reads as none until one is set */
const wch *moviestudio_amf2_CSubtitleItem_getURI(Obj *o) { return prop(o, "URI")->s; }
void moviestudio_amf2_CSubtitleItem_setURI(Obj *o, const wch *v) { setstr(prop(o, "URI"), v); }
DBL(amf2_CSubtitleItem, StartOffsetSeconds)

/* split video items (cut commercials): effects and the two texts with their colours */
KIDS(CSplitVideoItemData, Effect)
void moviestudio_CSplitVideoitemData_addEffect(Obj *o, Obj *k) { addkid(o, k); }
STR(CSplitVideoItemData, OriginalText) STR(CSplitVideoItemData, ConvertedText)
BLOB(CSplitVideoItemData, OriginalTextColor, Color) BLOB(CSplitVideoItemData, ConvertedTextColor, Color)

/* transitions and video effects carry parameter objects */
Obj *moviestudio_CTransitionItemData_create(void) { return newobj("CTransitionItemData"); }
KIDS(CTransitionItemData, Parameter) KIDS(CVideoEffect, Parameter)

/* video effects */
DBL(CVideoColorCorrectionEffect, Brightness) DBL(CVideoColorCorrectionEffect, Contrast)
DBL(CVideoColorCorrectionEffect, Gamma) DBL(CVideoColorCorrectionEffect, Saturation)
DBL(CVideoRotateFlipEffect, RotationRadians) BOOL(CVideoRotateFlipEffect, FlipVertical) BOOL(CVideoRotateFlipEffect, FlipHorizontal)

/* audio effects */
DBL(CAudioFadeEffect, FromVolume) DBL(CAudioFadeEffect, ToVolume) DBL(CAudioFadeEffect, StartTime) DBL(CAudioFadeEffect, Duration)
DBL(CAudioSpeedEffect, SpeedFactor) DBL(CAudioVolumeChangeEffect, VolumeFactor)

/* equalizer: ten bands (32 Hz .. 16 kHz) in dB; a preset sets the bands, and the preset read
 * back is the one whose bands the current values match, else custom (-1) */
static const signed char items_presets[19][10] = {
    { 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 },         /* linear */
    { 6, 5, 4, 2, 0, 0, 0, 0, 0, 0 },         /* increase bass */
    { -6, -5, -4, -2, 0, 0, 0, 0, 0, 0 },     /* decrease bass */
    { 0, 0, 0, 0, 0, 0, 2, 4, 5, 6 },         /* increase heights */
    { 0, 0, 0, 0, 0, 0, -2, -4, -5, -6 },     /* decrease heights */
    { 6, 4, 0, 0, -2, 0, -1, -5, 5, 1 },      /* loudness */
    { 4, 4, 3, 1, 2, 2, 3, 3, 3, 2 },         /* acoustic */
    { 4, 6, 5, 0, 2, 3, 5, 4, 3, 0 },         /* dance */
    { 4, 4, 1, 0, -2, 2, 1, 1, 4, 5 },        /* electronic */
    { -2, -1, 0, 2, 4, 4, 3, 1, 0, -1 },      /* singing */
    { 3, 3, 2, 2, 0, -2, -2, -2, 0, 0 },      /* hall */
    { 5, 4, 1, 3, -1, -1, 1, -1, 2, 3 },      /* hip hop */
    { 4, 3, 1, 2, -2, -2, 0, 1, 3, 4 },       /* jazz */
    { 5, 4, 3, 2, -1, -1, 0, 2, 3, 4 },       /* classic */
    { 4, 3, 0, 0, -2, -2, -2, 0, 3, 5 },      /* latin */
    { -1, -1, 0, 2, 4, 4, 2, 0, -1, -1 },     /* pop */
    { 3, 7, 6, 1, -2, -1, 2, 3, 3, 4 },       /* r&b */
    { 5, 4, 3, 1, -1, -1, 0, 3, 4, 5 },       /* rock */
    { -3, -3, -1, 1, 3, 4, 4, 3, 1, -1 }      /* voice */
};
static Prop *items_band(Obj *o, int32_t i) { char k[8]; snprintf(k, sizeof k, "DB%d", (int)i); return prop(o, k); }
static int32_t items_fit(const double *v)
{
    int p, i;
    for (p = 0; p < 19; ++p) {
        for (i = 0; i < 10 && v[i] - items_presets[p][i] < 0.05 && items_presets[p][i] - v[i] < 0.05; ++i) { }
        if (i == 10) return p;
    }
    return -1;
}
double moviestudio_CAudioEqualizerEffect_getDB(Obj *o, int32_t i) { return (i >= 0 && i < 10) ? items_band(o, i)->d : 0; }
void moviestudio_CAudioEqualizerEffect_setDB(Obj *o, int32_t i, double v) { if (i >= 0 && i < 10) items_band(o, i)->d = v; }
int32_t moviestudio_CAudioEqualizerEffect_getPreset(Obj *o)
{
    double v[10]; int i;
    for (i = 0; i < 10; ++i) v[i] = items_band(o, i)->d;
    return items_fit(v);
}
void moviestudio_CAudioEqualizerEffect_setPreset(Obj *o, int32_t p) { int i; if (p >= 0 && p < 19) for (i = 0; i < 10; ++i) items_band(o, i)->d = items_presets[p][i]; }
int32_t moviestudio_CAudioEqualizerEffect_fitInPresetsFilter(Obj *o, double v32, double v64, double v125, double v250, double v500,
                                                             double v1K, double v2K, double v4K, double v8K, double v16K)
{
    double v[10]; v[0] = v32; v[1] = v64; v[2] = v125; v[3] = v250; v[4] = v500; v[5] = v1K; v[6] = v2K; v[7] = v4K; v[8] = v8K; v[9] = v16K;
    (void)o;
    return items_fit(v);
}

/* theme items with a text */
STR(CThemeItemDataBackgroundWithText, Text) STR(CThemeItemDataBackgroundWithText, FontName)
INT(CThemeItemDataBackgroundWithText, FontSize) INT(CThemeItemDataBackgroundWithText, FontColorARGB)
STR(CThemeItemDataSubtitleWithText, Text) STR(CThemeItemDataSubtitleWithText, FontName)
INT(CThemeItemDataSubtitleWithText, FontSize) INT(CThemeItemDataSubtitleWithText, FontColorARGB)

/* DVD menu layer: texts, theme and one video item per index */
STR(CMenuLayerThemeItemData, PageTitle) STR(CMenuLayerThemeItemData, NextButtonText) STR(CMenuLayerThemeItemData, PrevButtonText)
STR(CMenuLayerThemeItemData, ThemeURI) BOOL(CMenuLayerThemeItemData, RenderOverlays)
static const char *items_videoslot(int32_t i) { static char k[32]; snprintf(k, sizeof k, "<Video%d>", (int)i); return k; }
void moviestudio_CMenuLayerThemeItemData_setVideoForIndex(Obj *o, int32_t i, Obj *v) { items_set(o, items_videoslot(i), v); }
Obj *moviestudio_CMenuLayerThemeItemData_getVideoitemFormIndex(Obj *o, int32_t i) { return items_get(o, items_videoslot(i), 0); }

/* project data: one object for the engine, values as stored */
void *moviestudio_getProjectData(void) { static Obj *p; if (!p) p = newobj("CProjectData"); return p; }
INT(CProjectData, AspectRatio) INT(CProjectData, VideoStandard)

/* the box a text takes on a screen of w x h pixels: its target rectangle when it has one, else
 * a box sized from its lines and font size, centred (subtitles: near the bottom) */
int32_t moviestudio_getTextBoundingBox(int32_t w, int32_t h, Obj *o, Rect *r)
{
    Rect t; const wch *s; double px, bw, bh; int lines = 1, len = 0, longest = 0;
    if (!o || !r || w <= 0 || h <= 0) return MS_PARAMETERS;
    memcpy(&t, prop(o, "TargetRect")->blob, sizeof t);
    if (t.w > 0 && t.h > 0) { r->x = t.x * w; r->y = t.y * h; r->w = t.w * w; r->h = t.h * h; return MS_OK; }
    for (s = str(prop(o, "Text")); ; ++s) {
        if (*s && *s != '\n') { ++len; continue; }
        if (len > longest) longest = len;
        if (!*s) break;
        ++lines; len = 0;
    }
    px = prop(o, "FontSize")->i > 0 ? prop(o, "FontSize")->i * h / 720.0 : h / 20.0;
    bw = longest * px * 0.6; bh = lines * px * 1.2;
    r->w = bw < w ? bw : w; r->h = bh < h ? bh : h;
    r->x = (w - r->w) / 2;
    r->y = strstr(o->cls, "Subtitle") ? h * 0.95 - r->h : (h - r->h) / 2;
    if (r->y < 0) r->y = 0;
    return MS_OK;
}

/* subtitle files (SRT): the entries are the "start --> end" lines; the duration is the latest end */
static wch items_subtitleExt[] = { '*', '.', 's', 'r', 't', 0 };
const wch *moviestudio_Subtitleutils_GetExtensionString(void) { return items_subtitleExt; }
void moviestudio_Subtitle_GetDurationAndTextCount(const wch *uri, double *pDuration, int32_t *pCount)
{
    char line[1024]; FILE *f = ms_fopen(uri, "rb");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        int h1, m1, s1, f1, h2, m2, s2, f2; double end;
        if (!strstr(line, "-->")) continue;
        if (sscanf(line, "%d:%d:%d%*1[,.]%d --> %d:%d:%d%*1[,.]%d", &h1, &m1, &s1, &f1, &h2, &m2, &s2, &f2) != 8) continue;
        end = h2 * 3600.0 + m2 * 60.0 + s2 + f2 / 1000.0;
        if (end > *pDuration) *pDuration = end;
        ++*pCount;
    }
    fclose(f);
}
