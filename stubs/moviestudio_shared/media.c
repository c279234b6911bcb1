/* Stand-in for the native engine moviestudio_shared.dll: media sources, media info, pictures,
 * still and video preview, track commands and the audio normalizer. There is no decoder: a
 * source or media file reads the RIFF headers of an AVI (avih, strh, strf) or WAV (fmt, data)
 * file, and any other file fails to open. Pictures are blank (opaque black) of the size asked.
 * The video preview keeps the items it plays, its state, position (advanced by the clock while
 * playing), loop flag and volume; it shows nothing.
 * A picture is an object of class "Picture" with the values "Width", "Height" (i) and
 * "FrameTime" (d). */
#include "ms.h"
#include <ctype.h>
#ifdef _WIN32
#include <windows.h>
#define media_seek _fseeki64   /* files past 2 GB */
#define media_tell _ftelli64
#else
#include <time.h>
#define media_seek fseeko
#define media_tell ftello
#endif

enum { MEDIA_STOPPED = 1, MEDIA_PLAYING = 2, MEDIA_PAUSED = 3, MEDIA_PLAYTIME = 4 };
enum { MEDIA_CODEC_UNKNOWN = 0, MEDIA_CODEC_AVC = 1, MEDIA_CODEC_AAC = 2, MEDIA_CODEC_PCM = 3, MEDIA_CODEC_MPEG_VIDEO = 4,
       MEDIA_CODEC_MPEG_AUDIO = 5, MEDIA_CODEC_WMA = 7, MEDIA_CODEC_AC3 = 8, MEDIA_CODEC_MPEG4 = 9 };

static uint32_t media_le32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }
static uint16_t media_le16(const unsigned char *b) { return (uint16_t)(b[0] | b[1] << 8); }
/* the codec of a stream from its WAVE format tag or its video fourcc */
static int media_codec(const Obj *s, int64_t code)
{
    static const char *avc = " H264 X264 AVC1 ", *mpeg4 = " XVID DIVX DX50 FMP4 MP4V ", *mpeg = " MPG1 MPG2 MPEG ";
    char c[7] = " ____ "; int i;
    if (!strcmp(s->cls, "CAudioStream"))
        return code == 1 ? MEDIA_CODEC_PCM : code == 0x50 || code == 0x55 ? MEDIA_CODEC_MPEG_AUDIO : code == 0x2000 ? MEDIA_CODEC_AC3
             : code == 0xFF || code == 0x1610 ? MEDIA_CODEC_AAC : code == 0x160 || code == 0x161 ? MEDIA_CODEC_WMA : MEDIA_CODEC_UNKNOWN;
    for (i = 0; i < 4; ++i) { int ch = (int)(code >> (8 * i)) & 0xFF; if (ch) c[i + 1] = (char)toupper(ch); }
    return strstr(avc, c) ? MEDIA_CODEC_AVC : strstr(mpeg4, c) ? MEDIA_CODEC_MPEG4 : strstr(mpeg, c) ? MEDIA_CODEC_MPEG_VIDEO : MEDIA_CODEC_UNKNOWN;
}

