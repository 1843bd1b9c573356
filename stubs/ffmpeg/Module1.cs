// Stand-in for the old (2007-era) libavformat/libavcodec API that AvDnCpp.cs was linked against: that API
// can't be had, so these types and Module1 keep its names and meanings and hand on to Debian's FFmpeg 5.1
// libraries. Offsets are FFmpeg 5.1's on 64-bit Linux.
using System;
using System.Runtime.InteropServices;

// libavcodec's codec id numbers
public enum CodecID { }

// opaque: a native const AVCodec*
public struct AVCodec { }

// opaque: callers pass null
public struct AVFormatParameters { }

public struct AVRational { public int num, den; }

public struct AVFrac { public long val; }

// url_fopen stores the opened native AVIOContext* here
public struct ByteIOContext { public IntPtr avio; }

// the native AVFrame
[StructLayout(LayoutKind.Explicit)]
public unsafe struct AVFrame {
  [FieldOffset(0)] public byte *data0;
  [FieldOffset(8)] public byte *data1;
  [FieldOffset(16)] public byte *data2;
  [FieldOffset(24)] public byte *data3;
  [FieldOffset(64)] public int linesize0;
  [FieldOffset(68)] public int linesize1;
  [FieldOffset(72)] public int linesize2;
  [FieldOffset(76)] public int linesize3;
  [FieldOffset(104)] public int width;
  [FieldOffset(108)] public int height;
  [FieldOffset(112)] public int nb_samples;
  [FieldOffset(116)] public int format;
  [FieldOffset(448)] public byte ch_layout; // start of the native AVChannelLayout
}

// the first 96 bytes of an AVFrame
public unsafe struct AVPicture {
  public fixed long data[8];
  public fixed int linesize[8];
}

// the native AVCodecContext
[StructLayout(LayoutKind.Explicit)]
public struct AVCodecContext {
  [FieldOffset(12)] public int codec_type;
  [FieldOffset(24)] public int codec_id;
  [FieldOffset(56)] public long bit_rate;
  [FieldOffset(100)] public AVRational time_base;
  [FieldOffset(116)] public int width;
  [FieldOffset(120)] public int height;
  [FieldOffset(132)] public int gop_size;
  [FieldOffset(136)] public int pix_fmt;
  [FieldOffset(268)] public int mb_decision;
  [FieldOffset(352)] public int sample_rate;
  [FieldOffset(356)] public int channels;
  [FieldOffset(360)] public int sample_fmt;
  [FieldOffset(364)] public int frame_size;
  [FieldOffset(920)] public byte ch_layout; // start of the native AVChannelLayout
}

// the native AVOutputFormat
[StructLayout(LayoutKind.Explicit)]
public struct AVOutputFormat {
  [FieldOffset(32)] public int audio_codec;
  [FieldOffset(36)] public int video_codec;
}

// AvDnPacket allocates 56 bytes for this
public unsafe struct AVPacket {
  public byte *data;
  public int size, stream_index;
  public long pts;
  internal NativePacket *native; // the packet av_read_frame filled
}

public unsafe struct AVStream {
  public int index;
  public AVCodecContext *codec;
  public AVFrac pts;
  public AVRational time_base;
  internal NativeStream *native;
}

public unsafe struct AVFormatContext {
  public AVOutputFormat *oformat;
  public ByteIOContext pb;
  public uint nb_streams;
  public AVStream **streams;
  internal NativeFormatContext *native;
}

// FFmpeg 5.1's AVPacket, AVStream and AVFormatContext
[StructLayout(LayoutKind.Explicit)]
unsafe struct NativePacket {
  [FieldOffset(8)] public long pts;
  [FieldOffset(16)] public long dts;
  [FieldOffset(24)] public byte *data;
  [FieldOffset(32)] public int size;
  [FieldOffset(36)] public int stream_index;
}

[StructLayout(LayoutKind.Explicit)]
struct NativeStream {
  [FieldOffset(16)] public AVRational time_base;
  [FieldOffset(208)] public IntPtr codecpar;
}

[StructLayout(LayoutKind.Explicit)]
unsafe struct NativeFormatContext {
  [FieldOffset(32)] public IntPtr pb;
  [FieldOffset(44)] public uint nb_streams;
  [FieldOffset(48)] public NativeStream **streams;
}

public static unsafe class Module1 {
  const string F = "libavformat.so.59", C = "libavcodec.so.59", U = "libavutil.so.57", S = "libswscale.so.6";
  const int EAGAIN = -11, AUDIO = 1;
  const long NOPTS = long.MinValue;

  public static void av_register_all() {
    // libavformat and libavcodec 5.x register everything themselves
  }

  [DllImport(U, EntryPoint = "av_frame_alloc")] public static extern AVFrame *avcodec_alloc_frame();
  [DllImport(U)] public static extern void av_free(void *ptr);

