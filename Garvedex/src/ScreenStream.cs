using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Garvedex;

/// <summary>
/// One screen recording into an MP4: frames from Windows.Graphics.Capture, cropped to the area
/// when there is one, and the sound mix, fed through a MediaStreamSource into the H.264/AAC
/// encoder. Paused time stays out of the file: the stream's clock stands still while paused.
/// </summary>
public sealed class ScreenStream : IDisposable
{
    /// <param name="Scale">Bits per pixel of each frame, which sets the bitrate.</param>
    public sealed record Options(int Fps, double Scale, bool Cursor, bool SystemAudio, bool Microphone);

    readonly GraphicsCaptureItem _item;
    readonly BitmapBounds? _crop;
    readonly string _file;
    readonly Options _options;
    readonly uint _width, _height;
    readonly TimeSpan _interval;
    readonly object _gate = new();
    readonly Stopwatch _watch = new();
    readonly AutoResetEvent _arrived = new(false);

    IDirect3DDevice? _device;
    Direct3D11CaptureFramePool? _pool;
    GraphicsCaptureSession? _session;
    AudioMix? _audio;
    IRandomAccessStream? _output;
    Task? _transcode;
    (VideoFrame Frame, TimeSpan Time)? _next;
    TimeSpan? _due, _stoppedAt;
    TimeSpan _pausedFor, _pausedAt;
    bool _paused, _stopping;
    long _audioChunks;

    /// <summary>Raised, from any thread, when the recording ends on its own, with the reason to
    /// show.</summary>
    public event Action<string>? Interrupted;

    ScreenStream(GraphicsCaptureItem item, BitmapBounds? crop, string file, Options options)
    {
        _item = item;
        _crop = crop;
        _file = file;
        _options = options;
        var size = crop is { } c ? (c.Width, c.Height) : ((uint)item.Size.Width, (uint)item.Size.Height);
        // H.264 with 4:2:0 colour takes even sizes only.
        _width = Math.Max(size.Item1 - size.Item1 % 2, 2);
        _height = Math.Max(size.Item2 - size.Item2 % 2, 2);
        _interval = TimeSpan.FromSeconds(1.0 / Math.Clamp(options.Fps, 1, 60));
        item.Closed += (_, _) => Interrupted?.Invoke(L.T("What was being recorded is gone", "То, что записывалось, закрылось"));
    }

    public static ScreenStream ForWindow(nint window, string file, Options options) =>
        new(Direct3DInterop.ItemForWindow(window), null, file, options);

    /// <param name="rectOnDisplay">The area, in physical pixels from the display's corner.</param>
    public static ScreenStream ForArea(Display display, Box rectOnDisplay, string file, Options options)
    {
        var r = rectOnDisplay.Integral();
        var bounds = new BitmapBounds
        {
            X = (uint)Math.Max(r.X, 0), Y = (uint)Math.Max(r.Y, 0),
            Width = (uint)Math.Max(r.W, 2), Height = (uint)Math.Max(r.H, 2),
        };
        return new(Direct3DInterop.ItemForMonitor(display.Handle), bounds, file, options);
    }

    public static ScreenStream ForDisplay(Display display, string file, Options options) =>
        new(Direct3DInterop.ItemForMonitor(display.Handle), null, file, options);

    /// <summary>The time the file has reached: the time recorded, less the time paused; null
    /// while paused.</summary>
    TimeSpan? Clock()
    {
        lock (_gate) return _paused ? null : _watch.Elapsed - _pausedFor;
    }

