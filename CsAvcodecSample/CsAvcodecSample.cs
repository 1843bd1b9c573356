using System;
using System.Text;
using System.Drawing.Imaging;
using AvDn;
using Av = AvDn.FfmpegConstants;
using System.Runtime.InteropServices;
using System.Drawing;

public class CsAvcodecSample
{
    AvDn.AvDnFormatContext formatCtx;
    int i, videoStream;
    AvDn.AvDnCodecContext codecCtx;
    AvDn.AvDnFrame frame;
    AvDn.AvDnFrame frameRGB;
    int numBytes;
    System.IntPtr buffer;
    int frameFinished;

    string filename;
    int width, height, pixFmt;

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: csavcodecsample <video file name>");
            return;
        }

        try
        {
            // Any failure while opening or decoding ends the run with just the exception message
            // printed.
            CsAvcodecSample sample = new CsAvcodecSample(args[0]);
            sample.Run();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
     

    }

    public CsAvcodecSample(string args0)
    {
        filename = args0;
        AvDnUtils.RegisterAll();
    }


    public void Run()
    {
        formatCtx = new AvDnFormatContext(filename);

        // find the stream info in the media file
        if (formatCtx.FindStreamInfo() < 0)
        {
            throw new Exception("Couldn't find stream info");
        }

        // Stays -1 if no stream reports the video codec type, which is detected right after the
        // loop.
        videoStream = -1;

        for (i = 0; i < formatCtx.NbStreams; i++)
        {
            int type = formatCtx.GetCodecTypeForStream(i);
            if (type == Av.CODEC_TYPE_VIDEO)
            {
                // if we find the first video stream, we store its index and break
                videoStream = i;
                break;
            }
        }

        if (videoStream == -1)
        {
            throw new Exception("couldn't find video stream");
        }

        // get the codec context for the video stream
        codecCtx = formatCtx.GetCodecContextForStream(videoStream);

        // open the decoder for the video stream
        if (codecCtx.OpenDecoder() < 0)
        {
            throw new Exception("couldn't open decoder");
        }

        frame = new AvDnFrame();
        frameRGB = new AvDnFrame();

        width = codecCtx.Width;
        height = codecCtx.Height;
        pixFmt = codecCtx.PixFmt;


        // Determine required buffer size and allocate buffer
        numBytes = AvDnUtils.PictureGetSize(Av.PIX_FMT_RGB24, width, height);

        // The frameRGB picture planes point into this unmanaged block, so it must outlive every
        // Convert call and is freed only after the read loop ends.
        buffer = Marshal.AllocHGlobal(numBytes);

        // Assign appropriate parts of buffer to image planes in pFrameRGB
        // Note that pFrameRGB is an AVFrame, but AVFrame is a superset
        // of AVPicture
        frameRGB.FillPicStruct(buffer, Av.PIX_FMT_RGB24, width, height);

        AvDnPacket packet = new AvDnPacket();

        // Read frames and save first five frames to disk
        i = 0;

        // Reading continues to the end of the file after five frames are saved; later frames are
        // still decoded and converted but not written.
        while (formatCtx.ReadFrame(packet) >= 0)
        {

            // Is this a packet from the video stream?
            int streamIndex = packet.StreamIndex;
            if (streamIndex == videoStream)
            {
                // Decode video frame
                codecCtx.DecodeVideo(frame, packet, out frameFinished);

                // Did we get a video frame?
                if (frameFinished != 0)
                {
                    // Convert the image from its native format to RGB
                    frameRGB.Convert(Av.PIX_FMT_RGB24, frame, pixFmt, width, height);

                    // Save the frame to disk
                    if (++i <= 5)
                    {
                        SaveFrame(frameRGB, width, height, i);
                    }
                }
            }
        }

        Marshal.FreeHGlobal(buffer);

        // Close the codec
        codecCtx.Close();

        // Close the video file
        formatCtx.CloseInputFile();

    }

    /// <summary>
    /// Expects frame to hold packed RGB24 of the given width and height; idx numbers the output
    /// file.
    /// </summary>
    unsafe void SaveFrame(AvDnFrame frame, int width, int height, int idx)
    {
        System.IntPtr ptr = System.IntPtr.Zero;
        try
        {
            int x, y;
            int bytesInLine = width * 3;
            // bitmap rows take four bytes a pixel: libgdiplus misreads a 24-bit bitmap over our memory
            int stride = width * 4;
            byte* pFrame = (byte*)frame.GetData0();

            // Any exception is caught below and printed; the finally block frees this block.
            ptr = Marshal.AllocHGlobal(stride * height);

            byte* pnewmem = (byte*)ptr;


            for (y = 0; y < height; y++)
            {
                pnewmem = (byte*)ptr + y * stride;
                // Each RGB24 row in the source buffer is packed at exactly width * 3 bytes, while
                // the destination row is padded to stride, so the two are indexed separately.
                for (x = 0; x < bytesInLine; x += 3)
                {
                    // bitmaps are stored in BGR form instead of RGB, so we need to swap r and b
                    *(pnewmem++) = *(pFrame + y * bytesInLine + x + 2);
                    *(pnewmem++) = *(pFrame + y * bytesInLine + x + 1);
                    *(pnewmem++) = *(pFrame + y * bytesInLine + x);
                    pnewmem++;
                }
            }

            // The Bitmap reads pixels straight from ptr, so ptr has to stay allocated until Save
            // has finished writing the file.
            using (Bitmap b = new Bitmap(width, height, stride,
            PixelFormat.Format32bppRgb, ptr))
            {
                // filenames are of form tmp_1.jpg
                b.Save("tmp_" + idx.ToString() + ".jpg", ImageFormat.Jpeg);
            }

        }
        catch (System.Exception e)
        {
            System.Console.WriteLine(e.Message);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }


    }


}
