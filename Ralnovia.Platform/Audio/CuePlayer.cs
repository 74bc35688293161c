using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using NAudio.Wave;

namespace Ralnovia.Platform.Audio;

/// <summary>
/// Plays the recording cues from Resources\Sounds (record-start.wav, record-stop.wav,
/// silence-stop.wav, cancel.wav). Play is called from the audio thread, so it only queues the
/// sound: the files are read once up front and each cue opens its own output on a pool thread.
/// A missing file or device leaves that cue silent.
/// </summary>
public sealed class CuePlayer : ICuePlayer
{
    /// <summary>
    /// A cue whose file could not be read has no entry, so Play leaves it silent.
    /// </summary>
    private readonly Dictionary<CueSound, byte[]> _sounds = new();

    public CuePlayer(string soundsDirectory)
    {
        foreach (var (cue, name) in new[]
                 {
                     (CueSound.RecordStart, "record-start.wav"), (CueSound.RecordStop, "record-stop.wav"),
                     (CueSound.SilenceStop, "silence-stop.wav"), (CueSound.Cancel, "cancel.wav"),
                 })
        {
            try { _sounds[cue] = File.ReadAllBytes(Path.Combine(soundsDirectory, name)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("cue sound " + name + " could not be read: " + e.GetType().Name);
            }
        }
    }

    public void Play(CueSound cue)
    {
        // The sound is only queued here, so the audio thread never waits on opening a device.
        if (_sounds.TryGetValue(cue, out var sound))
            ThreadPool.QueueUserWorkItem(_ => PlayNow(cue, sound));
    }

    private static void PlayNow(CueSound cue, byte[] sound)
    {
        WaveFileReader? reader = null;
        WaveOut? output = null;
        try
        {
            reader = new WaveFileReader(new MemoryStream(sound, writable: false));
            output = new WaveOut();
            output.Init(reader);
            // Each cue owns its own output. The handler frees that output and its reader when
            // playback ends, so overlapping cues never share a device.
            var (playing, file) = (output, reader);
            output.PlaybackStopped += (_, _) =>
            {
                playing.Dispose();
                file.Dispose();
            };
            output.Play();
        }
        catch (Exception e)
        {
            // Frees whatever was created before the failure. PlaybackStopped will not run for a
            // cue that never started.
            output?.Dispose();
            reader?.Dispose();
            Log.Warn("cue " + cue + " could not be played: " + e.GetType().Name);
        }
    }
}