  public static void *@new(int size) {
    return (void *)Marshal.AllocHGlobal(size);
  }

  public static void delete(void *ptr) {
    Marshal.FreeHGlobal((IntPtr)ptr);
  }

  // PIX_FMT_RGB32 is libavutil's AV_PIX_FMT_BGRA in little-endian memory
  static int PixFmt(int fmt) {
    return fmt == 6 ? 28 : fmt;
  }

  public static int avpicture_get_size(int fmt, int w, int h) {
    return av_image_get_buffer_size(PixFmt(fmt), w, h, 1);
  }

  public static int avpicture_fill(AVPicture *picture, byte *ptr, int fmt, int w, int h) {
    return av_image_fill_arrays((byte **)picture->data, picture->linesize, ptr, PixFmt(fmt), w, h, 1);
  }

  public static int img_convert(AVPicture *dst, int dst_fmt, AVPicture *src, int src_fmt, int w, int h) {
    IntPtr sws = sws_getContext(w, h, PixFmt(src_fmt), w, h, PixFmt(dst_fmt), 4 /* SWS_BICUBIC */, null, null, null);
    if (sws == IntPtr.Zero)
      return -1;
    sws_scale(sws, (byte **)src->data, src->linesize, 0, h, (byte **)dst->data, dst->linesize);
    sws_freeContext(sws);
    return 0;
  }

  public static void av_init_packet(AVPacket *pkt) {
    *pkt = new AVPacket { pts = NOPTS };
  }

  // caller-owned data is never freed
  public static void av_free_packet(AVPacket *pkt) {
    av_packet_free(&pkt->native);
    pkt->data = null;
    pkt->size = 0;
  }

  [DllImport(C)] public static extern AVCodec *avcodec_find_encoder(CodecID id);
  [DllImport(C)] public static extern AVCodec *avcodec_find_decoder(CodecID id);
  [DllImport(C)] public static extern int avcodec_close(AVCodecContext *avctx);

  public static int avcodec_open(AVCodecContext *avctx, AVCodec *codec) {
    if (codec == null)
      return -22; // AVERROR(EINVAL)
    // audio encoders such as MP2 refuse a bare channel count
    if (avctx->codec_type == AUDIO && av_codec_is_encoder(codec) != 0)
      av_channel_layout_default(&avctx->ch_layout, avctx->channels);
    return avcodec_open2(avctx, codec, null);
  }

  // copies the packet the frame gives into buf: its size, 0 while the encoder holds the frame, or negative
  static int Encode(AVCodecContext *avctx, AVFrame *frame, byte *buf, int buf_size) {
    int ret = avcodec_send_frame(avctx, frame);
    if (ret < 0)
      return ret;
    NativePacket *pkt = av_packet_alloc();
    ret = avcodec_receive_packet(avctx, pkt);
    if (ret == EAGAIN)
      ret = 0;
    else if (ret >= 0)
      ret = pkt->size <= buf_size ? pkt->size : -1;
    if (ret > 0)
      Buffer.MemoryCopy(pkt->data, buf, buf_size, ret);
    av_packet_free(&pkt);
    return ret;
  }

  public static int avcodec_encode_video(AVCodecContext *avctx, byte *buf, int buf_size, AVFrame *pict) {
    pict->width = avctx->width;
    pict->height = avctx->height;
    pict->format = avctx->pix_fmt;
    return Encode(avctx, pict, buf, buf_size);
  }

  // samples per channel in an audio frame or packet: frame_size, or as many 16-bit ones as size holds
  static int Samples(AVCodecContext *avctx, int size) {
    return avctx->frame_size > 0 ? avctx->frame_size : size / (2 * avctx->channels);
  }

  public static int avcodec_encode_audio(AVCodecContext *avctx, byte *buf, int buf_size, short *samples) {
    AVFrame *frame = avcodec_alloc_frame();
    frame->nb_samples = Samples(avctx, buf_size);
    frame->format = avctx->sample_fmt;
    av_channel_layout_copy(&frame->ch_layout, &avctx->ch_layout);
    frame->data0 = (byte *)samples;
    frame->linesize0 = frame->nb_samples * 2 * avctx->channels;
    int ret = Encode(avctx, frame, buf, buf_size);
    av_frame_free(&frame);
    return ret;
  }

  public static int avcodec_decode_video(AVCodecContext *avctx, AVFrame *picture, int *got_picture_ptr, byte *buf, int buf_size) {
    NativePacket *pkt = av_packet_alloc();
    pkt->data = buf;
    pkt->size = buf_size;
    int ret = avcodec_send_packet(avctx, pkt);
    av_packet_free(&pkt);
    *got_picture_ptr = 0;
    if (ret < 0)
      return ret;
    ret = avcodec_receive_frame(avctx, picture);
    if (ret >= 0)
      *got_picture_ptr = 1;
    else if (ret != EAGAIN)
      return ret;
    return buf_size;
  }

