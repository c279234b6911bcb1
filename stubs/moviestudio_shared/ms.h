/* Stand-in for the native engine moviestudio_shared.dll: the object model and helpers that
 * the stand-in's .c files share. Objects are handles holding a class name, a unique id, named
 * values and a list of child objects. Strings are UTF-16, as the wrappers marshal them (LPWStr). */
#ifndef MS_H
#define MS_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wch;
typedef struct Prop { char key[128]; double d; int64_t i; wch *s; unsigned char blob[64]; struct Prop *next; } Prop;
typedef struct Obj { char cls[64]; int64_t uid; Prop *props; struct Obj **kids; int nkids, cap; } Obj;
typedef struct { double a, r, g, b; } Color;
typedef struct { double x, y, w, h; } Rect;
typedef struct { double h, v; } Align;
enum { MS_PARAMETERS = -2, MS_ERROR = -1, MS_OK = 0 };

extern wch g_empty[1];
extern Obj g_settings;

size_t wlen(const wch *s);
wch *wdup(const wch *s);
void narrow(const wch *s, char *out, size_t max);
Prop *findprop(Obj *o, const char *key);           /* the named value; NULL when missing (or no object) */
Prop *prop(Obj *o, const char *key);               /* the named value, made when missing */
Prop *wprop(Obj *o, const wch *name);
wch *str(Prop *p);                                 /* "" when nothing is stored */
void setstr(Prop *p, const wch *s);
const wch *setcstr(Prop *p, const char *utf8);     /* stores a UTF-8 text as UTF-16 and answers it */
Obj *newobj(const char *cls);
Obj *cloneobj(const Obj *src);
void addkid(Obj *o, Obj *k);
void removekid(Obj *o, int i);
Obj *kid(Obj *o, int i);
Obj *ms_child(Obj *o, const char *cls, int i);     /* the i-th child of class cls; NULL when none (or no object) */
int32_t ms_count(Obj *o, const char *cls);         /* the children of class cls; 0 for no object */
/* values looked up without adding them (objects read from files are shared between threads) */
const wch *ms_text(Obj *o, const char *key);       /* "" when missing */
double ms_num(Obj *o, const char *key);            /* 0 when missing */
int32_t ms_word(Obj *o, const char *key, const char *const *words); /* the index of the value among words (NULL-ended); 0 when none */

/* files: URIs are "file:///C:/a/b" or "file:///home/a/b", not escaped */
int ms_path(const wch *uri, char *out, size_t max);   /* UTF-8 native path of a file URI; 0 when it is none */
size_t ms_utf8(const wch *s, char *out, size_t max);   /* UTF-16 to UTF-8 */
FILE *ms_fopen(const wch *uri, const char *mode);
FILE *ms_fopenpath(const char *path, const char *mode); /* a UTF-8 path */
void ms_remove(const char *path);                    /* removes the file of a UTF-8 path */
char *ms_readall(FILE *f);                           /* the whole file as text (NULL for no file); closes it */
Obj *ms_xml(FILE *f);                                /* the file's first XML element as an object tree; NULL when none; closes it */
Obj *ms_xmlroot(FILE *f, const char *root);          /* the same when that element is named root, else NULL */
int ms_mkdirs(const char *path);                     /* makes the folder and its parents; 0 on success */
const char *ms_libdir(void);                         /* the folder that holds this library */
const char *ms_userdir(void);                        /* the user's folder of the engine (settings, autosave), made when missing */
const wch *ms_fileuri(Prop *p, const char *path, const char *tail); /* "file://" + path + tail kept in p, a '/' put before a path that has none */
const wch *ms_folderuri(Prop *p, const char *dir, const char *sub); /* "file:///dir/sub/" kept in p; the folder is made */

/* value accessors: moviestudio_<C>_get<N>/set<N> (or is<N>) stored under the key <N> */
#define DBL(C, N) double moviestudio_##C##_get##N(Obj *o) { return prop(o, #N)->d; } \
                  void moviestudio_##C##_set##N(Obj *o, double v) { prop(o, #N)->d = v; }
#define INT(C, N) int32_t moviestudio_##C##_get##N(Obj *o) { return (int32_t)prop(o, #N)->i; } \
                  void moviestudio_##C##_set##N(Obj *o, int32_t v) { prop(o, #N)->i = v; }
#define BOOL(C, N) int32_t moviestudio_##C##_is##N(Obj *o) { return (int32_t)prop(o, #N)->i; } \
                   void moviestudio_##C##_set##N(Obj *o, int32_t v) { prop(o, #N)->i = v; }
#define STR(C, N) const wch *moviestudio_##C##_get##N(Obj *o) { return str(prop(o, #N)); } \
                  void moviestudio_##C##_set##N(Obj *o, const wch *v) { setstr(prop(o, #N), v); }
#define BLOB(C, N, T) void moviestudio_##C##_get##N(Obj *o, T *v) { memcpy(v, prop(o, #N)->blob, sizeof(T)); } \
                      void moviestudio_##C##_set##N(Obj *o, const T *v) { memcpy(prop(o, #N)->blob, v, sizeof(T)); }
#define KIDS(C, N) int32_t moviestudio_##C##_get##N##Count(Obj *o) { return o->nkids; } \
                   Obj *moviestudio_##C##_get##N(Obj *o, int32_t i) { return kid(o, i); } \
                   void moviestudio_##C##_add##N(Obj *o, Obj *k) { addkid(o, k); } \
                   void moviestudio_##C##_remove##N(Obj *o, int32_t i) { removekid(o, i); }
#endif
