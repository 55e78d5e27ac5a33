/*
 * Stand-in for Windows Media Foundation, which Linux lacks: the exports and COM methods that
 * src/MF.cs calls, and nothing else, built into libmfplat.so and libmfreadwrite.so. Each object is
 * a pointer to a table of function pointers with `this` first; only the slots MF.cs calls are
 * filled. Decoding, pixel conversion and H.264 encoding are handed on to FFmpeg's libraries.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libswscale/swscale.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define E_FAIL ((int)0x80004005)
#define MF_E_INVALIDMEDIATYPE ((int)0xC00D36B4)
#define MF_E_ATTRIBUTENOTFOUND ((int)0xC00D36E6)
#define MF_E_BAD_STARTUP_VERSION ((int)0xC00D36E3)
#define FORMAT(x) {x, 0, 0x10, {0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71}}
static const GUID MAJOR = {0x48eba18e, 0xf8c9, 0x4687, {0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f}},
  SUBTYPE = {0xf7e34c9a, 0x42e8, 0x4714, {0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5}},
  SIZE = {0x1652c33d, 0xd6b2, 0x4012, {0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d}},
  RATE = {0xc459a2e8, 0x3d2c, 0x4e44, {0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0}},
  BITRATE = {0x20332624, 0xfb0d, 0x4d9e, {0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e}},
  VIDEO = FORMAT(0x73646976), RGB32 = FORMAT(0x16), H264 = FORMAT(0x34363248);
static const AVRational HNS = {1, 10000000}; /* Media Foundation's 100-ns time unit */

/* Every object starts with its table and reference count; Release (slot 2) frees it at zero. */
typedef struct Obj { void **vt; int refs; void (*drop)(struct Obj *); } Obj;
static int Release(Obj *o) { int n = --o->refs; if (!n) { if (o->drop) o->drop(o); free(o); } return n; }
static void *New(size_t size, void **vt, void (*drop)(Obj *)) { Obj *o = calloc(1, size); o->vt = vt; o->refs = 1; o->drop = drop; return o; }
static char *Utf8(const uint16_t *w) {
  size_t n = 0; while (w[n]) n++;
  size_t in = n * 2, out = n * 3 + 1; char *s = calloc(1, out), *src = (char *)w, *dst = s;
  iconv_t c = iconv_open("UTF-8", "UTF-16LE"); iconv(c, &src, &in, &dst, &out); iconv_close(c);
  return s;
}

/* Attributes and media types: a small store of GUID keys holding numbers or GUIDs. */
typedef struct { GUID key, guid; uint64_t num; } Item;
typedef struct { Obj o; int n; Item item[16]; } Attr;
static Item *Find(Attr *a, const GUID *k, int add) {
  for (int i = 0; i < a->n; i++) if (!memcmp(&a->item[i].key, k, sizeof *k)) return &a->item[i];
  if (!add || a->n == 16) return NULL;
  a->item[a->n].key = *k; return &a->item[a->n++];
}
static int Is(Attr *a, const GUID *k, const GUID *v) { Item *i = Find(a, k, 0); return i && !memcmp(&i->guid, v, sizeof *v); }
static int GetUINT64(Attr *a, const GUID *k, uint64_t *v) { Item *i = Find(a, k, 0); if (!i) return MF_E_ATTRIBUTENOTFOUND; *v = i->num; return 0; }
static int SetUINT64(Attr *a, const GUID *k, uint64_t v) { Item *i = Find(a, k, 1); if (!i) return E_FAIL; i->num = v; return 0; }
static int SetUINT32(Attr *a, const GUID *k, uint32_t v) { return SetUINT64(a, k, v); }
static int SetGUID(Attr *a, const GUID *k, const GUID *v) { Item *i = Find(a, k, 1); if (!i) return E_FAIL; i->guid = *v; return 0; }
static void *attr_vt[25] = {[2] = Release, [8] = GetUINT64, [21] = SetUINT32, [22] = SetUINT64, [24] = SetGUID};
int MFCreateAttributes(Attr **out, int n) { *out = New(sizeof(Attr), attr_vt, NULL); return 0; }
int MFCreateMediaType(Attr **out) { return MFCreateAttributes(out, 0); }

