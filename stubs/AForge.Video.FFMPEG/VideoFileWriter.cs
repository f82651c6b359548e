// Stand-in for the AForge.Video.FFMPEG video writer: only the members the slideshow calls. The
// encoding is handed on to the ffmpeg program, which reads raw frames on its standard input.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace AForge.Video.FFMPEG
{
    public enum VideoCodec
    {
        Default
    }

    public class VideoFileWriter
    {
        private Process ffmpeg;
        private int frameRate;
        private long frames;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsOpen { get { return ffmpeg != null; } }

        /// <summary>
        /// Starts ffmpeg writing Windows Media video (wmv2 in ASF) to the file, over what it holds.
        /// </summary>
        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec)
        {
            Width = width;
            Height = height;
            this.frameRate = frameRate;
            frames = 0;
            var arguments = string.Format("-v error -y -f rawvideo -pix_fmt bgra -s {0}x{1} -r {2} -i - -c:v wmv2 -f asf \"{3}\"",
                width, height, frameRate, fileName);
            ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", arguments) { UseShellExecute = false, RedirectStandardInput = true });
        }

        /// <summary>
        /// Writes the frame as often as it takes to fill the video up to the timestamp at the frame rate.
        /// </summary>
        public void WriteVideoFrame(Bitmap frame, TimeSpan timestamp)
        {
            var pixels = new byte[Width * Height * 4];
            var data = frame.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            frame.UnlockBits(data);
            for (; frames < timestamp.Ticks * frameRate / TimeSpan.TicksPerSecond; frames++)
                ffmpeg.StandardInput.BaseStream.Write(pixels, 0, pixels.Length);
        }

        public void Close()
        {
            ffmpeg.StandardInput.Close();
            ffmpeg.WaitForExit();
            var exitCode = ffmpeg.ExitCode;
            ffmpeg.Dispose();
            ffmpeg = null;
            if (exitCode != 0)
                throw new IOException("ffmpeg ended with exit code " + exitCode);
        }
    }
}
