/* Stand-in for the native engine moviestudio_shared.dll: output formats and profiles, the bitrate
 * calculator, the encoder and the disc functions. The format list is read from the profile.xml it
 * ships (Content/Profiles/, where getProfileBaseURI points): each element becomes an object whose
 * children are its elements and whose values are its attributes. The calculator computes sizes
 * and quality from the length and the bitrates of the profile. The encoder decodes and encodes
 * nothing: it writes a plain text file (for DVD/Blu-ray a file in the target folder) listing the
 * format and each item's class, start, length and source, and reports its progress to the
 * caller's callback, which can abort it. Burning and erasing need a drive, and the drive
 * stand-in finds none: they fail. */
#include "ms.h"
#ifdef _WIN32
#include <windows.h>
#endif

/* the wrappers' enum numbering, by the names profile.xml uses */
static const char *const out_formatTypes[] = { "unknown", "avi", "mpeg", "mpeg2", "dvd", "wmv", "m2ts", "webm",
                                               "mp3", "flac", "opus", "wav", "ape", "aac", NULL };
static const char *const out_subTypes[] = { "unknown", "fileexport", "portalupload", "burnDVD", "burnBluray", "device",
                                            "audiofileexport", "gaming", NULL };
static const char *const out_profileTypes[] = { "unknown", "normal", "hd", "hd1080", "uhd", NULL };
static const char *const out_videoTypes[] = { "unknown", "mpeg4", "mpeg2", "vc1", "h263", "h264", "webm_vp8", "webm_vp9", NULL };
static const char *const out_audioTypes[] = { "unknown", "mp2", "mp3", "ac3", "wma", "wav", "wmv3", "aac", "ogg_vorbis", "opus", NULL };
enum { OUT_BURNDVD = 3, OUT_BURNBLURAY = 4 };
enum { OUT_PICTURE = 1, OUT_START = 2, OUT_END = 3, OUT_PLUGINS = 7 };

typedef int32_t (*OutCallback)(Obj *progress, void *user);

static void out_text(Obj *o, const char *key, char *out, size_t max) { ms_utf8(ms_text(o, key), out, max); }
static Obj *out_parent(Obj *o) { Prop *p = findprop(o, "<parent>"); return p ? (Obj *)(intptr_t)p->i : NULL; }
static wch *out_join(const wch *folder, const char *name)   /* folder URI + file name */
{
    size_t n = wlen(folder), k = 0; wch *r = calloc(n + strlen(name) + 2, sizeof(wch));
    memcpy(r, folder, n * sizeof(wch));
    if (n && r[n - 1] != '/') r[n++] = '/';
    while (name[k]) { r[n + k] = (wch)name[k]; ++k; }
    return r;
}

/* where the shipped profile.xml lies */
const wch *moviestudio_getProfileBaseURI(void)
{
    static Prop base;
    return base.s ? base.s : ms_folderuri(&base, ms_libdir(), "Content/Profiles");
}

/* formats: an unreadable file gives an empty list */
Obj *moviestudio_amf2_profile_create(const wch *uri) { Obj *o = ms_xmlroot(ms_fopen(uri, "rb"), "profiles"); return o ? o : newobj("profiles"); }
int32_t moviestudio_amf2_profile_IMediaFormats_getFormatCount(Obj *o) { return ms_count(o, "format"); }
Obj *moviestudio_amf2_profile_IMediaFormats_getFormat(Obj *o, int32_t i) { return ms_child(o, "format", i); }
int32_t moviestudio_amf2_profile_IMediaFormat_getType(Obj *o) { return ms_word(o, "type", out_formatTypes); }
int32_t moviestudio_amf2_profile_IMediaFormat_getSubType(Obj *o) { return ms_word(o, "subtype", out_subTypes); }
const wch *moviestudio_amf2_profile_IMediaFormat_getLocalizedSubType(Obj *o) { return str(prop(o, "subtypetext")); }
const wch *moviestudio_amf2_profile_IMediaFormat_getTextId(Obj *o) { return str(prop(o, "textid")); }
const wch *moviestudio_amf2_profile_IMediaFormat_getText(Obj *o) { return str(prop(o, "text")); }
const wch *moviestudio_amf2_profile_IMediaFormat_getDescriptionTextId(Obj *o) { return str(prop(o, "descriptiontextid")); }
const wch *moviestudio_amf2_profile_IMediaFormat_getDescriptionText(Obj *o) { return str(prop(o, "description")); }
const wch *moviestudio_amf2_profile_IMediaFormat_getIconName(Obj *o) { return str(prop(o, "icon")); }
int32_t moviestudio_amf2_profile_IMediaFormat_getProfileCount(Obj *o) { return ms_count(o, "profile"); }
Obj *moviestudio_amf2_profile_IMediaFormat_getProfile(Obj *o, int32_t i) { return ms_child(o, "profile", i); }
const wch *moviestudio_amf2_profile_IMediaFormat_getParameter(Obj *o, const wch *name)
{
    char want[128], have[128]; Obj *p; int i;
    narrow(name, want, sizeof want);
    for (i = 0; (p = ms_child(o, "parameter", i)); ++i) {
        out_text(p, "name", have, sizeof have);
        if (!strcmp(have, want)) return str(prop(p, "value"));
    }
    return NULL;
}

