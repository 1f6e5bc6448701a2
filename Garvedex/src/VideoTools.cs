/*
 * Reads the length and frame size of a video file through the Windows media APIs, grabs still
 * pictures from it, and writes a trimmed part of it either as an MP4 or as a looping animated GIF.
 * Each operation first probes the file for duration and size, then builds a media composition
 * holding that file as its one clip and asks it for frames or a render. Decode copies frames into
 * bytes for Images.Load, while the GIF path turns them into bitmaps and feeds them to a GIF
 * encoder one at a time. Output sizes are scaled from the probed size, and the MP4 is written
 * under a temporary name before being moved into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Windows.Media.Imaging;
using Garvedex.Core;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace Garvedex
{
    public static class VideoTools
    {
        /// <summary>
        /// Relative paths are resolved against the current directory first, since StorageFile is
        /// opened from a full path.
        /// </summary>
        static async Task<StorageFile> FileAt(string path) => await StorageFile.GetFileFromPathAsync(System.IO.Path.GetFullPath(path));

        /// <summary>Duration and frame size of a video.</summary>
        public static async Task<(double Seconds, int Width, int Height)> Probe(string path)
        {
            var file = await FileAt(path);
            var properties = await file.Properties.GetVideoPropertiesAsync();
            return (properties.Duration.TotalSeconds, (int)properties.Width, (int)properties.Height);
        }

        /// <summary>
        /// Strip and ExportGif build one such composition and reuse it for every frame they
        /// request.
        /// </summary>
        static async Task<MediaComposition> Composition(string path)
        {
            var composition = new MediaComposition();
            composition.Clips.Add(await MediaClip.CreateFromFileAsync(await FileAt(path)));
            return composition;
        }

        /// <summary>A picture of the footage at one instant.</summary>
        public static async Task<BitmapSource> Thumbnail(string path, int maxWidth, double atSeconds = 0)
        {
            try
            {
                var (seconds, width, height) = await Probe(path);
                // Scales down only: with maxWidth 320 and a 1920x1080 video the factor is 1/6,
                // giving 320x180, while a video narrower than 320 keeps factor 1. Max(width, 1)
                // avoids dividing by zero when the probe reports no width.
                double factor = Math.Min(1, (double)maxWidth / Math.Max(width, 1));
                var composition = await Composition(path);
                // The requested time is held inside the video, stopping 0.05 seconds short of its
                // end: for a 10-second video, atSeconds 12 becomes 9.95 and a negative value
                // becomes 0.
                using var first = await composition.GetThumbnailAsync(TimeSpan.FromSeconds(Math.Clamp(atSeconds, 0, Math.Max(seconds - 0.05, 0))),
                    (int)(width * factor), (int)(height * factor), VideoFramePrecision.NearestFrame);
                return Decode(first);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.Runtime.InteropServices.COMException
                or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
            {
                // Only these failure kinds are logged and turned into a null result, so callers
                // must expect null; any other exception still propagates.
                Log.Error("Video thumbnail failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the whole encoded picture from the WinRT stream into a byte array and hands that
        /// to Images.Load.
        /// </summary>
        static BitmapSource Decode(IRandomAccessStream stream)
        {
            using var reader = stream.AsStreamForRead();
            using var bytes = new System.IO.MemoryStream();
            reader.CopyTo(bytes);
            return Images.Load(bytes.ToArray());
        }

        /// <summary>Several pictures spread through the footage.</summary>
        public static async Task<List<BitmapSource>> Strip(string path, int count, int height)
        {
            var (seconds, width, pictureHeight) = await Probe(path);
            // Fits every picture to the requested height while keeping the aspect ratio: height 90
            // from a 1920x1080 video gives a factor of 1/12 and 160x90 pictures. Unlike Thumbnail
            // there is no cap, so small videos are scaled up.
            double factor = (double)height / Math.Max(pictureHeight, 1);
            var composition = await Composition(path);
            var strip = new List<BitmapSource>();
            for (int index = 0; index < count; index++)
            {
                // Each picture is taken at the middle of its share of the video: with 10 seconds
                // and count 4 the times are 1.25, 3.75, 6.25 and 8.75. A count of zero skips the
                // loop and returns an empty list.
                using var picture = await composition.GetThumbnailAsync(TimeSpan.FromSeconds(seconds * (index + 0.5) / count),
                    (int)(width * factor), height, VideoFramePrecision.NearestKeyFrame);
                strip.Add(Decode(picture));
            }
            return strip;
        }

        /// <summary>Cuts the chosen part and its soundtrack out of a recording into a new MP4.</summary>
        public static async Task Export(string source, string target, VideoEdit edit, VideoCompress compress = VideoCompress.Original, IProgress<double> progress = null)
        {
            var (duration, width, height) = await Probe(source);
            var file = await FileAt(source);
            var clip = await MediaClip.CreateFromFileAsync(file);
            // Both trims are measured inward from each end: for a 60-second video with Start 5 and
            // End 20, 5 seconds are cut from the start and 40 from the end, leaving seconds 5 to
            // 20.
            clip.TrimTimeFromStart = TimeSpan.FromSeconds(Math.Clamp(edit.Start, 0, duration));
            clip.TrimTimeFromEnd = TimeSpan.FromSeconds(Math.Clamp(duration - edit.End, 0, duration));
            // Without audio the clip is muted here, and the audio track is also dropped from the
            // profile below.
            clip.Volume = edit.IncludesAudio ? edit.Gain : 0;

            var composition = new MediaComposition();
            composition.Clips.Add(clip);

            // The profile decides the size and quality of what gets written.
            var profile = MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p);
            // The encoder is given even dimensions, so an odd size loses one pixel: 1281x721
            // becomes 1280x720.
            profile.Video.Width = (uint)(width % 2 == 0 ? width : width - 1);
            profile.Video.Height = (uint)(height % 2 == 0 ? height : height - 1);
            // Pixels per frame times 30 times a per-pixel factor: 1920x1080 gives about 7.46
            // million at 0.12, or about 3.11 million with Smaller, then clamped between 500,000
            // and 60 million.
            profile.Video.Bitrate = (uint)Math.Clamp(width * height * 30 * (compress == VideoCompress.Smaller ? 0.05 : 0.12), 500_000, 60_000_000);
            if (!edit.IncludesAudio) profile.Audio = null;

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target)));

            // The video is written under a temporary name ending in .mp4 and then moved
            // into place as a whole.
            string intermediate = target + ".part.mp4";
            // The file must exist before FileAt can open it as a StorageFile to render into.
            await System.IO.File.WriteAllBytesAsync(intermediate, []); // it overwrites what is there
            var output = await FileAt(intermediate);

            var operation = composition.RenderToFileAsync(output, MediaTrimmingPreference.Precise, profile);
            // The render reports progress as a percentage, which is turned into a fraction from 0
            // to 1.
            if (progress != null) operation.Progress = (_, p) => progress.Report(p / 100.0);
            try
            {
                var result = await operation;
                // Any failure reason other than None is raised as an error, so the target is only
                // replaced after a complete render.
                if (result != TranscodeFailureReason.None) throw new InvalidOperationException("The video could not be written: " + result);
                System.IO.File.Move(intermediate, target, overwrite: true);
            }
            finally
            {
                // Runs whether or not the render succeeded; after a successful move nothing
                // remains at the temporary name, and File.Delete does not throw for a missing
                // file.
                try { System.IO.File.Delete(intermediate); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { Log.Error("Could not remove an unfinished video", ex); }
            }
        }

        /// <summary>Writes the chosen part of a video as an animated GIF.</summary>
        public static async Task ExportGif(string source, string target, double from = 0, double? to = null)
        {
            var settings = AppSettings.Current;
            var (duration, width, height) = await Probe(source);

            // Only the chosen length of video is turned into frames, many of them a second: this is the slow part.
            double end = Math.Min(to ?? duration, duration);
            // For example, from 2 with no end on a 10-second video gives end 10 and length 8; a
            // start past the end still yields a tenth of a second, so at least one frame is
            // written.
            double length = Math.Max(end - from, 0.1);

            double factor = Math.Min(1, (double)settings.GifMaxWidth / Math.Max(width, 1));
            // The GIF is at most GifMaxWidth wide and never smaller than 2 pixels on either side.
            int gifWidth = Math.Max((int)(width * factor), 2), gifHeight = Math.Max((int)(height * factor), 2);
            int frameRate = Math.Clamp(settings.GifFps, 2, 30);
            // At 15 frames a second, a length of 8 seconds yields 120 frames.
            int frameCount = Math.Max((int)(length * frameRate), 1);

            var composition = await Composition(source);

            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.GifEncoderId, stream);

            // The frames repeat over and over. Without this the animation
            // would play through once and stop on the last picture.
            await encoder.BitmapContainerProperties.SetPropertiesAsync(new Dictionary<string, BitmapTypedValue>
            {
                ["/appext/application"] = new BitmapTypedValue(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"), Windows.Foundation.PropertyType.UInt8Array),
                ["/appext/data"] = new BitmapTypedValue(new byte[] { 3, 1, 0, 0, 0 }, Windows.Foundation.PropertyType.UInt8Array),
            });

            // Delay per frame in hundredths of a second, never below two, since some viewers read smaller values as instantaneous.
            ushort delay = (ushort)Math.Max(100 / frameRate, 2);
            // The delay above uses whole-number division: at 15 frames a second each frame shows
            // for 6 hundredths, at 30 for 3.
            for (int index = 0; index < frameCount; index++)
            {
                // Frames are spaced evenly, the first at from and the last one step short of end.
                using var picture = await composition.GetThumbnailAsync(TimeSpan.FromSeconds(from + length * index / frameCount), gifWidth, gifHeight, VideoFramePrecision.NearestFrame);
                var frame = await BitmapDecoder.CreateAsync(picture);
                using var bitmap = await frame.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                encoder.SetSoftwareBitmap(bitmap);
                // The delay is set on each frame after its bitmap, since every frame carries its
                // own.
                await encoder.BitmapProperties.SetPropertiesAsync(new Dictionary<string, BitmapTypedValue> { ["/grctlext/Delay"] = new BitmapTypedValue(delay, Windows.Foundation.PropertyType.UInt16) });
                // Advancing only between frames keeps an empty frame from being added after the
                // last one.
                if (index < frameCount - 1) await encoder.GoToNextFrameAsync();
            }
            await encoder.FlushAsync();

            // After encoding, the stream's position is at its end; without rewinding, the copy
            // below would write nothing.
            stream.Seek(0);
            // File.Create replaces any existing file at the target.
            using var file = System.IO.File.Create(target);
            await stream.AsStreamForRead().CopyToAsync(file);
        }
    }
}
