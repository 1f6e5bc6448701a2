using Garvedex.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;

namespace Garvedex;

// Sound from the speakers and the microphone in one mix, laid onto the video's timeline, so what's in the file is what was said while the pictures show what was done.
public sealed class AudioMix : IDisposable
{
	// One read's worth of sound.
	public static readonly TimeSpan Chunk = TimeSpan.FromMilliseconds(20);
	/// <summary>
	/// 960 frames at 48000 Hz is exactly the 20 ms of Chunk. Change both together.
	/// </summary>
	const int ChunkFrames = 960;

	/// <summary>
	/// ReadFully makes the mixer pad with silence, so every Read is a full chunk even with no
	/// inputs or starved ones.
	/// </summary>
	readonly MixingSampleProvider _mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { ReadFully = true };
	readonly List<WasapiCapture> _inputs = [];

	// The mix as 16-bit PCM, one chunk per call, at the rate the recorder pulls it.
	public const uint Rate = 48000, Channels = 2;
	public static readonly TimeSpan Latency = TimeSpan.FromMilliseconds(300);
	/// <summary>
	/// 960 frames × 2 channels = 1920 floats, which become 3840 bytes per Read.
	/// </summary>
	readonly float[] _floats = new float[ChunkFrames * 2];
	public byte[] Read()
	{
		// _readTicks advances by 20 ms on every call, whatever the sources delivered. Feed
		// measures arrivals against it.
		Array.Clear(_floats); _mixer.Read(_floats, 0, _floats.Length); Interlocked.Add(ref _readTicks, Chunk.Ticks);
		var bytes = new byte[_floats.Length * 2];
		for (var i = 0; i < _floats.Length; i++)
		{
			// Clamping keeps a loud sum from wrapping around. Example: 0.5 → 16383, stored low
			// byte first.
			var s = (short)(Math.Clamp(_floats[i], -1f, 1f) * 32767); bytes[i * 2] = (byte)s; bytes[i * 2 + 1] = (byte)(s >> 8);
		}
		return bytes;
	}
	Func<TimeSpan?>? _clock;
	long _readTicks; // how much Read() has produced so far, so arrivals can be placed against it

	public AudioMix(bool system, bool microphone)
	{
		if (system) Add(() => new WasapiLoopbackCapture(), "system sound");
		if (microphone) Add(() => new WasapiCapture(), "microphone");
	}

	void Add(Func<WasapiCapture> make, string name)
	{
		try
		{
			var cap = make();
			// A 3-second buffer. On overflow the newest data is dropped instead of throwing, and
			// an empty buffer reads as silence.
			var buffer = new BufferedWaveProvider(cap.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = true, BufferDuration = TimeSpan.FromSeconds(3) };
			cap.DataAvailable += (_, e) => Feed(buffer, e.Buffer, e.BytesRecorded);
			_mixer.AddMixerInput(Normalized(buffer.ToSampleProvider()));
			_inputs.Add(cap);
		}
		catch (Exception ex) { Log.Error("No " + name, ex); }
	}

	// The two sources rarely share a format, and one a microphone with one channel, so both are changed to the mix's own before they're added: stereo at 48 kHz.
	static ISampleProvider Normalized(ISampleProvider source)
	{
		ISampleProvider stereo = source.WaveFormat.Channels switch
		{
			1 => new MonoToStereoSampleProvider(source),
			2 => source,
			// A surround device (5.1/7.1) carries more channels than the mix takes, so only the first two are kept.
			_ => new FirstTwoChannels(source),
		};
		return stereo.WaveFormat.SampleRate != 48000 ? new WdlResamplingSampleProvider(stereo, 48000) : stereo;
	}

	void Feed(BufferedWaveProvider buffer, byte[] data, int count)
	{
		// Data that arrives before Start sets the clock, or while the clock returns null, is
		// thrown away.
		if (count == 0 || _clock?.Invoke() is not { } now) return;
		// The clock is read when the data is handed over; the capture is this many bytes long, so it began that much earlier, and how much has already been read covers part of that.
		var format = buffer.WaveFormat;
		var length = TimeSpan.FromSeconds((double)count / format.AverageBytesPerSecond);
		var (pad, drop) = AudioAlignment.Decide(buffer.BufferedDuration, now - length, TimeSpan.FromTicks(Interlocked.Read(ref _readTicks)));
		if (drop) return;
		// The silence is rounded down to whole frames. Example: 10 ms of stereo float at 48 kHz
		// (384000 B/s, 8-byte frames) = 3840 bytes.
		var silence = (int)(pad.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign;
		if (silence > 0) buffer.AddSamples(new byte[silence], 0, silence);
		buffer.AddSamples(data, 0, count);
	}

	public void Start(Func<TimeSpan?> clock)
	{
		_clock = clock; // read as each capture is handed over, rather than once by all, so each walks back by the length of what it carries.
		// The last added starts first.
		for (var i = _inputs.Count - 1; i >= 0; i--)
		{
			// One source failing to start doesn't stop the others.
			try { _inputs[i].StartRecording(); }
			catch (Exception ex) { Log.Error("A sound source did not start", ex); }
		}
	}

	// Stops and frees every source.
	public void Dispose()
	{
		foreach (var capture in _inputs)
		{
			// One source failing to stop doesn't keep the rest from being freed.
			try { capture.StopRecording(); capture.Dispose(); }
			catch (Exception ex) { Log.Error("A sound source did not stop", ex); }
		}
	}

	// Keeps only the first two channels of a source that has more.
	sealed class FirstTwoChannels(ISampleProvider source) : ISampleProvider
	{
		public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
		float[] _buffer = [];
		public int Read(float[] buffer, int offset, int count)
		{
			// Example: a 6-channel source asked for 1920 floats reads 960 frames, which is 5760
			// floats.
			var n = source.WaveFormat.Channels; var frames = count / 2;
			if (_buffer.Length < frames * n) _buffer = new float[frames * n];
			// Dividing by n drops any partial frame at the end.
			var read = source.Read(_buffer, 0, frames * n) / n; // carrying only the first two keeps the left and right of the stream
			for (var i = 0; i < read; i++)
			{
				buffer[offset + i * 2] = _buffer[i * n];
				buffer[offset + i * 2 + 1] = _buffer[i * n + 1];
			}
			return read * 2;
		}
	}
}