/* profiles, their video and audio parts and qualities */
int32_t moviestudio_amf2_profile_IProfile_getType(Obj *o) { return ms_word(o, "type", out_profileTypes); }
const wch *moviestudio_amf2_profile_IProfile_getTextId(Obj *o) { return str(prop(o, "textid")); }
const wch *moviestudio_amf2_profile_IProfile_getText(Obj *o) { return str(prop(o, "text")); }
const wch *moviestudio_amf2_profile_IProfile_getDescriptionTextId(Obj *o) { return str(prop(o, "descriptiontextid")); }
const wch *moviestudio_amf2_profile_IProfile_getDescriptionText(Obj *o) { return str(prop(o, "description")); }
const wch *moviestudio_amf2_profile_IProfile_getExtension(Obj *o) { return str(prop(o, "extension")); }
Obj *moviestudio_amf2_profile_IProfile_getVideo(Obj *o) { return ms_child(o, "video", 0); }
Obj *moviestudio_amf2_profile_IProfile_getAudio(Obj *o) { return ms_child(o, "audio", 0); }
const wch *moviestudio_amf2_profile_IVideo_getExtension(Obj *o) { return str(prop(o, "extension")); }
int32_t moviestudio_amf2_profile_IVideo_getType(Obj *o) { return ms_word(o, "type", out_videoTypes); }
Obj *moviestudio_amf2_profile_IVideo_get43Aspect(Obj *o) { return ms_child(o, "aspect43", 0); }
Obj *moviestudio_amf2_profile_IVideo_get169Aspect(Obj *o) { return ms_child(o, "aspect169", 0); }
int32_t moviestudio_amf2_IVideoAspect_getQualityCount(Obj *o) { return ms_count(o, "quality"); }
Obj *moviestudio_amf2_IVideoAspect_getQuality(Obj *o, int32_t i) { return ms_child(o, "quality", i); }
int32_t moviestudio_amf2_IVideoQuality_getWidth(Obj *o) { return (int32_t)prop(o, "width")->i; }
int32_t moviestudio_amf2_IVideoQuality_getHeight(Obj *o) { return (int32_t)prop(o, "height")->i; }
void moviestudio_amf2_IVideoQuality_setWidth(Obj *o, int32_t v) { Prop *p = prop(o, "width"); p->i = v; p->d = v; }
void moviestudio_amf2_IVideoQuality_setHeight(Obj *o, int32_t v) { Prop *p = prop(o, "height"); p->i = v; p->d = v; }
const wch *moviestudio_amf2_profile_IAudio_getExtension(Obj *o) { return str(prop(o, "extension")); }
int32_t moviestudio_amf2_profile_IAudio_getType(Obj *o) { return ms_word(o, "type", out_audioTypes); }
int32_t moviestudio_amf2_profile_IAudio_getQualityCount(Obj *o) { return ms_count(o, "quality"); }
Obj *moviestudio_amf2_profile_IAudio_getAudioQuality(Obj *o, int32_t i) { return ms_child(o, "quality", i); }
int32_t moviestudio_amf2_IAudioQuality_getSampleRate(Obj *o) { return (int32_t)prop(o, "samplerate")->i; }
int32_t moviestudio_amf2_IAudioQuality_getChannel(Obj *o) { return (int32_t)prop(o, "channels")->i; }
int32_t moviestudio_amf2_IAudioQuality_getBytesPerSample(Obj *o) { return (int32_t)prop(o, "bytespersample")->i; }
int32_t moviestudio_amf2_IAudioQuality_getBitrate(Obj *o) { return (int32_t)prop(o, "bitrate")->i; }