    /// <summary>Opens the file, prepares the encoder and starts the capture and the sound. Slow;
    /// run it off the UI thread.</summary>
    public void Start()
    {
        _device = Direct3DInterop.CreateDevice();
        File.WriteAllBytes(_file, []);
        var file = StorageFile.GetFileFromPathAsync(Path.GetFullPath(_file)).AsTask().GetAwaiter().GetResult();
        _output = file.OpenAsync(FileAccessMode.ReadWrite).AsTask().GetAwaiter().GetResult();

        var video = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, _width, _height));
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        profile.Video.Width = _width;
        profile.Video.Height = _height;
        profile.Video.FrameRate.Numerator = (uint)Math.Clamp(_options.Fps, 1, 60);
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = (uint)Math.Clamp(_width * _height * _options.Fps * _options.Scale, 500_000, 60_000_000);

        MediaStreamSource source;
        if (_options.SystemAudio || _options.Microphone)
        {
            _audio = new AudioMix(_options.SystemAudio, _options.Microphone);
            var audio = new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(AudioMix.Rate, AudioMix.Channels, 16));
            profile.Audio = AudioEncodingProperties.CreateAac(AudioMix.Rate, AudioMix.Channels, 192_000);
            source = new MediaStreamSource(video, audio);
        }
        else
        {
            profile.Audio = null;
            source = new MediaStreamSource(video);
        }
        source.BufferTime = TimeSpan.Zero;
        source.SampleRequested += (_, args) =>
        {
            var deferral = args.Request.GetDeferral();
            var isVideo = args.Request.StreamDescriptor is VideoStreamDescriptor;
            Task.Run(() =>
            {
                try { args.Request.Sample = isVideo ? NextVideo() : NextAudio(); }
                finally { deferral.Complete(); }
            });
        };

        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        var prepared = transcoder.PrepareMediaStreamSourceTranscodeAsync(source, _output, profile).AsTask().GetAwaiter().GetResult();
        if (!prepared.CanTranscode)
            throw new InvalidOperationException(L.T("Windows cannot encode the recording: ", "Windows не может закодировать запись: ") + prepared.FailureReason);

        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
        _pool.FrameArrived += (pool, _) => Arrived(pool);
        _session = _pool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = _options.Cursor;

        _watch.Start();
        _session.StartCapture();
        _audio?.Start(Clock);
        _transcode = prepared.TranscodeAsync().AsTask();
        _transcode.ContinueWith(t =>
        {
            if (!_stopping) Interrupted?.Invoke(L.T("Windows stopped the recording", "Windows остановил запись"));
        }, TaskContinuationOptions.NotOnRanToCompletion);
    }

    /// <summary>Copies the newest frame, cropped, when the frame rate allows one more.</summary>
    void Arrived(Direct3D11CaptureFramePool pool)
    {
        using var frame = pool.TryGetNextFrame();
        if (frame is null || _device is null || Clock() is not { } now) return;
        lock (_gate)
        {
            if (_stopping || now < _due) return;
            // The due time moves on by one interval, so a frame a little early for it is made up by
            // the next one; when the frames fall behind, it catches up to the clock.
            var due = (_due ?? now) + _interval;
            _due = due > now ? due : now + _interval;
        }
        var content = frame.ContentSize;
        var bounds = _crop ?? new BitmapBounds { Width = _width, Height = _height };
        // What lies off the picture (a window that shrank, an area past the edge) is left out.
        bounds.Width = (uint)Math.Min(bounds.Width, Math.Max(content.Width - (int)bounds.X, 0));
        bounds.Height = (uint)Math.Min(bounds.Height, Math.Max(content.Height - (int)bounds.Y, 0));
        bounds.Width = Math.Min(bounds.Width, _width);
        bounds.Height = Math.Min(bounds.Height, _height);
        if (bounds.Width == 0 || bounds.Height == 0) return;
        var copy = VideoFrame.CreateAsDirect3D11SurfaceBacked(DirectXPixelFormat.B8G8R8A8UIntNormalized, (int)_width, (int)_height, _device);
        using (var captured = VideoFrame.CreateWithDirect3D11Surface(frame.Surface))
            captured.CopyToAsync(copy, bounds, new BitmapBounds { Width = bounds.Width, Height = bounds.Height }).AsTask().GetAwaiter().GetResult();
        lock (_gate)
        {
            _next?.Frame.Dispose();
            _next = (copy, now);
        }
        _arrived.Set();
    }

    /// <summary>The next frame for the encoder, waiting for one; null once stopping.</summary>
    MediaStreamSample? NextVideo()
    {
        while (true)
        {
            (VideoFrame Frame, TimeSpan Time)? next;
            lock (_gate)
            {
                if (_stopping) return null;
                next = _next;
                _next = null;
            }
            if (next is var (frame, time))
            {
                var sample = MediaStreamSample.CreateFromDirect3D11Surface(frame.Direct3DSurface, time);
                sample.Duration = _interval;
                sample.Processed += (_, _) => frame.Dispose();
                return sample;
            }
            _arrived.WaitOne(100);
        }
    }

    /// <summary>The next 20 ms of sound, once the clock is past it by the mix's latency; once
    /// stopping, at once up to where the clock stood at the stop, then null.</summary>
    MediaStreamSample? NextAudio()
    {
        var start = AudioMix.Chunk * _audioChunks;
        while (true)
        {
            lock (_gate)
                if (_stopping)
                {
                    if (start + AudioMix.Chunk <= _stoppedAt) break;
                    return null;
                }
            if (Clock() is { } now && now >= start + AudioMix.Chunk + AudioMix.Latency) break;
            Thread.Sleep(5);
        }
        var sample = MediaStreamSample.CreateFromBuffer(_audio!.Read().AsBuffer(), start);
        sample.Duration = AudioMix.Chunk;
        _audioChunks++;
        return sample;
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_paused) return;
            _paused = true;
            _pausedAt = _watch.Elapsed;
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!_paused) return;
            _paused = false;
            _pausedFor += _watch.Elapsed - _pausedAt;
            // The first frame after a pause is taken at once.
            _due = null;
        }
    }

    /// <summary>Ends the streams and waits for the encoder to finish the file.</summary>
    /// <exception cref="InvalidOperationException">The file could not be finished.</exception>
    public async Task Stop()
    {
        lock (_gate)
        {
            _stopping = true;
            // The sound that the mix's latency still holds is served up to here.
            _stoppedAt = (_paused ? _pausedAt : _watch.Elapsed) - _pausedFor;
        }
        _arrived.Set();
        _session?.Dispose();
        _session = null;
        if (_transcode is null) throw new InvalidOperationException("The recording never started");
        try { await _transcode; }
        catch (Exception e)
        {
            throw new InvalidOperationException(L.T("The recording could not be finished", "Запись не удалось закончить") + ": " + e.Message, e);
        }
        finally { _output?.Dispose(); _output = null; }
    }

    public void Dispose()
    {
        lock (_gate) _stopping = true;
        _arrived.Set();
        _session?.Dispose();
        _pool?.Dispose();
        _audio?.Dispose();
        _output?.Dispose();
        lock (_gate) { _next?.Frame.Dispose(); _next = null; }
        _device?.Dispose();
    }
}