  public static AVFormatContext *av_alloc_format_context() {
    return (AVFormatContext *)av_mallocz(sizeof(AVFormatContext));
  }

  static AVStream *NewStream(AVFormatContext *s) {
    AVStream *st = (AVStream *)av_mallocz(sizeof(AVStream));
    st->index = (int)s->nb_streams;
    st->codec = avcodec_alloc_context3(null);
    s->streams = (AVStream **)av_realloc(s->streams, (s->nb_streams + 1) * sizeof(AVStream *));
    s->streams[s->nb_streams++] = st;
    return st;
  }

  /// <summary>
  /// The id argument goes unused here, while the old av_new_stream stored it as the stream's id;
  /// the 1/90000 time base set below matches the old default.
  /// </summary>
  public static AVStream *av_new_stream(AVFormatContext *s, int id) {
    AVStream *st = NewStream(s);
    st->codec->sample_fmt = 1; // AV_SAMPLE_FMT_S16, as EncodeAudio takes 16-bit samples
    st->time_base = new AVRational { num = 1, den = 90000 };
    return st;
  }

  /// <summary>
  /// This stub ignores ap and uses the call to create the native output context from oformat, which
  /// av_write_header later fills; the old av_set_parameters only passed ap on to the muxer's own
  /// set_parameters, where the muxer had one.
  /// </summary>
  public static int av_set_parameters(AVFormatContext *s, AVFormatParameters *ap) {
    return avformat_alloc_output_context2(&s->native, s->oformat, null, null);
  }

  public static int url_fopen(ByteIOContext *h, sbyte *filename, int flags) {
    // URL_RDONLY, URL_WRONLY and URL_RDWR (0, 1, 2) are AVIO_FLAG_READ, _WRITE and _READ_WRITE (1, 2, 3)
    return avio_open(&h->avio, filename, flags + 1);
  }

  public static int url_fclose(ByteIOContext *h) {
    return avio_closep(&h->avio);
  }

  public static int av_write_header(AVFormatContext *s) {
    for (int i = 0; i < s->nb_streams; i++) {
      AVStream *st = s->streams[i];
      st->native = avformat_new_stream(s->native, null);
      avcodec_parameters_from_context(st->native->codecpar, st->codec);
      st->native->time_base = st->codec->time_base;
    }
    s->native->pb = s->pb.avio;
    int ret = avformat_write_header(s->native, null);
    for (int i = 0; i < s->nb_streams; i++) {
      s->streams[i]->time_base = s->streams[i]->native->time_base;
      s->streams[i]->pts.val = 0;
    }
    return ret;
  }

  // advances the stream's pts.val by the packet's duration, so that a caller can interleave streams by it
  public static int av_write_frame(AVFormatContext *s, AVPacket *pkt) {
    AVStream *st = s->streams[pkt->stream_index];
    NativePacket *native = av_packet_alloc();
    native->data = pkt->data;
    native->size = pkt->size;
    native->stream_index = pkt->stream_index;
    native->pts = native->dts = pkt->pts != NOPTS ? pkt->pts : st->pts.val;
    int ret = av_write_frame(s->native, native);
    av_packet_free(&native);
    AVCodecContext *c = st->codec;
    AVRational tb = c->codec_type == AUDIO ? new AVRational { num = 1, den = c->sample_rate } : c->time_base;
    long n = c->codec_type == AUDIO ? Samples(c, pkt->size) : 1;
    st->pts.val += n * tb.num * st->time_base.den / ((long)tb.den * st->time_base.num);
    return ret;
  }

  public static int av_write_trailer(AVFormatContext *s) {
    return av_write_trailer(s->native);
  }

  public static int av_open_input_file(AVFormatContext **ic_ptr, sbyte *filename, void *fmt, int buf_size, AVFormatParameters *ap) {
    NativeFormatContext *native = null;
    int ret = avformat_open_input(&native, filename, fmt, null);
    if (ret < 0)
      return ret;
    *ic_ptr = av_alloc_format_context();
    (*ic_ptr)->native = native;
    WrapStreams(*ic_ptr);
    return 0;
  }

  // wraps each native stream, new ones included, with its codec parameters in a codec context
  static void WrapStreams(AVFormatContext *s) {
    for (int i = 0; i < s->native->nb_streams; i++) {
      AVStream *st = i < s->nb_streams ? s->streams[i] : NewStream(s);
      st->native = s->native->streams[i];
      st->time_base = st->native->time_base;
      avcodec_parameters_to_context(st->codec, st->native->codecpar);
    }
  }