/* A memory buffer, and a sample that holds one buffer with its start time. */
typedef struct { Obj o; uint8_t *data; int max, len; } Buffer;
static void DropBuffer(Obj *o) { free(((Buffer *)o)->data); }
static int Lock(Buffer *b, uint8_t **p, int *max, int *len) { *p = b->data; *max = b->max; *len = b->len; return 0; }
static int Unlock(Buffer *b) { return 0; }
static int SetCurrentLength(Buffer *b, int len) { if (len > b->max) return E_FAIL; b->len = len; return 0; }
static void *buffer_vt[7] = {[2] = Release, [3] = Lock, [4] = Unlock, [6] = SetCurrentLength};
int MFCreateMemoryBuffer(int max, Buffer **out) { Buffer *b = New(sizeof(Buffer), buffer_vt, DropBuffer); b->data = malloc(b->max = max); *out = b; return 0; }

typedef struct { Obj o; Buffer *buf; int64_t time; } Sample;
static void DropSample(Obj *o) { Sample *s = (Sample *)o; if (s->buf) Release(&s->buf->o); }
static int SetSampleTime(Sample *s, int64_t t) { s->time = t; return 0; }
/* Durations are not kept: the writer times frames by their start and the output's frame rate. */
static int SetSampleDuration(Sample *s, int64_t t) { return 0; }
static int ConvertToContiguousBuffer(Sample *s, Buffer **b) { if (!s->buf) return E_FAIL; s->buf->o.refs++; *b = s->buf; return 0; }
static int AddBuffer(Sample *s, Buffer *b) { if (s->buf) return E_FAIL; b->o.refs++; s->buf = b; return 0; }
static void *sample_vt[43] = {[2] = Release, [36] = SetSampleTime, [38] = SetSampleDuration, [41] = ConvertToContiguousBuffer, [42] = AddBuffer};
int MFCreateSample(Sample **out) { *out = New(sizeof(Sample), sample_vt, DropSample); return 0; }

int MFStartup(int version, int flags) { return version == 0x20070 ? 0 : MF_E_BAD_STARTUP_VERSION; }
int MFShutdown(void) { return 0; }

