/*
 * Runs a one-second countdown on the UI dispatcher and reports each remaining time through Tick.
 * When it reaches zero it enters a resting state, plays a soft chime and raises Finished. Start
 * restarts the countdown, Stop ends it and releases the chime player, and ClearRest leaves the
 * rest with Cleared.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace FendeTro.Services;

public sealed class WindDownService
{
    public static readonly TimeSpan SoftLightTime = TimeSpan.FromMinutes(5);

    public bool IsRunning { get; private set; }
    public bool IsResting { get; private set; }
    public TimeSpan Remaining { get; private set; }

    public event Action<TimeSpan>? Tick;
    public event Action? Finished;
    public event Action? Cleared;

    private DispatcherTimer? _timer;
    private MediaPlayer? _chime;

    public void Start(TimeSpan duration)
    {
        // Detaching any earlier timer first keeps a restart from leaving two timers each
        // subtracting a second.
        StopTimer();
        Remaining = duration;
        IsRunning = true;
        IsResting = false;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += Timer_Tick;
        _timer.Start();
        // Reports the full duration at once: Start with three seconds gives Tick 3s now, then 2s
        // and 1s, and the third timer tick finishes.
        Tick?.Invoke(Remaining);
    }

    public void Stop()
    {
        StopTimer();
        IsRunning = false;
        IsResting = false;
        if (_chime is not null)
        {
            _chime.Dispose();
            _chime = null;
        }
    }

    public void ClearRest()
    {
        // Does nothing unless a countdown has finished, so Cleared is raised at most once per
        // rest.
        if (!IsResting) return;
        IsResting = false;
        Cleared?.Invoke();
    }

    private void StopTimer()
    {
        if (_timer is null) return;
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        _timer = null;
    }

    private void Timer_Tick(object sender, object e)
    {
        Remaining -= TimeSpan.FromSeconds(1);
        // A zero or negative Remaining ends the run, so Start with zero finishes on the first
        // tick.
        if (Remaining > TimeSpan.Zero)
        {
            Tick?.Invoke(Remaining);
            return;
        }

        StopTimer();
        IsRunning = false;
        IsResting = true;
        // The chime is not awaited, so Finished is raised before any audio starts.
        _ = PlayChimeAsync();
        Finished?.Invoke();
    }

    // Builds a quiet three-note chime in memory and writes it into local app data once.
    private async System.Threading.Tasks.Task PlayChimeAsync()
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            // The WAV is built only when no saved file exists; later runs reuse it.
            var item = await folder.TryGetItemAsync("wind-down-chime.wav");
            StorageFile? file = item as StorageFile;
            if (file is null)
            {
                file = await folder.CreateFileAsync("wind-down-chime.wav", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(file, BuildChimeWav());
            }

            _chime?.Dispose();
            _chime = new MediaPlayer { Source = MediaSource.CreateFromStorageFile(file), Volume = 0.6 };
            _chime.Play();
        }
        catch
        {
            // Best-effort chime; never block the timer if audio fails.
        }
    }

    private static byte[] BuildChimeWav()
    {
        double[] notes = [523.25, 659.25, 783.99];
        int sampleRate = 44100;
        int sampleCount = (int)(sampleRate * 2.5);
        var samples = new short[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            double t = i / (double)sampleRate;
            double attack = Math.Min(1.0, t / 0.4);
            double decay = Math.Min(1.0, (2.5 - t) / 1.2);
            // Rises over the first 0.4 s and falls to zero over the last 1.2 s; the smaller ramp
            // wins.
            double envelope = Math.Max(0.0, Math.Min(attack, decay));
            double value = 0.3 * Math.Sin(2 * Math.PI * notes[0] * t)
                         + 0.22 * Math.Sin(2 * Math.PI * notes[1] * t)
                         + 0.15 * Math.Sin(2 * Math.PI * notes[2] * t);
            // The amplitudes sum to at most 0.67, and the 0.35 scale keeps peaks near a quarter of
            // short.MaxValue.
            samples[i] = (short)(value * envelope * short.MaxValue * 0.35);
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int dataLength = samples.Length * sizeof(short);
        writer.Write("RIFF"u8.ToArray());
        // Counts the 36 header bytes that follow plus the data; 110250 samples give 220500 data
        // bytes.
        writer.Write(36 + dataLength);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);
        // Format 1 is uncompressed PCM with one channel, so byte rate and block align assume mono
        // 16-bit samples.
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(dataLength);
        foreach (short sample in samples) writer.Write(sample);
        return stream.ToArray();
    }
}