/* bitrate calculator: size (MB) = length * (video + audio bitrate) / 8; the video bitrate runs from the
 * video part's minbitrate (quality 0) to its maxbitrate (quality 1); the audio quality is the one with
 * the most channels the project allows */
static Obj *out_audioQuality(Obj *audio, int maxChannels)
{
    Obj *q, *best = ms_child(audio, "quality", 0); int i;
    for (i = 0; (q = ms_child(audio, "quality", i)); ++i)
        if (ms_num(q, "channels") <= maxChannels && (ms_num(best, "channels") > maxChannels || ms_num(q, "channels") > ms_num(best, "channels"))) best = q;
    return best;
}
Obj *moviestudio_amf2_profile_IBitrateCalculator_create(Obj *aspect, Obj *audio, double fDuration, int32_t num, int32_t den, int32_t maxChannels)
{
    Obj *c = newobj("CBitrateCalculator"), *video = out_parent(aspect);
    double ab = ms_num(out_audioQuality(audio, maxChannels), "bitrate");
    prop(c, "Duration")->d = fDuration; prop(c, "Channels")->i = maxChannels;
    prop(c, "MinSize")->d = fDuration * (ms_num(video, "minbitrate") + ab) / 8 / 1048576;
    prop(c, "MaxSize")->d = fDuration * (ms_num(video, "maxbitrate") + ab) / 8 / 1048576;
    return c;
}
double moviestudio_amf2_IBitrateCalculator_getMinSize(Obj *o) { return prop(o, "MinSize")->d; }
double moviestudio_amf2_IBitrateCalculator_getMaxSize(Obj *o) { return prop(o, "MaxSize")->d; }
static double out_quality(Obj *video, double fLength, double fBits, double ab, double *vb)   /* quality of fBits for fLength seconds */
{
    double vmin = ms_num(video, "minbitrate"), vmax = ms_num(video, "maxbitrate"), q;
    *vb = fLength > 0 ? fBits / fLength - ab : vmax;
    q = vmax > vmin ? (*vb - vmin) / (vmax - vmin) : 1;
    q = q < 0 ? 0 : q > 1 ? 1 : q;
    *vb = vmin + q * (vmax - vmin);
    return q;
}
Obj *moviestudio_amf2_IBitrateCalculator_getResultForSize(Obj *o, double fSizeMB, Obj *aspect, Obj *audio)
{
    Obj *r = newobj("CBitrateCalculatorResult"), *aq = out_audioQuality(audio, (int)prop(o, "Channels")->i);
    double vb, ab = ms_num(aq, "bitrate");
    prop(r, "Quality")->d = out_quality(out_parent(aspect), prop(o, "Duration")->d, fSizeMB * 1048576 * 8, ab, &vb);
    prop(r, "VideoBitrate")->d = vb;
    prop(r, "<quality>")->i = (intptr_t)ms_child(aspect, "quality", 0);
    prop(r, "<audioquality>")->i = (intptr_t)aq;
    return r;
}
double moviestudio_amf2_IBitrateCalculatorResult_getQuality(Obj *o) { return prop(o, "Quality")->d; }

/* encoder input: a title and the items of one disc title */
Obj *moviestudio_videoencoder_createEncoderInput(void) { return newobj("CEncoderInput"); }
STR(videoencoder_EncoderInput, Title)
void moviestudio_videoencoder_EncoderInput_addItemData(Obj *o, Obj *item) { addkid(o, item); }