/* Source reader: decodes the file's first video stream into RGB32 (B, G, R, X; rows top-down). */
typedef struct { Obj o; AVFormatContext *fmt; AVCodecContext *dec; AVPacket *pkt; AVFrame *frame; struct SwsContext *sws; int stream, w, h; } Reader;
static void DropReader(Obj *o) {
  Reader *r = (Reader *)o;
  sws_freeContext(r->sws); av_frame_free(&r->frame); av_packet_free(&r->pkt); avcodec_free_context(&r->dec); avformat_close_input(&r->fmt);
}
static int SetCurrentMediaType(Reader *r, int i, void *reserved, Attr *mt) { return Is(mt, &MAJOR, &VIDEO) && Is(mt, &SUBTYPE, &RGB32) ? 0 : MF_E_INVALIDMEDIATYPE; }
static int GetCurrentMediaType(Reader *r, int i, Attr **out) {
  MFCreateMediaType(out); SetGUID(*out, &MAJOR, &VIDEO); SetGUID(*out, &SUBTYPE, &RGB32);
  return SetUINT64(*out, &SIZE, (uint64_t)r->w << 32 | (uint32_t)r->h);
}
/* Flags: 1 a decoding error, 2 the end of the stream, 0x20 the picture size changed. */
static int ReadSample(Reader *r, int i, int control, int *actual, int *flags, int64_t *t, Sample **out) {
  int e; *actual = 0; *flags = 0; *t = 0; *out = NULL;
  while ((e = avcodec_receive_frame(r->dec, r->frame)) == AVERROR(EAGAIN)) {
    if (av_read_frame(r->fmt, r->pkt) < 0) e = avcodec_send_packet(r->dec, NULL);
    else { e = r->pkt->stream_index == r->stream ? avcodec_send_packet(r->dec, r->pkt) : 0; av_packet_unref(r->pkt); }
    if (e < 0) break;
  }
  if (e < 0) { *flags = e == AVERROR_EOF ? 2 : 1; return 0; }
  AVFrame *f = r->frame;
  if (f->width != r->w || f->height != r->h) { r->w = f->width; r->h = f->height; *flags |= 0x20; }
  r->sws = sws_getCachedContext(r->sws, r->w, r->h, f->format, r->w, r->h, AV_PIX_FMT_BGR0, SWS_BILINEAR, NULL, NULL, NULL);
  if (!r->sws) { av_frame_unref(f); *flags |= 1; return 0; }
  Buffer *b; MFCreateMemoryBuffer(r->w * r->h * 4, &b); b->len = b->max;
  uint8_t *dst[4] = {b->data}; int stride[4] = {r->w * 4};
  sws_scale(r->sws, (const uint8_t *const *)f->data, f->linesize, 0, r->h, dst, stride);
  MFCreateSample(out); (*out)->buf = b;
  *t = (*out)->time = av_rescale_q(f->best_effort_timestamp, r->fmt->streams[r->stream]->time_base, HNS);
  av_frame_unref(f); return 0;
}
static void *reader_vt[10] = {[2] = Release, [6] = GetCurrentMediaType, [7] = SetCurrentMediaType, [9] = ReadSample};
int MFCreateSourceReaderFromURL(const uint16_t *url, Attr *attr, Reader **out) {
  char *path = Utf8(url); Reader *r = New(sizeof(Reader), reader_vt, DropReader);
  int ok = avformat_open_input(&r->fmt, path, NULL, NULL) >= 0 && avformat_find_stream_info(r->fmt, NULL) >= 0;
  free(path);
  for (r->stream = 0; ok && r->stream < (int)r->fmt->nb_streams && r->fmt->streams[r->stream]->codecpar->codec_type != AVMEDIA_TYPE_VIDEO; r->stream++);
  if (ok && r->stream < (int)r->fmt->nb_streams) {
    AVCodecParameters *par = r->fmt->streams[r->stream]->codecpar; const AVCodec *codec = avcodec_find_decoder(par->codec_id);
    r->dec = avcodec_alloc_context3(codec); r->w = par->width; r->h = par->height;
    if (codec && avcodec_parameters_to_context(r->dec, par) >= 0 && avcodec_open2(r->dec, codec, NULL) >= 0) {
      r->pkt = av_packet_alloc(); r->frame = av_frame_alloc(); *out = r; return 0;
    }
  }
  Release(&r->o); return E_FAIL;
}