  public static int av_find_stream_info(AVFormatContext *ic) {
    int ret = avformat_find_stream_info(ic->native, null);
    WrapStreams(ic);
    return ret;
  }

  public static int av_read_frame(AVFormatContext *s, AVPacket *pkt) {
    if (pkt->native == null)
      pkt->native = av_packet_alloc();
    else
      av_packet_unref(pkt->native);
    int ret = av_read_frame(s->native, pkt->native);
    pkt->data = pkt->native->data;
    pkt->size = pkt->native->size;
    pkt->stream_index = pkt->native->stream_index;
    return ret;
  }

  public static void av_close_input_file(AVFormatContext *s) {
    for (int i = 0; i < s->nb_streams; i++) {
      avcodec_free_context(&s->streams[i]->codec);
      av_free(s->streams[i]);
    }
    av_free(s->streams);
    avformat_close_input(&s->native);
    av_free(s);
  }

  [DllImport(F, EntryPoint = "av_guess_format")]
  public static extern AVOutputFormat *guess_format(string short_name, string filename, string mime_type);

  [DllImport(U)] static extern void *av_mallocz(long size);
  [DllImport(U)] static extern void *av_realloc(void *ptr, long size);
  [DllImport(U)] static extern void av_frame_free(AVFrame **frame);
  [DllImport(U)] static extern int av_image_get_buffer_size(int pix_fmt, int w, int h, int align);
  [DllImport(U)] static extern int av_image_fill_arrays(byte **data, int *linesize, byte *src, int pix_fmt, int w, int h, int align);
  [DllImport(U)] static extern void av_channel_layout_default(void *ch_layout, int nb_channels);
  [DllImport(U)] static extern int av_channel_layout_copy(void *dst, void *src);
  [DllImport(S)] static extern IntPtr sws_getContext(int srcW, int srcH, int srcFormat, int dstW, int dstH, int dstFormat, int flags, void *srcFilter, void *dstFilter, void *param);
  [DllImport(S)] static extern int sws_scale(IntPtr c, byte **srcSlice, int *srcStride, int srcSliceY, int srcSliceH, byte **dst, int *dstStride);
  [DllImport(S)] static extern void sws_freeContext(IntPtr c);
  [DllImport(C)] static extern NativePacket *av_packet_alloc();
  [DllImport(C)] static extern void av_packet_free(NativePacket **pkt);
  [DllImport(C)] static extern void av_packet_unref(NativePacket *pkt);
  [DllImport(C)] static extern AVCodecContext *avcodec_alloc_context3(AVCodec *codec);
  [DllImport(C)] static extern void avcodec_free_context(AVCodecContext **avctx);
  [DllImport(C)] static extern int avcodec_parameters_to_context(AVCodecContext *codec, IntPtr par);
  [DllImport(C)] static extern int avcodec_parameters_from_context(IntPtr par, AVCodecContext *codec);
  [DllImport(C)] static extern int av_codec_is_encoder(AVCodec *codec);
  [DllImport(C)] static extern int avcodec_open2(AVCodecContext *avctx, AVCodec *codec, void *options);
  [DllImport(C)] static extern int avcodec_send_frame(AVCodecContext *avctx, AVFrame *frame);
  [DllImport(C)] static extern int avcodec_receive_packet(AVCodecContext *avctx, NativePacket *pkt);
  [DllImport(C)] static extern int avcodec_send_packet(AVCodecContext *avctx, NativePacket *pkt);
  [DllImport(C)] static extern int avcodec_receive_frame(AVCodecContext *avctx, AVFrame *frame);
  [DllImport(F)] static extern int avformat_open_input(NativeFormatContext **ps, sbyte *url, void *fmt, void *options);
  [DllImport(F)] static extern int avformat_find_stream_info(NativeFormatContext *ic, void *options);
  [DllImport(F)] static extern int av_read_frame(NativeFormatContext *s, NativePacket *pkt);
  [DllImport(F)] static extern void avformat_close_input(NativeFormatContext **s);
  [DllImport(F)] static extern int avformat_alloc_output_context2(NativeFormatContext **ctx, AVOutputFormat *oformat, sbyte *format_name, sbyte *filename);
  [DllImport(F)] static extern NativeStream *avformat_new_stream(NativeFormatContext *s, AVCodec *c);
  [DllImport(F)] static extern int avformat_write_header(NativeFormatContext *s, void *options);
  [DllImport(F)] static extern int av_write_frame(NativeFormatContext *s, NativePacket *pkt);
  [DllImport(F)] static extern int av_write_trailer(NativeFormatContext *s);
  [DllImport(F)] static extern int avio_open(IntPtr *s, sbyte *url, int flags);
  [DllImport(F)] static extern int avio_closep(IntPtr *s);
}