/* progress: the object handed to the callback; its picture is blank (Picture_* read Width, Height, FrameTime) */
DBL(amf2_videoencoder_progress, Progress) DBL(amf2_videoencoder_progress, IndividualProgress)
INT(amf2_videoencoder_progress, Id) INT(amf2_videoencoder_progress, ProgressType)
STR(amf2_videoencoder_progress, VideoPluginName) STR(amf2_videoencoder_progress, AudioPluginName)
Obj *moviestudio_amf2_videoencoder_progress_getPicture(Obj *o) { return kid(o, 0); }

typedef struct { Obj *progress; OutCallback cb; void *user; FILE *f; double length; } OutRun;
static void out_start(OutRun *r, Obj *video, Obj *audio, Obj *quality, OutCallback cb, void *user)
{
    Obj *pic = newobj("Picture");
    r->progress = newobj("CVideoEncoderProgress"); r->cb = cb; r->user = user; r->length = 0;
    setstr(prop(r->progress, "VideoPluginName"), video ? str(prop(video, "type")) : g_empty);
    setstr(prop(r->progress, "AudioPluginName"), audio ? str(prop(audio, "type")) : g_empty);
    prop(pic, "Width")->i = (int64_t)ms_num(quality, "width"); prop(pic, "Height")->i = (int64_t)ms_num(quality, "height");
    addkid(r->progress, pic);
}
static int out_report(OutRun *r, int type, double fProgress, int id, double fTime)   /* 0 when the caller aborts */
{
    prop(r->progress, "ProgressType")->i = type; prop(r->progress, "Progress")->d = fProgress;
    prop(r->progress, "IndividualProgress")->d = type == OUT_PICTURE ? 1 : fProgress; prop(r->progress, "Id")->i = id;
    prop(kid(r->progress, 0), "FrameTime")->d = fTime;
    return !r->cb || r->cb(r->progress, r->user) != 0;
}
static double out_length(Obj **items, int n)   /* the latest end time */
{
    double l = 0; int i;
    for (i = 0; i < n; ++i) { double e = ms_num(items[i], "StartTime") + ms_num(items[i], "Duration"); if (e > l) l = e; }
    return l;
}
static int out_items(OutRun *r, Obj **items, int n, int *done, int total)   /* lists and reports the items */
{
    int i;
    for (i = 0; i < n; ++i) {
        char uri[4096];
        out_text(items[i], "URI", uri, sizeof uri);
        fprintf(r->f, "%s start %.3f length %.3f source %s\n", items[i]->cls, ms_num(items[i], "StartTime"),
                ms_num(items[i], "Duration"), uri);
        if (!out_report(r, OUT_PICTURE, (double)++*done / total, i, ms_num(items[i], "StartTime"))) return 0;
    }
    return 1;
}
static int32_t out_finish(OutRun *r, const wch *uri, int ok)   /* an aborted target is removed */
{
    char path[4096];
    if (ok) ok = out_report(r, OUT_END, 1, 0, r->length);
    fclose(r->f);
    if (!ok && ms_path(uri, path, sizeof path))
        ms_remove(path);
    return ok ? 1 : 0;
}
static void out_profileLine(FILE *f, Obj *part)   /* format and profile a video or audio part belongs to */
{
    char format[256], profile[256], ext[32];
    out_text(out_parent(out_parent(part)), "text", format, sizeof format);
    out_text(out_parent(part), "text", profile, sizeof profile); out_text(out_parent(part), "extension", ext, sizeof ext);
    fprintf(f, "format: %s, %s (%s)\n", format, profile, ext);
}
static void out_audioLine(FILE *f, Obj *audio, Obj *aq)
{
    char type[64];
    out_text(audio, "type", type, sizeof type);
    fprintf(f, "audio: %s, %d channels, %d Hz, %d kbit/s\n", type, (int)ms_num(aq, "channels"), (int)ms_num(aq, "samplerate"), (int)(ms_num(aq, "bitrate") / 1000));
}