/* walks the chunks from the current position to end; LIST hdrl/strl are entered, movi is skipped */
static void media_chunks(FILE *f, int64_t end, Obj *o)
{
    unsigned char c[12], b[64];
    while (media_tell(f) + 8 <= end && fread(c, 1, 8, f) == 8) {
        int64_t size = media_le32(c + 4), next;
        Obj *s = o->nkids ? o->kids[o->nkids - 1] : NULL;
        if (size > end - media_tell(f)) size = end - media_tell(f);
        next = media_tell(f) + size + (size & 1);
        memset(b, 0, sizeof b);
        if (!memcmp(c, "LIST", 4)) {
            if (fread(c + 8, 1, 4, f) == 4 && (!memcmp(c + 8, "hdrl", 4) || !memcmp(c + 8, "strl", 4))) media_chunks(f, next, o);
        } else if (!memcmp(c, "data", 4)) prop(o, "DataBytes")->i = size;
        else if (fread(b, 1, size < 64 ? (size_t)size : 64, f)) {
            if (!memcmp(c, "avih", 4)) {
                prop(o, "MicroSecPerFrame")->i = media_le32(b); prop(o, "Frames")->i = media_le32(b + 16);
                prop(o, "Width")->i = media_le32(b + 32); prop(o, "Height")->i = media_le32(b + 36);
            } else if (!memcmp(c, "strh", 4) || !memcmp(c, "fmt ", 4)) {   /* a stream starts: AVI strh, or WAV fmt */
                s = newobj(c[0] == 'f' || !memcmp(b, "auds", 4) ? "CAudioStream" : !memcmp(b, "vids", 4) ? "CVideoStream" : "CStream");
                prop(s, "Index")->i = o->nkids; addkid(o, s);
                if (c[0] == 's') {
                    prop(s, "Handler")->i = media_le32(b + 4); prop(s, "Scale")->i = media_le32(b + 20);
                    prop(s, "Rate")->i = media_le32(b + 24); prop(s, "Length")->i = media_le32(b + 32);
                }
            }
            if (s && (!memcmp(c, "strf", 4) || !memcmp(c, "fmt ", 4))) {
                if (!strcmp(s->cls, "CVideoStream")) {   /* BITMAPINFOHEADER */
                    int32_t h = (int32_t)media_le32(b + 8);
                    prop(s, "Width")->i = media_le32(b + 4); prop(s, "Height")->i = h < 0 ? -h : h;
                    if (media_le32(b + 16)) prop(s, "Handler")->i = media_le32(b + 16);
                } else if (!strcmp(s->cls, "CAudioStream")) {   /* WAVEFORMATEX */
                    prop(s, "Tag")->i = media_le16(b); prop(s, "Channels")->i = media_le16(b + 2);
                    prop(s, "SampleRate")->i = media_le32(b + 4); prop(s, "AvgBytes")->i = media_le32(b + 8);
                    prop(s, "Bits")->i = media_le16(b + 14);
                }
            }
        }
        media_seek(f, next, SEEK_SET);
    }
}

/* the file's streams as children (CVideoStream / CAudioStream, with their length in "Duration");
   NULL when the file is missing or is no RIFF AVI or WAV file */
static Obj *media_read(const wch *uri, const char *cls)
{
    FILE *f = ms_fopen(uri, "rb"); unsigned char h[12]; int64_t end; int i; Obj *o;
    if (!f) return NULL;
    media_seek(f, 0, SEEK_END); end = media_tell(f); media_seek(f, 0, SEEK_SET);
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) || (memcmp(h + 8, "AVI ", 4) && memcmp(h + 8, "WAVE", 4))) { fclose(f); return NULL; }
    o = newobj(cls);
    setcstr(prop(o, "Format"), h[8] == 'A' ? "AVI" : "WAVE");
    if (end > 8 + (int64_t)media_le32(h + 4)) end = 8 + (int64_t)media_le32(h + 4);
    media_chunks(f, end, o);
    fclose(f);
    for (i = 0; i < o->nkids; ++i) {
        Obj *s = o->kids[i]; int64_t rate = prop(s, "Rate")->i, avg = prop(s, "AvgBytes")->i;
        double d = rate ? (double)prop(s, "Length")->i * (double)prop(s, "Scale")->i / (double)rate : 0;
        if (!strcmp(s->cls, "CVideoStream")) {
            if (!d) d = (double)prop(o, "Frames")->i * (double)prop(o, "MicroSecPerFrame")->i / 1e6;
            if (!prop(s, "Width")->i) { prop(s, "Width")->i = prop(o, "Width")->i; prop(s, "Height")->i = prop(o, "Height")->i; }
        } else if (h[8] == 'W' && avg) d = (double)prop(o, "DataBytes")->i / (double)avg;
        prop(s, "Duration")->d = d;
        prop(s, "CodecID")->i = media_codec(s, prop(s, strcmp(s->cls, "CVideoStream") ? "Tag" : "Handler")->i);
        if (d > prop(o, "Duration")->d) prop(o, "Duration")->d = d;
    }
    return o;
}

