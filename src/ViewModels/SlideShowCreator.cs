/*
 * Turns a list of photo addresses into a video file and uploads it. PrepareAsync queues the
 * addresses, and each finished download adds one zooming clip and then starts the next, so photos
 * are fetched one at a time on callback threads. When the queue is empty the writer is closed and
 * the temp file is posted as multipart form data. PrepareCompleted is raised through the captured
 * synchronization context with either an error or success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Drawing;
using AForge.Video.FFMPEG;
using System.IO;

namespace SkyDriveShow.WPF.ViewModels
{
    public class SlideShowCreator
    {
        private Queue<Uri> photos;
        private VideoFileWriter writer;
        private TimeSpan lastTime;
        private Uri videoUri;

        private AsyncOperation operation;
        public event AsyncCompletedEventHandler PrepareCompleted;

        /// <summary>
        /// Path.GetTempFileName creates an empty file at once; the video writer later writes into
        /// it, and UploadVideo reads its length.
        /// </summary>
        private string tempPath = Path.GetTempFileName();

        public SlideShowCreator()
        {
            System.Diagnostics.Debug.WriteLine(tempPath);
            writer = new VideoFileWriter();
        }

        public void PrepareAsync(IEnumerable<Uri> photoUris, Uri videoUri)
        {
            // Created on the calling thread, so completions posted through it run on that thread's
            // synchronization context, which is the UI thread when the view model's command calls
            // it.
            this.operation = AsyncOperationManager.CreateOperation(null);
            this.videoUri = videoUri;
            this.lastTime = TimeSpan.Zero;
            this.photos = new Queue<Uri>(photoUris);
            DownloadNext();
        }
        protected virtual void OnPrepareCompleted(AsyncCompletedEventArgs e)
        {
            if (this.PrepareCompleted != null)
                this.PrepareCompleted(this, e);
        }
        private void DownloadNext()
        {
            if (photos.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine("Close");
                // The writer is open only if at least one photo was added; if the queue was empty
                // from the start, it was never opened.
                if (writer.IsOpen)
                    writer.Close();
                UploadVideo();
            }
            else
            {
                var photo = photos.Dequeue();
                var request = (HttpWebRequest)HttpWebRequest.Create(photo);
                // The callback continues the chain: OnGetResponse adds the photo and then calls
                // DownloadNext again.
                request.BeginGetResponse(OnGetResponse, request);
            }
        }
        private void UploadVideo()
        {
            var request = (HttpWebRequest)HttpWebRequest.Create(videoUri);
            request.Method = "POST";
            request.AllowWriteStreamBuffering = false;
            // Write buffering is off, so the length must be exact: 135 is the byte count of the
            // multipart header and trailer written in OnVideoGetRequestStream, and changing any of
            // those lines means changing this number.
            request.ContentLength = new FileInfo(tempPath).Length + 135;
            request.ContentType = "multipart/form-data; boundary=AaB03x";

            request.BeginGetRequestStream(OnVideoGetRequestStream, request);
        }
        private void OnVideoGetRequestStream(IAsyncResult ar)
        {
            try
            {
                var request = (HttpWebRequest)ar.AsyncState;
                using (var stream = request.EndGetRequestStream(ar))
                {
                    // This local StreamWriter hides the VideoFileWriter field of the same name. It
                    // is never disposed, so the final Flush is what sends the trailer before the
                    // stream closes.
                    var writer = new StreamWriter(stream);
                    writer.NewLine = "\r\n";
                    writer.WriteLine("--AaB03x");
                    writer.WriteLine(@"Content-Disposition: form-data; name=""file""; filename=""video.wmv""");
                    writer.WriteLine("Content-Type: application/octet-stream");
                    writer.WriteLine();
                    // Flushed here so the header bytes reach the request stream before the file
                    // bytes that are copied straight into it below.
                    writer.Flush();

                    using (var file = File.OpenRead(tempPath))
                    {
                        file.CopyTo(stream);
                    }
                    writer.WriteLine();
                    writer.WriteLine("--AaB03x--");
                    writer.WriteLine();
                    writer.Flush();
                }
                request.BeginGetResponse(OnVideoGetResponse, request);
            }
            catch (Exception ex)
            {
                // Reports the error on the captured context; no response is requested after a
                // failure.
                operation.PostOperationCompleted(s => OnPrepareCompleted(new AsyncCompletedEventArgs(ex, false, null)), null);
            }
        }
        private void OnVideoGetResponse(IAsyncResult ar)
        {
            try
            {
                var request = (HttpWebRequest)ar.AsyncState;
                using (var response = request.EndGetResponse(ar))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is read and discarded; success means only that EndGetResponse and
                    // the read threw nothing.
                    reader.ReadToEnd();
                }
                operation.PostOperationCompleted(s => OnPrepareCompleted(new AsyncCompletedEventArgs(null, false, null)), null);
            }
            catch (Exception ex)
            {
                operation.PostOperationCompleted(s => OnPrepareCompleted(new AsyncCompletedEventArgs(ex, false, null)), null);
            }
        }
        private void OnGetResponse(IAsyncResult ar)
        {
            try
            {
                var request = (HttpWebRequest)ar.AsyncState;
                var response = (HttpWebResponse)request.EndGetResponse(ar);
                using (var stream = response.GetResponseStream())
                {
                    AddPhoto(stream);
                }
                DownloadNext();
            }
            catch (Exception ex)
            {
                // Closing the writer releases the temp file; the rest of the queue is abandoned
                // and no upload happens.
                if (writer.IsOpen)
                    writer.Close();
                operation.PostOperationCompleted(s => OnPrepareCompleted(new AsyncCompletedEventArgs(ex, false, null)), null);
            }
        }
        private void AddPhoto(Stream stream)
        {
            using (var thumb = (Bitmap)Bitmap.FromStream(stream))
            {
                if (!writer.IsOpen)
                {
                    // The first photo sets the video size for the whole show at 25 frames per
                    // second; later photos are stretched to that size.
                    writer.Open(tempPath, CheckMultiple(thumb.Width), CheckMultiple(thumb.Height), 25, VideoCodec.Default);
                }
                using (var image = new Bitmap(writer.Width, writer.Height))
                using (var gr = Graphics.FromImage(image))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        // Each frame draws the photo one pixel larger on every side, kept centred,
                        // which gives a slow zoom: frame 0 fits exactly, while frame 99 is drawn
                        // 198 pixels wider and taller, cropping 99 per edge.
                        gr.DrawImage(thumb, new Rectangle(-i, -i, image.Width + i * 2, image.Height + i * 2));
                        // Timestamps advance 50 ms per frame, so each photo's 100 frames span 5
                        // seconds and the photos follow one another.
                        lastTime += TimeSpan.FromMilliseconds(50);
                        writer.WriteVideoFrame(image, lastTime);
                    }
                }
            }
        }

        /// <summary>
        /// Rounds an odd dimension up to the next even number; for example, 641 becomes 642 and 640
        /// stays 640.
        /// </summary>
        private int CheckMultiple(int n)
        {
            if (n % 2 != 0)
                n++;
            return n;
        }
    }
}
