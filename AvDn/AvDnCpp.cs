/*
 * Wraps native pointers from the ffmpeg libraries (format contexts, streams, codec contexts,
 * frames, packets and I/O contexts) in managed classes that forward each call to the matching
 * Module1 function and expose struct fields as int or long properties. For reading, a caller opens
 * an AvDnFormatContext on a file, calls FindStreamInfo, and picks a stream by comparing
 * GetCodecTypeForStream with the CODEC_TYPE constants. It then loops ReadFrame into an AvDnPacket
 * and passes the packet to DecodeVideo on that stream's codec context, which fills an AvDnFrame
 * that Convert can turn into another pixel format. Only AvDnFrame, AvDnPacket and a format context
 * from the parameterless constructor free native memory. None of the classes has a finalizer, so
 * that memory is released only when Dispose is called.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace AvDn {
  // Constants
  public class FfmpegConstants {
    /// <summary>
    /// These are plain ints matching the native enum order, compared against GetCodecTypeForStream
    /// and stored through the CodecType setter.
    /// </summary>
    public static int CODEC_TYPE_VIDEO = 0;
    public static int CODEC_TYPE_AUDIO = 1;
    public static int CODEC_TYPE_DATA = 2;
    public static int CODEC_TYPE_SUBTITLE = 3;

    /// <summary>
    /// The pixel format values are passed as ints to PixFmt, PictureGetSize, FillPicStruct and
    /// Convert, where -1 marks no format.
    /// </summary>
    public static int PIX_FMT_NONE = -1;
    public static int PIX_FMT_YUV420P = 0;
    public static int PIX_FMT_YUYV422 = 1;
    public static int PIX_FMT_RGB24 = 2;
    public static int PIX_FMT_BGR24 = 3;
    public static int PIX_FMT_YUV422P = 4;
    public static int PIX_FMT_YUV444P = 5;
    public static int PIX_FMT_RGB32 = 6;
  }

  // Output format
  public class AvDnOutputFormat : IDisposable {
    /// <summary>
    /// The pointer is borrowed: _Dispose_ leaves it alone, so the native format description stays
    /// owned by the library.
    /// </summary>
    unsafe AVOutputFormat *pOutputFmt;

    public unsafe AvDnOutputFormat(AVOutputFormat *ptr) {
      pOutputFmt = ptr;
    }

    public unsafe AvDnOutputFormat(IntPtr ptr) {
      pOutputFmt = (AVOutputFormat *)ptr;
    }

    /// <summary>
    /// GetVideoCodec and GetNativePtr need a pointer from one of the other constructors, because
    /// this one leaves the field null.
    /// </summary>
    public AvDnOutputFormat() {
    }

    // native resources
    void _Dispose_() {
      // nothing to do for now
    }

    public unsafe int GetVideoCodec() {
      return pOutputFmt->video_codec;
    }

    public unsafe AVOutputFormat* GetNativePtr() {
      return pOutputFmt;
    }

    /// <summary>
    /// Only Dispose() reaches this with true. Nothing here calls it with false, so no cleanup runs
    /// during garbage collection.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        _Dispose_();
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }


  // From avutils.h
  public class AvDnUtils {
    public static void RegisterAll() {
		Module1.av_register_all();
    }

    /// <summary>
    /// The result is the buffer size in bytes for one picture, for example 640*480*1.5 = 460800 for
    /// YUV420P at 640x480. Callers use it to size the buffer given to FillPicStruct or EncodeVideo.
    /// </summary>
    public static int PictureGetSize(int fmt, int w, int h) {
		int ret = Module1.avpicture_get_size(fmt, w, h);
		return ret;
    }

    public static unsafe int UrlFOpen(ByteIOContextHandle bioc, string filename, int flag) {
      int ret;
      // The name is copied to unmanaged ANSI memory because the native call takes a C string. The
      // copy is freed right after the call returns.
      IntPtr filename_ptr = Marshal.StringToHGlobalAnsi(filename);
      sbyte *filename_cstr = (sbyte *)filename_ptr.ToPointer();
      // When bioc comes from GetPb, its pointer is the address of the pb field, so the opened I/O
      // context is written straight into the format context.
      ret = Module1.url_fopen(bioc.GetNativePtr(), filename_cstr, flag);
      Marshal.FreeHGlobal(filename_ptr);
      return ret;
    }

    public static unsafe void UrlFClose(ByteIOContextHandle bioc) {
      Module1.url_fclose(bioc.GetNativePtr());
    }

    // Usage: AvDnUtils.AvFree(ptr);
    public static unsafe void AvFree(IntPtr ptr) {
      Module1.av_free((void *)ptr);
    }
  }

  // From avio.h
  public class ByteIOContextHandle {
    /// <summary>
    /// When built by GetPb, this points at the pb field inside an AVFormatContext, not at a
    /// separately allocated I/O context, and nothing here frees it.
    /// </summary>
    unsafe ByteIOContext *pByteIOCtx;

    public unsafe ByteIOContextHandle(IntPtr ptr) {
      pByteIOCtx = (ByteIOContext *)ptr;
    }

    public unsafe ByteIOContext* GetNativePtr() {
		ByteIOContext *ret = pByteIOCtx;
		return ret;
    }

    public unsafe IntPtr GetPtr() {
      return new IntPtr(pByteIOCtx);
    }
  }

  // From avcodec.h
  public class AvDnCodec {
    unsafe AVCodec *pCodec;

    public unsafe AvDnCodec(IntPtr ptr) {
      pCodec = (AVCodec *)ptr;
    }

    public unsafe AVCodec* GetNativePtr() {
      AVCodec *ret = pCodec;
      return ret;
    }
  }

  // From avcodec.h
  public class AvDnFrame : IDisposable {
    unsafe AVFrame *pFrame;

    public unsafe AvDnFrame() {
      // The frame struct starts with no picture memory, so its planes must be set by FillPicStruct
      // or by DecodeVideo before use.
      pFrame = Module1.avcodec_alloc_frame();
    }

    // native resources
    unsafe void _Dispose_() {
      // The null check and the reset make a second Dispose free nothing.
      if (pFrame != null)
        Module1.av_free(this.pFrame);
      this.pFrame = null;
	}

    public unsafe AVFrame* GetNativePtr() {
		AVFrame *ret = pFrame;
		return ret;
    }

    public unsafe IntPtr GetPtr() {
      return new IntPtr(pFrame);
    }

    /// <summary>
    /// Each linesize is the byte stride of one row in plane 0 to 3, which can be wider than the
    /// visible width.
    /// </summary>
    public unsafe int GetLinesize0() {
		return pFrame->linesize0;
	}
	
	public unsafe int GetLinesize1() {
		return pFrame->linesize1;
    }

    public unsafe int GetLinesize2() {
		return pFrame->linesize2;
    }

    public unsafe int GetLinesize3() {
		return pFrame->linesize3;
    }

    public unsafe void *GetData0() {
		return pFrame->data0;
    }
    
    public unsafe void *GetData1() {
		return pFrame->data1;
    }

    public unsafe void *GetData2() {
		return pFrame->data2;
    }

    public unsafe void *GetData3() {
		return pFrame->data3;
    }

    /// <summary>
    /// The frame's planes are pointed into the caller's buffer, which must hold at least
    /// PictureGetSize(fmt, w, h) bytes and outlive the frame's use. _Dispose_ frees only the frame
    /// struct, not this buffer.
    /// </summary>
    public unsafe void FillPicStruct(IntPtr ptr, int fmt, int w, int h) {
		byte *picture = (byte *)ptr;
		Module1.avpicture_fill((AVPicture *)this.pFrame, picture, fmt, w, h);
    }

    /// <summary>
    /// This frame is the destination. Both frames need planes already, for example this one from
    /// FillPicStruct and src from DecodeVideo.
    /// </summary>
    public unsafe void Convert(int dst_fmt, AvDnFrame src, int src_fmt, int w, int h) {
		AVFrame *pFrame_src = src.GetNativePtr();
		Module1.img_convert((AVPicture *)this.pFrame, dst_fmt, (AVPicture *)pFrame_src, src_fmt, w, h);
    }

    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        _Dispose_();
      }
    }
    
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }

  // From avformat.h
  public class AvDnPacket : IDisposable {
    unsafe AVPacket *pPacket;

    public unsafe AvDnPacket() {
      AVPacket* pkt;
      // Memory from Module1.@new is released with Module1.delete in _Dispose_, so the two calls
      // must stay paired.
      pkt = (AVPacket *)Module1.@new(56);
      pPacket = pkt;
      // The packet's fields are reset before first use, because memory from @new has unspecified
      // contents.
      Module1.av_init_packet(pPacket);
    }

    // native resources
    unsafe void _Dispose_() {
      // The payload is released first and the packet struct afterwards, because av_free_packet
      // reads the struct that delete frees. Calling Free before Dispose releases the payload twice
      // unless av_free_packet clears the data pointer. The pointer is set to null so that a second
      // Dispose frees nothing.
      if (pPacket != null) {
        Module1.av_free_packet(this.pPacket);
        Module1.delete(this.pPacket);
      }
      this.pPacket = null;
    }

    public unsafe AVPacket* GetNativePtr() {
	    return this.pPacket;
    }

    public unsafe int StreamIndex {
      get {
		return pPacket->stream_index;
      }
      set {
		pPacket->stream_index = value;
      }
    }

    /// <summary>
    /// The returned pointer refers to the packet's current payload and is no longer usable after
    /// Free, the next ReadFrame or Dispose.
    /// </summary>
    public unsafe byte *GetData() {
		byte *ret;
		ret = pPacket->data;
		return ret;
    }

    /// <summary>
    /// Only the pointer is stored, not a copy of the buffer. Size must be set to match, and the
    /// buffer must stay alive until WriteFrame has used it.
    /// </summary>
    public unsafe void SetData(IntPtr d) {
      byte *buf = (byte *)d;
      pPacket->data = buf;
    }

    public unsafe int Size {
      get {
		return pPacket->size;
      }
      set {
		pPacket->size = value;
      }
    }

    /// <summary>
    /// Releases the payload but keeps the struct, so one packet can be reused across iterations of
    /// a ReadFrame loop.
    /// </summary>
    public unsafe void Free() {
		Module1.av_free_packet(pPacket);
    }

    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        _Dispose_();
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }

  // From avformat.h
  public class AvDnCodecContext {
    /// <summary>
    /// The pointer belongs to a stream's AVStream, so this wrapper has no Dispose. Close releases
    /// only the opened codec state.
    /// </summary>
    unsafe AVCodecContext *pCodecCtx;

    public unsafe AvDnCodecContext(AVCodecContext* p) {
      pCodecCtx = p;
    }

    public unsafe IntPtr GetPtr() {
      return new IntPtr(pCodecCtx);
    }

    public unsafe int BitRate {
      set {
		pCodecCtx->bit_rate = value;
      }
    }

    public unsafe int Width {
      get {
	    return pCodecCtx->width;
      }
      set {
		pCodecCtx->width = value;
      }
    }

    public unsafe int Height {
      get {
	    return pCodecCtx->height;
      }
      set {
		pCodecCtx->height = value;
      }
    }
    
    /// <summary>
    /// The time base is a fraction of a second per tick, for example n=1 and d=25 for 25 frames per
    /// second.
    /// </summary>
    public unsafe void SetTimeBase(int n, int d) {
		pCodecCtx->time_base.num = n;
		pCodecCtx->time_base.den = d;
    }

    public unsafe int GopSize {
      get {
		return pCodecCtx->gop_size;
      }
      set {
		pCodecCtx->gop_size = value;
      }
    }

    public unsafe int PixFmt {
      get {
		return pCodecCtx->pix_fmt;
      }
      set {
		pCodecCtx->pix_fmt = value;
      }
    }

    public unsafe int MbDecision {
      get {
		return pCodecCtx->mb_decision;
      }
      set {
		pCodecCtx->mb_decision = value;
      }
    }

    public unsafe int CodecId {
      get {
		return pCodecCtx->codec_id;
      }
      set {
		pCodecCtx->codec_id = value;
      }
    }

    public unsafe int SampleRate {
      get {
		return pCodecCtx->sample_rate;
      }
      set {
		pCodecCtx->sample_rate = value;
      }
    }

    public unsafe int Channels {
      get {
		return pCodecCtx->channels;
      }
      set {
		pCodecCtx->channels = value;
      }
    }

    public unsafe int CodecType {
      set {
		pCodecCtx->codec_type = value;
      }
    }

    /// <summary>
    /// The encoder is looked up from the context's current codec_id, so CodecId and the picture or
    /// audio fields must be set first. The return value is 0 on success and negative on failure.
    /// </summary>
    public unsafe int OpenEncoder() {
		int ret;
		AVCodec *codec;
		codec = Module1.avcodec_find_encoder((CodecID)pCodecCtx->codec_id);
		ret = Module1.avcodec_open(pCodecCtx, codec);
		return ret;
    }

    public unsafe int OpenDecoder() {
      int ret;
      AVCodec *codec;
      codec = Module1.avcodec_find_decoder((CodecID)pCodecCtx->codec_id);
      ret = Module1.avcodec_open(pCodecCtx, codec);
      return ret;
    }

    /// <summary>
    /// The return value is the number of encoded bytes written to buf, at most size. It can be 0
    /// while the encoder is holding frames back.
    /// </summary>
    public unsafe int EncodeVideo(IntPtr buf_ptr, int size, AvDnFrame f) {
		int ret;
		AVFrame *pFrame;
		byte *buf = (byte *)buf_ptr;
		pFrame = f.GetNativePtr();
		ret = Module1.avcodec_encode_video(pCodecCtx, buf, size, pFrame);
		return ret;
    }

    /// <summary>
    /// The packet's whole payload is passed in. ret is the number of bytes consumed or negative on
    /// error, and frameFinished is nonzero only when f holds a complete picture.
    /// </summary>
    public unsafe int DecodeVideo(AvDnFrame f, AvDnPacket p, out int frameFinished) {
		int ret, got;
		ret = Module1.avcodec_decode_video(pCodecCtx, f.GetNativePtr(), &got, p.GetData(), p.Size);
		frameFinished = got;
		return ret;
    }

    public unsafe int EncodeAudio(IntPtr buf_ptr, int size, IntPtr samples) {
		int ret;
		// The samples are read as 16-bit values, and the codec context decides how many it takes
		// per call.
		short *pSamples = (short *)samples;
		byte *buf = (byte *)buf_ptr;
		ret = Module1.avcodec_encode_audio(pCodecCtx, buf, size, pSamples);
		return ret;
    }

    public unsafe void Close() {
      Module1.avcodec_close(pCodecCtx);
    }
  }

  // From avformat.h
  public class AvDnStream {
    unsafe AVStream *pStream;

    public unsafe AvDnStream(AVStream *p) {
      pStream = p;
    }

    public unsafe AvDnStream(IntPtr ptr) {
      pStream = (AVStream *)ptr;
    }

    public unsafe AVStream* GetNativePtr() {
      AVStream *ret;
      ret = pStream;
      return ret;
    }
    
    public unsafe AvDnCodecContext GetCodecContext() {
      AvDnCodecContext ret;
      ret = new AvDnCodecContext(pStream->codec);
      return ret;
    }

    public unsafe int Index {
      get {
	return pStream->index;
      }
    }
    
    /// <summary>
    /// The value counts ticks of this stream's time base, so it converts to seconds as PtsVal *
    /// TimeBaseNum / TimeBaseDen.
    /// </summary>
    public unsafe long PtsVal {
      get {
		return pStream->pts.val;
      }
      set {
		pStream->pts.val = value;
      }
    }
    
    public unsafe long TimeBaseNum {
      get {
		return pStream->time_base.num;
      }
      set {
		// The native field is an int, so values outside int range are truncated.
		pStream->time_base.num = (int)value;
      }
    }

    public unsafe long TimeBaseDen {
      get {
		return pStream->time_base.den;
      }
      set {
		pStream->time_base.den = (int)value;
      }
    }
  }

  // From avformat.h
  public class AvDnFormatContext : IDisposable {
    unsafe AVFormatContext *pFormatCtx;
    /// <summary>
    /// This flag is true only for a context this class allocated itself, and it is what _Dispose_
    /// checks before freeing.
    /// </summary>
    bool need_to_free;

    public unsafe AvDnFormatContext(IntPtr ptr) {
      pFormatCtx = (AVFormatContext *)ptr;
      need_to_free = false;
    }

    // constructor allocates memory
    public unsafe AvDnFormatContext() {
      pFormatCtx = Module1.av_alloc_format_context();
      need_to_free = true;
    }

    // constructor opens a media file; CloseInputFile frees the context
    public unsafe AvDnFormatContext(string filename) {
      AVFormatContext *ctx;
      int ret;
      IntPtr filename_ptr = Marshal.StringToHGlobalAnsi(filename);
      sbyte *filename_cstr = (sbyte *)filename_ptr.ToPointer();
      // The null and zero arguments leave format detection, buffer size and format parameters to
      // the library.
      ret = Module1.av_open_input_file(&ctx, filename_cstr, null, 0, null);
      Marshal.FreeHGlobal(filename_ptr);
      if (ret != 0)
        throw new Exception("Couldn't open file " + filename);
      pFormatCtx = ctx;
      need_to_free = false;
    }

    public unsafe IntPtr GetPtr() {
      return new IntPtr(pFormatCtx);
    }

    // native resources
    unsafe void _Dispose_() {
      // Only a context allocated by the parameterless constructor is freed here. Contexts wrapped
      // from an IntPtr belong to the caller, and CloseInputFile is the path for contexts opened by
      // the native library. need_to_free is cleared so that a second Dispose frees nothing.
      if (need_to_free)
	Module1.av_free(this.pFormatCtx);
      need_to_free = false;
    }
	
    public unsafe void SetOutputFormat(AvDnOutputFormat fmt) {
      AVOutputFormat *pOutputFmt = fmt.GetNativePtr();
      pFormatCtx->oformat = pOutputFmt;
    }

    public unsafe int SetParameters(IntPtr ptr) {
      int ret;
      AVFormatParameters *pAVParam = (AVFormatParameters *)ptr;
      ret = Module1.av_set_parameters(pFormatCtx, pAVParam);
      return ret;
    }

    public unsafe ByteIOContextHandle GetPb() {
      ByteIOContextHandle ret;
      // The address of the pb field is passed rather than its value, so UrlFOpen can store a new
      // I/O context inside this format context.
      IntPtr ptr = new IntPtr(&pFormatCtx->pb);
      ret = new ByteIOContextHandle(ptr);
      return ret;
    }

    /// <summary>
    /// For output, the order is SetOutputFormat, CreateNewStream and stream setup, SetParameters,
    /// UrlFOpen on GetPb(), OpenEncoder, then WriteHeader, WriteFrame calls, WriteTrailer and
    /// UrlFClose.
    /// </summary>
    public unsafe void WriteHeader() {
      Module1.av_write_header(pFormatCtx);
    }

    public unsafe void WriteTrailer() {
      Module1.av_write_trailer(pFormatCtx);
    }

    public unsafe AvDnStream CreateNewStream(int strNb) {
      AvDnStream ret;
      AVStream *pStream;
      pStream = Module1.av_new_stream(pFormatCtx, strNb);
      ret = new AvDnStream(pStream);
      return ret;
    }

    public unsafe int ReadFrame(AvDnPacket p) {
      int ret;
      AVPacket *pPacket;
      pPacket = p.GetNativePtr();
      // The return value is 0 when a packet was read and negative at end of input or on error. Its
      // payload should be released with Free before the next read.
      ret = Module1.av_read_frame(pFormatCtx, pPacket);
      return ret;
    }

    public unsafe int WriteFrame(AvDnPacket p) {
      int ret;
      AVPacket *pPacket;
      pPacket = p.GetNativePtr();
      ret = Module1.av_write_frame(pFormatCtx, pPacket);
      return ret;
    }

    public unsafe int NbStreams {
      get {
	return (int)pFormatCtx->nb_streams;
      }
    }

    public unsafe int GetCodecTypeForStream(int i) {
      // i is not checked against NbStreams, so it must lie between 0 and NbStreams - 1.
      return pFormatCtx->streams[i]->codec->codec_type;
    }

    public unsafe AvDnCodecContext GetCodecContextForStream(int i) {
      return new AvDnCodecContext(pFormatCtx->streams[i]->codec);
    }

    /// <summary>
    /// Closing releases a context opened by the filename constructor. Its need_to_free flag is
    /// false, so a later Dispose does not free it again.
    /// </summary>
    public unsafe void CloseInputFile() {
      Module1.av_close_input_file(pFormatCtx);
    }
    
    /// <summary>
    /// Should run before reading codec contexts, so that fields such as Width, Height and PixFmt
    /// are filled in from the file.
    /// </summary>
    public unsafe int FindStreamInfo() {
      int ret;
      ret = Module1.av_find_stream_info(pFormatCtx);
      return ret;
    }
	    
    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        _Dispose_();
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