/* sources: opened once the headers are read; the position advances by one frame per picture */
static Obj *media_source(const wch *uri, const char *cls, const char *stream)
{
    Obj *o = media_read(uri, cls), *s = o ? ms_child(o, stream, 0) : NULL;
    if (!s || prop(s, "Duration")->d <= 0 || (!strcmp(stream, "CVideoStream") && !prop(s, "Rate")->i)) return NULL;
    prop(o, "Duration")->d = prop(s, "Duration")->d;
    if (!strcmp(stream, "CVideoStream")) prop(o, "FrameDuration")->d = (double)prop(s, "Scale")->i / (double)prop(s, "Rate")->i;
    prop(o, "Opened")->i = 1;
    return o;
}
Obj *moviestudio_IVideoSource_create(const wch *uri) { return media_source(uri, "IVideoSource", "CVideoStream"); }
Obj *moviestudio_IVideoSource_createForTesting(const wch *uri) { return media_source(uri, "IVideoSource", "CVideoStream"); }
Obj *moviestudio_IAudioSource_create(const wch *uri) { return media_source(uri, "IAudioSource", "CAudioStream"); }
int32_t moviestudio_ISource_isOpened(Obj *o) { return (int32_t)prop(o, "Opened")->i; }
int32_t moviestudio_ISource_isEOF(Obj *o) { return prop(o, "Position")->d >= prop(o, "Duration")->d; }
void moviestudio_ISource_open(Obj *o) { prop(o, "Opened")->i = 1; }
void moviestudio_ISource_close(Obj *o) { prop(o, "Opened")->i = 0; }
double moviestudio_ISource_getDuration(Obj *o) { return prop(o, "Duration")->d; }
void moviestudio_ISource_skipToTime(Obj *o, double t)
{
    double fd = prop(o, "FrameDuration")->d;
    if (t < 0) t = 0;
    prop(o, "Position")->d = fd > 0 ? (double)(int64_t)(t / fd + 1e-9) * fd : t;   /* the frame that shows at t */
}
int32_t moviestudio_IVideoSource_getWidth(Obj *o) { return (int32_t)prop(ms_child(o, "CVideoStream", 0), "Width")->i; }
int32_t moviestudio_IVideoSource_getHeight(Obj *o) { return (int32_t)prop(ms_child(o, "CVideoStream", 0), "Height")->i; }
double moviestudio_IVideoSource_getFrameDuration(Obj *o) { return prop(o, "FrameDuration")->d; }
int32_t moviestudio_IVideoSource_getFrameRateNum(Obj *o) { return (int32_t)prop(ms_child(o, "CVideoStream", 0), "Scale")->i; }
int32_t moviestudio_IVideoSource_getFrameRateDen(Obj *o) { return (int32_t)prop(ms_child(o, "CVideoStream", 0), "Rate")->i; }
/* the aspect a frame is shown at (the callers take display width = height * num / den); no vprp
   is read, so pixels are square and it is width : height, reduced */
static int64_t media_gcd(int64_t a, int64_t b) { while (b) { int64_t t = a % b; a = b; b = t; } return a ? a : 1; }
static int32_t media_aspect(Obj *s, const char *key) { return (int32_t)(prop(s, key)->i / media_gcd(prop(s, "Width")->i, prop(s, "Height")->i)); }
int32_t moviestudio_IVideoSource_getPixelAspectNum(Obj *o) { return media_aspect(ms_child(o, "CVideoStream", 0), "Width"); }
int32_t moviestudio_IVideoSource_getPixelAspectDen(Obj *o) { return media_aspect(ms_child(o, "CVideoStream", 0), "Height"); }