int32_t moviestudio_amf2_videoencoder_encodeVideo(Obj **items, int32_t n, const wch *target, Obj *video, Obj *audio, Obj *result,
                                                  int32_t num, int32_t den, OutCallback cb, void *user)
{
    OutRun r; int done = 0; char type[64]; Obj *quality = (Obj *)(intptr_t)prop(result, "<quality>")->i;
    out_start(&r, video, audio, quality, cb, user);
    if (!(r.f = ms_fopen(target, "w"))) return 0;
    r.length = out_length(items, n);
    out_profileLine(r.f, video ? video : audio); out_text(video, "type", type, sizeof type);
    fprintf(r.f, "video: %s, %dx%d, %d kbit/s, %.3f frames/s, quality %.2f\n", type, (int)ms_num(quality, "width"), (int)ms_num(quality, "height"),
            (int)(ms_num(result, "VideoBitrate") / 1000), num ? (double)den / num : 0, ms_num(result, "Quality"));
    out_audioLine(r.f, audio, (Obj *)(intptr_t)prop(result, "<audioquality>")->i);
    fprintf(r.f, "length: %.3f\nitems: %d\n", r.length, (int)n);
    return out_finish(&r, target, out_report(&r, OUT_PLUGINS, 0, 0, 0) && out_report(&r, OUT_START, 0, 0, 0) && out_items(&r, items, n, &done, n ? n : 1));
}
int32_t moviestudio_amf2_videoencoder_encodeAudio(Obj **items, int32_t n, const wch *target, Obj *audio, int32_t nQuality, OutCallback cb, void *user)
{
    OutRun r; int done = 0;
    out_start(&r, NULL, audio, NULL, cb, user);
    if (!(r.f = ms_fopen(target, "w"))) return 0;
    r.length = out_length(items, n);
    out_profileLine(r.f, audio); out_audioLine(r.f, audio, ms_child(audio, "quality", nQuality));
    fprintf(r.f, "length: %.3f\nitems: %d\n", r.length, (int)n);
    return out_finish(&r, target, out_report(&r, OUT_PLUGINS, 0, 0, 0) && out_report(&r, OUT_START, 0, 0, 0) && out_items(&r, items, n, &done, n ? n : 1));
}

/* DVD and Blu-ray: the disc format of profile.xml in the profile folder, the profile for the resolution
 * asked, the quality for the TV standard; the bitrate fills the medium (its size is the format's
 * parameter "mediasize<index>", in bytes) */