/* Sink writer: one H.264 stream through libx264, from RGB32 samples of the same size, in an MP4. */
typedef struct { Obj o; AVFormatContext *fmt; AVCodecContext *enc; AVPacket *pkt; AVFrame *frame; struct SwsContext *sws; uint64_t size, rate, bitrate; } Writer;
static void DropWriter(Obj *o) {
  Writer *w = (Writer *)o;
  sws_freeContext(w->sws); av_frame_free(&w->frame); av_packet_free(&w->pkt); avcodec_free_context(&w->enc);
  if (w->fmt) avio_closep(&w->fmt->pb);
  avformat_free_context(w->fmt);
}
static int AddStream(Writer *w, Attr *mt, int *index) {
  if (!Is(mt, &SUBTYPE, &H264) || GetUINT64(mt, &SIZE, &w->size) < 0 || GetUINT64(mt, &RATE, &w->rate) < 0) return MF_E_INVALIDMEDIATYPE;
  GetUINT64(mt, &BITRATE, &w->bitrate); *index = 0; return 0;
}
static int SetInputMediaType(Writer *w, int i, Attr *mt, void *params) { uint64_t size; return Is(mt, &SUBTYPE, &RGB32) && GetUINT64(mt, &SIZE, &size) >= 0 && size == w->size ? 0 : MF_E_INVALIDMEDIATYPE; }
static int BeginWriting(Writer *w) {
  const AVCodec *codec = avcodec_find_encoder_by_name("libx264"); if (!codec || !w->size) return E_FAIL;
  AVCodecContext *e = w->enc = avcodec_alloc_context3(codec);
  e->width = w->size >> 32; e->height = (uint32_t)w->size; e->pix_fmt = AV_PIX_FMT_YUV420P; e->bit_rate = w->bitrate;
  e->framerate = (AVRational){w->rate >> 32, (uint32_t)w->rate}; e->time_base = av_inv_q(e->framerate);
  if (w->fmt->oformat->flags & AVFMT_GLOBALHEADER) e->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
  AVStream *st = avformat_new_stream(w->fmt, NULL);
  if (avcodec_open2(e, codec, NULL) < 0 || avcodec_parameters_from_context(st->codecpar, e) < 0) return E_FAIL;
  st->time_base = e->time_base; st->avg_frame_rate = e->framerate;
  if (avformat_write_header(w->fmt, NULL) < 0) return E_FAIL;
  w->pkt = av_packet_alloc(); w->frame = av_frame_alloc();
  w->frame->format = e->pix_fmt; w->frame->width = e->width; w->frame->height = e->height;
  w->sws = sws_getContext(e->width, e->height, AV_PIX_FMT_BGR0, e->width, e->height, e->pix_fmt, SWS_BILINEAR, NULL, NULL, NULL);
  return av_frame_get_buffer(w->frame, 0) < 0 || !w->sws ? E_FAIL : 0;
}
/* Writes every packet the encoder has ready. */
static int Drain(Writer *w) {
  int e;
  while ((e = avcodec_receive_packet(w->enc, w->pkt)) >= 0) {
    av_packet_rescale_ts(w->pkt, w->enc->time_base, w->fmt->streams[0]->time_base);
    if ((e = av_interleaved_write_frame(w->fmt, w->pkt)) < 0) return e;
  }
  return e == AVERROR(EAGAIN) || e == AVERROR_EOF ? 0 : e;
}
static int WriteSample(Writer *w, int i, Sample *s) {
  AVFrame *f = w->frame;
  if (!w->sws || !s->buf || s->buf->len < f->width * f->height * 4 || av_frame_make_writable(f) < 0) return E_FAIL;
  const uint8_t *src[4] = {s->buf->data}; int stride[4] = {f->width * 4};
  sws_scale(w->sws, src, stride, 0, f->height, f->data, f->linesize);
  f->pts = av_rescale_q(s->time, HNS, w->enc->time_base);
  return avcodec_send_frame(w->enc, f) < 0 || Drain(w) < 0 ? E_FAIL : 0;
}
static int Finalize(Writer *w) {
  if (!w->sws || avcodec_send_frame(w->enc, NULL) < 0 || Drain(w) < 0 || av_write_trailer(w->fmt) < 0) return E_FAIL;
  return avio_closep(&w->fmt->pb) < 0 ? E_FAIL : 0;
}
static void *writer_vt[12] = {[2] = Release, [3] = AddStream, [4] = SetInputMediaType, [5] = BeginWriting, [6] = WriteSample, [11] = Finalize};
int MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, Attr *attr, Writer **out) {
  char *path = Utf8(url); Writer *w = New(sizeof(Writer), writer_vt, DropWriter);
  int ok = avformat_alloc_output_context2(&w->fmt, NULL, NULL, path) >= 0 && avio_open(&w->fmt->pb, path, AVIO_FLAG_WRITE) >= 0;
  free(path);
  if (!ok) { Release(&w->o); return E_FAIL; }
  *out = w; return 0;
}