/* pictures */
static Obj *media_picture(double w, double h, double t)
{
    Obj *p = newobj("Picture");
    prop(p, "Width")->i = (int64_t)(w + 0.5); prop(p, "Height")->i = (int64_t)(h + 0.5); prop(p, "FrameTime")->d = t;
    return p;
}
Obj *moviestudio_IVideoSource_getNextPicture(Obj *o, int32_t bPreview)
{
    double t = prop(o, "Position")->d;
    if (t >= prop(o, "Duration")->d) return NULL;
    prop(o, "Position")->d = t + prop(o, "FrameDuration")->d;
    return media_picture((double)moviestudio_IVideoSource_getWidth(o), (double)moviestudio_IVideoSource_getHeight(o), t);
}
double moviestudio_Picture_getFrameTime(Obj *p) { return prop(p, "FrameTime")->d; }
int32_t moviestudio_Picture_getWidth(Obj *p) { return (int32_t)prop(p, "Width")->i; }
int32_t moviestudio_Picture_getHeight(Obj *p) { return (int32_t)prop(p, "Height")->i; }
/* BGRA rows of opaque black at the caller's pitch */
int32_t moviestudio_Picture_putRGBImageInBuffer(Obj *p, unsigned char *buf, int32_t pitch, int32_t x, int32_t y, int32_t w, int32_t h)
{
    int32_t r, c;
    if (!buf || x < 0 || y < 0 || w < 0 || h < 0 || x + w > prop(p, "Width")->i || y + h > prop(p, "Height")->i || pitch < w * 4) return MS_PARAMETERS;
    for (r = 0; r < h; ++r)
        for (c = 0; c < w; ++c) { unsigned char *px = buf + (size_t)r * pitch + (size_t)c * 4; px[0] = px[1] = px[2] = 0; px[3] = 255; }
    return MS_OK;
}
/* the same pixels in a buffer the picture keeps (until the next call) */
void *moviestudio_Picture_getRGBImage(Obj *p, int32_t x, int32_t y, int32_t w, int32_t h)
{
    Prop *k = prop(p, "<rgb>");
    free((void *)(intptr_t)k->i); k->i = 0;
    if (w <= 0 || h <= 0) return NULL;
    k->i = (intptr_t)malloc((size_t)w * h * 4);
    if (moviestudio_Picture_putRGBImageInBuffer(p, (unsigned char *)(intptr_t)k->i, w * 4, x, y, w, h) != MS_OK) { free((void *)(intptr_t)k->i); k->i = 0; }
    return (void *)(intptr_t)k->i;
}
Obj *moviestudio_stillpreview_createpicture(Obj **items, int32_t n, double t, double w, double h) { return media_picture(w, h, t); }

