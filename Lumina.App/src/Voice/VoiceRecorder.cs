using System.IO;
using System.Buffers;
using NAudio.Wave;

namespace Lumina.App.Voice;

/// <summary>
/// Captures microphone audio to 16-bit mono PCM and can hand it back as a WAV stream.
/// Kept deliberately small: the recording stays in memory and is never written to disk here.
/// </summary>
public sealed class VoiceRecorder : IDisposable
{
    /// <summary>Whisper's native sample rate.</summary>
    public const int SampleRate = 16000;

    /// <summary>Hard ceiling on a single recording, by design: a sentence or two, not memos.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Created per Start and disposed in Stop; null whenever no recording is running.
    /// </summary>
    private WaveInEvent? wave;
    private MemoryStream? pcm;              // guarded by gate: written on the capture thread
    private readonly object gate = new();
    private DateTime started;

    public bool Recording { get; private set; }
    /// <summary>
    /// Measured from the wall clock set at start, not from the bytes captured, so it can run
    /// slightly ahead of the audio.
    /// </summary>
    public TimeSpan Elapsed => Recording ? DateTime.UtcNow - started : TimeSpan.Zero;

    /// <summary>Live input level 0..1 — drives the waveform so the user sees it listening.</summary>
    public event Action<float>? Level;
    /// <summary>Fired when the ceiling is reached so the caller can stop and finish.</summary>
    public event Action? LimitReached;

    /// <summary>Whether this machine has any input device at all.</summary>
    public static bool HasMicrophone => WaveIn.DeviceCount > 0;

    /// <summary>Device names, in the order the capture API enumerates them.</summary>
    public static List<string> Devices() =>
        Enumerable.Range(0, WaveIn.DeviceCount).Select(i => WaveIn.GetCapabilities(i).ProductName).ToList();

    /// <summary>
    /// Map a saved device name to its index. Falls back to the system default (-1) when the chosen
    /// device has been unplugged, so dictation always still works.
    /// </summary>
    private static int DeviceNumber(string name)
    {
        // An empty name skips enumeration and asks the capture API for the default device.
        if (string.IsNullOrEmpty(name)) return -1;
        // FindIndex already returns -1 when no name matches, which doubles as the default device,
        // so an unplugged mic needs no extra branch.
        var i = Devices().FindIndex(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i; // -1 = default device
    }

    /// <param name="microphone">Chosen input device name; empty or unavailable falls back to default.</param>
    public void Start(string microphone = "")
    {
        if (Recording) return;
        pcm = new MemoryStream();
        wave = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, 16, 1), // mono 16-bit — Whisper's native input
            BufferMilliseconds = 50,                        // ~20 Hz level updates for the waveform
            DeviceNumber = DeviceNumber(microphone),
        };
        // The handler checks pcm because a buffer can still arrive after Stop has nulled it.
        wave.DataAvailable += (_, e) =>
        {
            lock (gate)
            {
                if (pcm is null) return;
                pcm.Write(e.Buffer, 0, e.BytesRecorded);
            }
            // Peak of this buffer drives the on-screen waveform.
            float peak = 0f;
            // Two bytes per 16-bit sample; the i + 1 bound skips a stray odd byte. A sample of
            // -32768 gives exactly 1.0.
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f));
            Level?.Invoke(peak);
            // Fires on every buffer once over the ceiling, about 20 times a second, until the
            // caller stops; recording does not end by itself.
            if (Elapsed >= MaxLength) LimitReached?.Invoke();
        };
        // Set before StartRecording so the first buffer never sees an unset start time.
        started = DateTime.UtcNow;
        Recording = true;
        // A device that is missing or busy leaves nothing running, so a later Start can try again.
        try { wave.StartRecording(); } catch { Stop(keep: false); throw; }
    }

    /// <summary>Stop and hand back the captured audio as WAV bytes (null if nothing usable was recorded).</summary>
    public byte[]? Stop(bool keep = true)
    {
        if (!Recording) return null;
        // Cleared first so a second Stop, or Dispose after Stop, returns null instead of touching
        // disposed objects.
        Recording = false;
        var length = DateTime.UtcNow - started;
        wave?.StopRecording();
        wave?.Dispose();
        wave = null;
        byte[]? data;
        // A buffer still being handled lands before the copy; any later one is dropped.
        lock (gate) { data = pcm?.ToArray(); pcm = null; }
        // Clips under 400 ms count as accidental taps and yield null, as does discarding with keep
        // false.
        if (!keep || data is null || length < TimeSpan.FromMilliseconds(400)) return null;
        return ToWav(data);
    }

    /// <summary>Wrap raw PCM in a minimal RIFF/WAVE container for upload.</summary>
    private static byte[] ToWav(byte[] pcmData)
    {
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray because the RIFF header sizes are only filled in
        // when it closes.
        using (var writer = new WaveFileWriter(ms, new WaveFormat(SampleRate, 16, 1)))
            writer.Write(pcmData, 0, pcmData.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Disposing mid-recording drops the audio instead of returning it.
    /// </summary>
    public void Dispose() => Stop(keep: false);
}