typedef struct { Obj *format, *profile, *video, *quality, *audio, *aq; double length, capacity, vb, q; } OutDisc;
static int out_disc(OutDisc *d, Obj **inputs, int n, const wch *folder, int subtype, int bPal, int bWide, int size)
{
    wch *uri = out_join(folder, "profile.xml"); Obj *formats = ms_xmlroot(ms_fopen(uri, "rb"), "profiles"), *p, *q; char key[32], s[16]; int i;
    free(uri);
    memset(d, 0, sizeof *d);
    for (i = 0; (p = ms_child(formats, "format", i)); ++i) if (ms_word(p, "subtype", out_subTypes) == subtype) d->format = p;
    for (i = 0; (p = ms_child(d->format, "profile", i)); ++i)   /* Blu-ray: 1080 lines when the flag is set, as the program passes it */
        if (!d->profile || (subtype == OUT_BURNBLURAY && ms_word(p, "type", out_profileTypes) == (bWide ? 3 : 2))) d->profile = p;
    d->video = ms_child(d->profile, "video", 0); d->audio = ms_child(d->profile, "audio", 0);
    p = ms_child(d->video, subtype == OUT_BURNBLURAY || bWide ? "aspect169" : "aspect43", 0);
    for (i = 0; (q = ms_child(p, "quality", i)); ++i) {
        out_text(q, "standard", s, sizeof s);
        if (!d->quality || !strcmp(s, bPal ? "pal" : "ntsc")) d->quality = q;
    }
    d->aq = ms_child(d->audio, "quality", 0);
    snprintf(key, sizeof key, "mediasize%d", size);
    for (i = 0; (p = ms_child(d->format, "parameter", i)); ++i) { out_text(p, "name", s, sizeof s); if (!strcmp(s, key)) d->capacity = ms_num(p, "value"); }
    for (i = 0; i < n; ++i) d->length += out_length(inputs[i]->kids, inputs[i]->nkids);
    d->q = out_quality(d->video, d->length, d->capacity * 8, ms_num(d->aq, "bitrate"), &d->vb);
    return d->quality && d->capacity > 0;
}
static int32_t out_encodeDisc(Obj **inputs, int n, const wch *folder, const wch *target, const wch *menu, const wch *title, int subtype,
                              int bPal, int bWide, int size, OutCallback cb, void *user)
{
    OutDisc d; OutRun r; wch *uri; char path[4096], text[4096]; int i, done = 0, total = 0, ok;
    if (!out_disc(&d, inputs, n, folder, subtype, bPal, bWide, size) || !ms_path(target, path, sizeof path) || ms_mkdirs(path)) return 0;
    uri = out_join(target, subtype == OUT_BURNDVD ? "dvd.txt" : "bluray.txt");
    out_start(&r, d.video, d.audio, d.quality, cb, user);
    r.f = ms_fopen(uri, "w");
    if (!r.f) { free(uri); return 0; }
    out_profileLine(r.f, d.video); out_text(d.video, "type", text, sizeof text);
    fprintf(r.f, "video: %s, %dx%d, %s, %d kbit/s, quality %.2f, medium %d (%.0f bytes)\n", text, (int)ms_num(d.quality, "width"),
            (int)ms_num(d.quality, "height"), bPal ? "PAL" : "NTSC", (int)(d.vb / 1000), d.q, size, d.capacity);
    out_audioLine(r.f, d.audio, d.aq);
    ms_utf8(title, text, sizeof text); fprintf(r.f, "disc title: %s\n", text);
    ms_utf8(menu, text, sizeof text); fprintf(r.f, "menu: %s\n", text);
    r.length = d.length;
    fprintf(r.f, "length: %.3f\ntitles: %d\n", d.length, n);
    for (i = 0; i < n; ++i) total += inputs[i]->nkids;
    ok = out_report(&r, OUT_PLUGINS, 0, 0, 0) && out_report(&r, OUT_START, 0, 0, 0);
    for (i = 0; ok && i < n; ++i) {
        out_text(inputs[i], "Title", text, sizeof text);
        fprintf(r.f, "title %d: %s, %d items\n", i + 1, text, inputs[i]->nkids);
        ok = out_items(&r, inputs[i]->kids, inputs[i]->nkids, &done, total ? total : 1);
    }
    ok = out_finish(&r, uri, ok);
    free(uri);
    return ok;
}
int32_t moviestudio_amf2_videoencoder_encodeDVD(Obj **inputs, int32_t n, const wch *profiles, const wch *target, const wch *menu, const wch *title,
                                                int32_t bPal, int32_t b169, int32_t size, OutCallback cb, void *user)
{
    return out_encodeDisc(inputs, n, profiles, target, menu, title, OUT_BURNDVD, bPal, b169, size, cb, user);
}
int32_t moviestudio_amf2_videoencoder_encodeBluray(Obj **inputs, int32_t n, const wch *profiles, const wch *target, const wch *menu, const wch *title,
                                                   int32_t bPal, int32_t b1080, int32_t size, OutCallback cb, void *user)
{
    return out_encodeDisc(inputs, n, profiles, target, menu, title, OUT_BURNBLURAY, bPal, b1080, size, cb, user);
}
double moviestudio_amf2_videoencoder_getDVDQuality(Obj **inputs, int32_t n, const wch *profiles, const wch *menu, int32_t bPal, int32_t b169, int32_t size)
{
    OutDisc d;
    return out_disc(&d, inputs, n, profiles, OUT_BURNDVD, bPal, b169, size) ? d.q : 0;
}
double moviestudio_amf2_videoencoder_getBlurayQuality(Obj **inputs, int32_t n, const wch *profiles, const wch *menu, int32_t bPal, int32_t b1080, int32_t size)
{
    OutDisc d;
    return out_disc(&d, inputs, n, profiles, OUT_BURNBLURAY, bPal, b1080, size) ? d.q : 0;
}

/* burning and erasing need a drive: the drive stand-in finds none, so there is nothing to write to */
int32_t moviestudio_videoencoder_burnDVD(void *adav, void *drive, const wch *folder, const wch *title, double fSpeed, void *cb, void *user) { return 0; }
int32_t moviestudio_videoencoder_burnBluray(void *adav, void *drive, const wch *folder, const wch *title, double fSpeed, void *cb, void *user) { return 0; }
int32_t moviestudio_videoencoder_eraseDisc(void *adav, void *drive, void *cb, void *user) { return 0; }