/* media info: the same headers, streams in file order */
Obj *moviestudio_amf2_mediainfo_createMediaFile(const wch *uri) { Obj *o = media_read(uri, "MediaFile"); return o && ms_count(o, "CVideoStream") + ms_count(o, "CAudioStream") ? o : NULL; }
double moviestudio_amf2_mediainfo_mediafile_getDuration(Obj *o) { return prop(o, "Duration")->d; }
int32_t moviestudio_amf2_mediainfo_mediafile_getVideoStreamCount(Obj *o) { return ms_count(o, "CVideoStream"); }
int32_t moviestudio_amf2_mediainfo_mediafile_getAudioStreamCount(Obj *o) { return ms_count(o, "CAudioStream"); }
Obj *moviestudio_amf2_mediainfo_mediafile_getVideoStream(Obj *o, int32_t i) { return ms_child(o, "CVideoStream", i); }
Obj *moviestudio_amf2_mediainfo_mediafile_getAudioStream(Obj *o, int32_t i) { return ms_child(o, "CAudioStream", i); }
int32_t moviestudio_amf2_mediainfo_stream_getCodecID(Obj *s) { return (int32_t)prop(s, "CodecID")->i; }
int32_t moviestudio_amf2_mediainfo_stream_getIndex(Obj *s) { return (int32_t)prop(s, "Index")->i; }
double moviestudio_amf2_mediainfo_stream_getDuration(Obj *s) { return prop(s, "Duration")->d; }
int32_t moviestudio_amf2_mediainfo_audiostream_getSampleRate(Obj *s) { return (int32_t)prop(s, "SampleRate")->i; }
int32_t moviestudio_amf2_mediainfo_audiostream_getChannelCount(Obj *s) { return (int32_t)prop(s, "Channels")->i; }
int32_t moviestudio_amf2_mediainfo_audiostream_getBytesPerSample(Obj *s) { return (int32_t)(prop(s, "Bits")->i / 8); }
int32_t moviestudio_amf2_mediainfo_videostream_getWidth(Obj *s) { return (int32_t)prop(s, "Width")->i; }
int32_t moviestudio_amf2_mediainfo_videostream_getHeight(Obj *s) { return (int32_t)prop(s, "Height")->i; }
double moviestudio_amf2_mediainfo_videostream_getDisplayAspectNum(Obj *s) { return media_aspect(s, "Width"); }
double moviestudio_amf2_mediainfo_videostream_getDisplayAspectDen(Obj *s) { return media_aspect(s, "Height"); }
/* a text for the log: the path, its size and what the headers say; NULL for a missing file */
const wch *moviestudio_amf2_mediainfo_fetchMediaInfoForLogging(const wch *uri)
{
    static Obj media_log; char path[4096], text[8192]; size_t n; int i; int64_t size; Obj *o;
    FILE *f = ms_fopen(uri, "rb");
    if (!f) return NULL;
    media_seek(f, 0, SEEK_END); size = media_tell(f); fclose(f);
    ms_path(uri, path, sizeof path);
    o = media_read(uri, "MediaFile");
    n = (size_t)snprintf(text, sizeof text, "Complete name: %s\nFile size: %.0f bytes\nFormat: ", path, (double)size);
    if (!o) n += (size_t)snprintf(text + n, sizeof text - n, "unknown (no RIFF AVI or WAVE)\n");
    else {
        char fmt[8]; narrow(str(prop(o, "Format")), fmt, sizeof fmt);
        n += (size_t)snprintf(text + n, sizeof text - n, "%s\nDuration: %.3f s\n", fmt, prop(o, "Duration")->d);
        for (i = 0; i < o->nkids && n < sizeof text - 200; ++i) {
            Obj *s = o->kids[i];
            if (!strcmp(s->cls, "CVideoStream"))
                n += (size_t)snprintf(text + n, sizeof text - n, "Video #%d: %dx%d, %d/%d fps, %.3f s, codec %d\n", i, (int)prop(s, "Width")->i, (int)prop(s, "Height")->i,
                                      (int)prop(s, "Rate")->i, (int)prop(s, "Scale")->i, prop(s, "Duration")->d, (int)prop(s, "CodecID")->i);
            else if (!strcmp(s->cls, "CAudioStream"))
                n += (size_t)snprintf(text + n, sizeof text - n, "Audio #%d: %d channels, %d Hz, %d bits, %.3f s, codec %d\n", i, (int)prop(s, "Channels")->i,
                                      (int)prop(s, "SampleRate")->i, (int)prop(s, "Bits")->i, prop(s, "Duration")->d, (int)prop(s, "CodecID")->i);
        }
    }
    return setcstr(prop(&media_log, "Text"), text);
}

