/*
 * Four of the five tests build on WriteMovie, which muxes an MPEG program stream of solid-colour
 * MPEG-1 frames and MP2 audio into a fresh random temporary directory. The tests then check the
 * file's size and final video timestamp, decode its first video frame, run CsAvcodecSample on it,
 * or check that the sample rejects an audio-only file. Pictures are filled in RGB24 and converted
 * to YUV420P for the encoder. Decoded frames are converted back to RGB24 and compared per channel
 * within a tolerance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using AvDn;
using Xunit;

// One class, so that no two tests run at once: the sample writes into the working directory.
public unsafe class AvDnTests
{
    const int W = 64, H = 48, Frames = 8;
    static readonly int VIDEO = FfmpegConstants.CODEC_TYPE_VIDEO, AUDIO = FfmpegConstants.CODEC_TYPE_AUDIO;
    static readonly int RGB24 = FfmpegConstants.PIX_FMT_RGB24, YUV420P = FfmpegConstants.PIX_FMT_YUV420P;
    // frame i is filled with Colours[i % 5]
    static readonly byte[][] Colours = { new byte[] { 255, 0, 0 }, new byte[] { 0, 255, 0 }, new byte[] { 0, 0, 255 },
        new byte[] { 255, 255, 0 }, new byte[] { 255, 255, 255 } };

    static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A difference of up to 15 per channel is accepted, to absorb the RGB to YUV420P round trip
    /// and the lossy MPEG-1 and JPEG coding.
    /// </summary>
    static void AssertColour(byte[] expected, int r, int g, int b)
    {
        Assert.True(Math.Abs(expected[0] - r) < 16 && Math.Abs(expected[1] - g) < 16 && Math.Abs(expected[2] - b) < 16,
            string.Format("({0},{1},{2}) is not ({3},{4},{5})", r, g, b, expected[0], expected[1], expected[2]));
    }

    /// <summary>
    /// The caller owns buffer, sized by PictureGetSize, and frees it with Marshal.FreeHGlobal once
    /// done with the frame, whose planes FillPicStruct lays over it.
    /// </summary>
    static AvDnFrame NewPicture(int fmt, out IntPtr buffer)
    {
        AvDnFrame frame = new AvDnFrame();
        buffer = Marshal.AllocHGlobal(AvDnUtils.PictureGetSize(fmt, W, H));
        frame.FillPicStruct(buffer, fmt, W, H);
        return frame;
    }

    // An MPEG program stream as the old output example wrote one: Frames MPEG-1 frames of Colours (when video is
    // set) and MP2 audio, interleaved by the streams' PtsVal. Returns the video stream's PtsVal at the end.
    static long WriteMovie(string path, bool video)
    {
        AvDnUtils.RegisterAll();
        AvDnOutputFormat fmt = new AvDnOutputFormat(Module1.guess_format("mpeg", null, null));
        AvDnFormatContext oc = new AvDnFormatContext();
        oc.SetOutputFormat(fmt);
        // Streams are numbered in creation order, so video gets Index 0 and audio Index 1; without
        // video, audio gets Index 0.
        AvDnStream vst = video ? oc.CreateNewStream(0) : null;
        AvDnCodecContext vc = video ? vst.GetCodecContext() : null;
        if (video)
        {
            vc.CodecId = fmt.GetVideoCodec();
            vc.CodecType = VIDEO;
            vc.BitRate = 400000;
            vc.Width = W;
            vc.Height = H;
            vc.SetTimeBase(1, 25);
            vc.GopSize = 12;
            vc.PixFmt = YUV420P;
        }
        AvDnStream ast = oc.CreateNewStream(1);
        AvDnCodecContext ac = ast.GetCodecContext();
        ac.CodecId = fmt.GetNativePtr()->audio_codec;
        ac.CodecType = AUDIO;
        ac.BitRate = 64000;
        ac.SampleRate = 44100;
        ac.Channels = 2;
        Assert.True(oc.SetParameters(IntPtr.Zero) >= 0);
        Assert.Equal(0, ac.OpenEncoder());
        Assert.True(!video || vc.OpenEncoder() == 0);
        // 1 is the old URL_WRONLY flag, so the file is opened for writing.
        Assert.True(AvDnUtils.UrlFOpen(oc.GetPb(), path, 1) >= 0);
        oc.WriteHeader();

        IntPtr rgbBuffer, yuvBuffer;
        AvDnFrame rgb = NewPicture(RGB24, out rgbBuffer), yuv = NewPicture(YUV420P, out yuvBuffer);
        const int bufSize = 200000, frameSize = 1152; // MP2 encodes 1152 samples a channel per frame
        // The samples buffer holds frameSize interleaved stereo shorts per channel: 1152 * 2
        // channels * 2 bytes = 4608 bytes.
        IntPtr buf = Marshal.AllocHGlobal(bufSize), samples = Marshal.AllocHGlobal(frameSize * 2 * 2);
        for (int s = 0; s < frameSize * 2; s++)
            ((short*)samples)[s] = (short)(10000 * Math.Sin(s / 2 * 0.05));
        AvDnPacket pkt = new AvDnPacket();
        int frames = 0, audioFrames = 0;
        // The loop ends after 20 audio frames (20 * 1152 / 44100 ≈ 0.52 s) or Frames video frames
        // (8 / 25 = 0.32 s), so with video, video runs out first.
        while (audioFrames < 20 && (!video || frames < Frames))
        {
            // Converting each stream's PtsVal to seconds lets the stream that is behind be encoded
            // next; for example, 3600 * 1 / 90000 = 0.04 s.
            double audioTime = (double)ast.PtsVal * ast.TimeBaseNum / ast.TimeBaseDen;
            double videoTime = video ? (double)vst.PtsVal * vst.TimeBaseNum / vst.TimeBaseDen : double.MaxValue;
            int size;
            if (audioTime < videoTime)
            {
                size = ac.EncodeAudio(buf, bufSize, samples);
                pkt.StreamIndex = ast.Index;
                audioFrames++;
            }
            else
            {
                // Frame 0 is red, frame 4 white, and frame 5 starts the cycle again.
                byte[] colour = Colours[frames++ % 5];
                for (int p = 0; p < W * H * 3; p++)
                    ((byte*)rgb.GetData0())[p] = colour[p % 3];
                yuv.Convert(YUV420P, rgb, RGB24, W, H);
                size = vc.EncodeVideo(buf, bufSize, yuv);
                pkt.StreamIndex = vst.Index;
            }
            Assert.True(size >= 0);
            // A size of 0 means the encoder kept the frame back, so no packet is written for this
            // step.
            if (size > 0)
            {
                pkt.SetData(buf);
                pkt.Size = size;
                Assert.Equal(0, oc.WriteFrame(pkt));
            }
        }
        // Counts encoded audio frames: with video at least two, without it at least one.
        Assert.True(audioFrames > (video ? 1 : 0));
        oc.WriteTrailer();
        AvDnUtils.UrlFClose(oc.GetPb());
        // PtsVal is read before the codecs are closed and the context is disposed.
        long videoPts = video ? vst.PtsVal : 0;
        if (video)
            vc.Close();
        ac.Close();
        pkt.Dispose();
        rgb.Dispose();
        yuv.Dispose();
        foreach (IntPtr block in new[] { buf, samples, rgbBuffer, yuvBuffer })
            Marshal.FreeHGlobal(block);
        oc.Dispose();
        oc.Dispose(); // a second Dispose must not free the context again
        return videoPts;
    }

    [Fact]
    public void WritesAVideoFileWithInterleavedStreams()
    {
        string path = Path.Combine(TempDir(), "movie.mpg");
        // the muxer keeps MPEG's 1/90000 time base: a frame of 1/25 s advances PtsVal by 3600, and the MPEG-1
        // encoder holds the last frame back
        Assert.Equal((Frames - 1) * 3600, WriteMovie(path, true));
        Assert.True(new FileInfo(path).Length > 1000);
    }

    [Fact]
    public void ReadsBackAndDecodesTheFirstFrame()
    {
        string path = Path.Combine(TempDir(), "movie.mpg");
        WriteMovie(path, true);
        AvDnFormatContext ic = new AvDnFormatContext(path);
        Assert.True(ic.FindStreamInfo() >= 0);
        Assert.Equal(2, ic.NbStreams);
        // The demuxer decides the stream order in the file read back, so v is whichever of 0 and 1
        // carries video.
        int v = ic.GetCodecTypeForStream(0) == VIDEO ? 0 : 1;
        Assert.Equal(VIDEO, ic.GetCodecTypeForStream(v));
        Assert.Equal(AUDIO, ic.GetCodecTypeForStream(1 - v));
        AvDnCodecContext c = ic.GetCodecContextForStream(v);
        Assert.Equal(W, c.Width);
        Assert.Equal(H, c.Height);
        Assert.Equal(0, c.OpenDecoder());

        AvDnFrame frame = new AvDnFrame();
        IntPtr buffer;
        AvDnFrame rgb = NewPicture(RGB24, out buffer);
        AvDnPacket pkt = new AvDnPacket();
        int got = 0;
        // Packets are read until a video packet yields a picture; audio packets are skipped.
        // DecodeVideo returns the bytes it consumed, so a positive value means the packet was
        // accepted.
        while (got == 0 && ic.ReadFrame(pkt) >= 0)
            if (pkt.StreamIndex == v)
                Assert.True(c.DecodeVideo(frame, pkt, out got) > 0);
        Assert.NotEqual(0, got);
        rgb.Convert(RGB24, frame, c.PixFmt, W, H);
        // Points at the centre pixel: (24 * 64 + 32) * 3 = 4704 bytes in, which must be
        // Colours[0], red.
        byte* middle = (byte*)rgb.GetData0() + (H / 2 * W + W / 2) * 3;
        AssertColour(Colours[0], middle[0], middle[1], middle[2]);

        // the packet holds a payload that ReadFrame gave: freeing it twice, and disposing it twice, must be safe
        pkt.Free();
        pkt.Dispose();
        pkt.Dispose();
        c.Close();
        ic.CloseInputFile();
        Marshal.FreeHGlobal(buffer);
    }

    [Fact]
    public void ErrorPaths()
    {
        AvDnCodecContext c = new AvDnFormatContext().CreateNewStream(0).GetCodecContext();
        c.CodecId = 0; // CODEC_ID_NONE has no encoder
        Assert.True(c.OpenEncoder() < 0);
        // Constructing an input context on a file that does not exist must throw.
        Assert.Throws<Exception>(() => new AvDnFormatContext(Path.Combine(TempDir(), "missing.mpg")));
    }

    [Fact]
    public void SampleSavesTheFirstFiveFrames()
    {
        string dir = TempDir();
        WriteMovie(Path.Combine(dir, "movie.mpg"), true);
        // The sample writes its tmp_N.jpg files into the working directory.
        Environment.CurrentDirectory = dir;
        new CsAvcodecSample("movie.mpg").Run();
        // tmp_1.jpg to tmp_5.jpg hold frames 0 to 4, so file i must show Colours[i - 1].
        for (int i = 1; i <= 5; i++)
            using (Bitmap b = new Bitmap("tmp_" + i + ".jpg"))
            {
                Assert.Equal(W, b.Width);
                Assert.Equal(H, b.Height);
                Color px = b.GetPixel(W / 2, H / 2);
                AssertColour(Colours[i - 1], px.R, px.G, px.B);
            }
        // Only the first five frames are saved, even though eight were written.
        Assert.False(File.Exists("tmp_6.jpg"));
    }

    [Fact]
    public void SampleThrowsOnAFileWithoutVideo()
    {
        string path = Path.Combine(TempDir(), "audio.mpg");
        // Writes a file holding only the MP2 audio stream.
        WriteMovie(path, false);
        Exception e = Assert.Throws<Exception>(() => new CsAvcodecSample(path).Run());
        Assert.Equal("couldn't find video stream", e.Message);
    }
}