/* track commands: Type is the command's class, Target the name it was made for */
static Obj *media_command(const char *cls, const wch *target) { Obj *o = newobj(cls); setcstr(prop(o, "Type"), cls); setstr(prop(o, "Target"), target); return o; }
const wch *moviestudio_amf2_ITrackCommand_getType(Obj *o) { return str(prop(o, "Type")); }
const wch *moviestudio_amf2_ITrackCommand_getTarget(Obj *o) { return str(prop(o, "Target")); }
Obj *moviestudio_amf2_CSetVideoMirrorCommand_create(const wch *target) { return media_command("CSetVideoMirrorCommand", target); }
BOOL(amf2_CSetVideoMirrorCommand, MirrorH) BOOL(amf2_CSetVideoMirrorCommand, MirrorV)
Obj *moviestudio_amf2_CSetVideoRotationCommand_create(const wch *target) { return media_command("CSetVideoRotationCommand", target); }
DBL(amf2_CSetVideoRotationCommand, RotationRadians)
/* shader parameters are children holding "Name" and "Value", in the order added */
Obj *moviestudio_amf2_CSetShaderParameterCommand_create(const wch *target) { return media_command("CSetShaderParameterCommand", target); }
static Obj *media_parameter(Obj *o, const wch *name)
{
    int i; size_t n = wlen(name);
    for (i = 0; i < o->nkids; ++i) { wch *s = str(prop(o->kids[i], "Name")); if (wlen(s) == n && !memcmp(s, name, n * sizeof(wch))) return o->kids[i]; }
    return NULL;
}
void moviestudio_amf2_CSetShaderParameterCommand_addParameter(Obj *o, const wch *name, double v)
{
    Obj *p = media_parameter(o, name);
    if (!p) { p = newobj("Parameter"); setstr(prop(p, "Name"), name); addkid(o, p); }
    prop(p, "Value")->d = v;
}
int32_t moviestudio_amf2_CSetShaderParameterCommand_getParameterCount(Obj *o) { return o->nkids; }
const wch *moviestudio_amf2_CSetShaderParameterCommand_getParameterName(Obj *o, int32_t i) { return kid(o, i) ? str(prop(kid(o, i), "Name")) : g_empty; }
double moviestudio_amf2_CSetShaderParameterCommand_getParameterValue(Obj *o, int32_t i) { return kid(o, i) ? prop(kid(o, i), "Value")->d : 0; }
double moviestudio_amf2_CSetShaderParameterCommand_getParameterValueByName(Obj *o, const wch *name) { Obj *p = media_parameter(o, name); return p ? prop(p, "Value")->d : 0; }
int32_t moviestudio_amf2_CSetShaderParameterCommand_hasParameter(Obj *o, const wch *name) { return media_parameter(o, name) != NULL; }

/* video preview: the items played are its children; the commands it processed are kept in "<commands>" */
static double media_clock(void)
{
#ifdef _WIN32
    LARGE_INTEGER f, c; QueryPerformanceFrequency(&f); QueryPerformanceCounter(&c); return (double)c.QuadPart / (double)f.QuadPart;
#else
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return (double)t.tv_sec + (double)t.tv_nsec / 1e9;
#endif
}
/* the end of the last item */
static double media_length(Obj *o)
{
    double len = 0; int i;
    for (i = 0; i < o->nkids; ++i) { double e = prop(o->kids[i], "StartTime")->d + prop(o->kids[i], "Duration")->d; if (e > len) len = e; }
    return len;
}
/* the play time now; playing past the end loops or stops (back at the start) */
static double media_playtime(Obj *o)
{
    double len, t = prop(o, "Position")->d;
    if (prop(o, "State")->i != MEDIA_PLAYING) return t;
    len = media_length(o); t += media_clock() - prop(o, "Since")->d;
    if (t < len) return t;
    if (prop(o, "Loop")->i && len > 0) return t - len * (double)(int64_t)(t / len);
    prop(o, "State")->i = MEDIA_STOPPED; prop(o, "Position")->d = 0;
    return 0;
}
Obj *moviestudio_videopreview_createinstance(void *parent, double volume, int32_t bResetAudio, const wch *skin, const wch *effects1, const wch *effects2, void **ppHandle)
{
    Obj *o = newobj("VideoPreview");
    prop(o, "Volume")->d = volume; prop(o, "State")->i = MEDIA_STOPPED;
    prop(o, "<commands>")->i = (intptr_t)newobj("Commands");
#ifdef _WIN32
    /* the host embeds a child window of its parent; nothing is drawn in it */
    *ppHandle = CreateWindowExW(0, L"STATIC", L"", WS_CHILD | WS_VISIBLE, 0, 0, 1, 1, (HWND)parent, NULL, GetModuleHandleW(NULL), NULL);
#else
    *ppHandle = o;   /* no window system: the handle names the preview */
#endif
    return o;
}
int32_t moviestudio_videopreview_playItemDatas(Obj *o, Obj **items, int32_t n, double t)
{
    int32_t i;
    o->nkids = 0;
    for (i = 0; i < n; ++i) if (items[i]) addkid(o, items[i]);
    prop(o, "Position")->d = t > 0 ? t : 0; prop(o, "Since")->d = media_clock(); prop(o, "State")->i = MEDIA_PLAYING;
    return MS_OK;
}
int32_t moviestudio_videopreview_Play(Obj *o)
{
    if (prop(o, "State")->i != MEDIA_PLAYING) { prop(o, "Since")->d = media_clock(); prop(o, "State")->i = MEDIA_PLAYING; }
    return MS_OK;
}
int32_t moviestudio_videopreview_Pause(Obj *o)
{
    double t = media_playtime(o);
    if (prop(o, "State")->i == MEDIA_PLAYING) { prop(o, "Position")->d = t; prop(o, "State")->i = MEDIA_PAUSED; }
    return MS_OK;
}
int32_t moviestudio_videopreview_Stop(Obj *o) { prop(o, "State")->i = MEDIA_STOPPED; prop(o, "Position")->d = 0; return MS_OK; }
int32_t moviestudio_videopreview_SkipToTime(Obj *o, double t) { prop(o, "Position")->d = t > 0 ? t : 0; prop(o, "Since")->d = media_clock(); return MS_OK; }
double moviestudio_videopreview_queryDoubleAttribute(Obj *o, int32_t a)
{
    double t = media_playtime(o);
    if (a == MEDIA_PLAYTIME) return t;
    return a >= MEDIA_STOPPED && a <= MEDIA_PAUSED && prop(o, "State")->i == a;
}
int32_t moviestudio_videopreview_queryIntAttribute(Obj *o, int32_t a) { return (int32_t)moviestudio_videopreview_queryDoubleAttribute(o, a); }
int32_t moviestudio_videopreview_queryBoolAttribute(Obj *o, int32_t a) { return moviestudio_videopreview_queryDoubleAttribute(o, a) != 0; }
void moviestudio_videopreview_setVolume(Obj *o, double v) { prop(o, "Volume")->d = v; }
double moviestudio_videopreview_getVolume(Obj *o) { return prop(o, "Volume")->d; }
void moviestudio_videopreview_setLoopInfile(Obj *o, int32_t b) { prop(o, "Loop")->i = b; }
void moviestudio_videopreview_setTargetDisplayAspect(Obj *o, int32_t bIs169) { prop(o, "Is169")->i = bIs169; }
void moviestudio_videopreview_setControlsVisible(Obj *o, int32_t bits) { prop(o, "ControlsVisible")->i = bits; }
void moviestudio_viedopreview_setControlsAlwaysVisible(Obj *o, int32_t b) { prop(o, "ControlsAlwaysVisible")->i = b; }
void moviestudio_videopreview_processCommand(Obj *o, Obj *cmd) { if (cmd) addkid((Obj *)(intptr_t)prop(o, "<commands>")->i, cmd); }

/* normalizer: no samples are read; the analysis reports its progress to the end (unless the
   listener stops it) and answers the neutral volume factor */
typedef int32_t (*media_progress)(double fPosition, void *pUserData);
double moviestudio_normalizer_analyzeURI(const wch *uri, double fTargetDB, media_progress listener, void *pUserData)
{
    int i;
    for (i = 0; i <= 10 && listener; ++i) if (!listener(i / 10.0, pUserData)) break;
    return 1.0;
}
double moviestudio_normalizer_analyzeVideo(Obj *item, double fTargetDB, media_progress listener, void *pUserData) { return moviestudio_normalizer_analyzeURI(str(prop(item, "URI")), fTargetDB, listener, pUserData); }
double moviestudio_normalizer_analyzeAudio(Obj *item, double fTargetDB, media_progress listener, void *pUserData) { return moviestudio_normalizer_analyzeURI(str(prop(item, "URI")), fTargetDB, listener, pUserData); }
