using System;
using System.IO;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using NAudio.CoreAudioApi;

namespace Ralnovia.Platform.Audio;

// Mutes the default playback device by flipping its IAudioEndpointVolume.Mute and remembering
// the device and its previous state. Every mute is kept in a crash-safe record, and Restore
// (or the next process's recovery) puts the same device back — never overriding the user's
// own choice.
public sealed class WindowsOutputMute : IOutputMute
{
    private readonly object _gate = new();
    private readonly string _pendingPath;
    private string? _device;
    private bool _wasMuted;

    public WindowsOutputMute(string pendingPath)
    {
        _pendingPath = pendingPath;
    }

    public void Engage()
    {
        lock (_gate)
        {
            // A second Engage while engaged returns here and keeps the first prior state, so
            // Restore puts back the user's state rather than our mute.
            if (_device is not null)
            {
                return;
            }
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                Log.Warn("output mute: no default playback device; playback keeps sounding");
                return;
            }
            using MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Read before anything changes: this is the state that Restore and recovery put back.
            bool already = device.AudioEndpointVolume.Mute;
            // The leftover record is written BEFORE the flip: recovery acts only on a
            // persisted "0" (= it was unmuted before us), so a device the user had muted
            // is never unmuted.
            Directory.CreateDirectory(Path.GetDirectoryName(_pendingPath)!);
            File.WriteAllLines(_pendingPath, [already ? "1" : "0", device.ID]);
            if (!already)
            {
                device.AudioEndpointVolume.Mute = true;
            }
            // Set only after the record is written and the flip is done. If the write throws,
            // nothing is remembered and the device is left untouched.
            _device = device.ID;
            _wasMuted = already;
            Log.Info($"output mute: engaged (was {(already ? "muted" : "unmuted")})");
        }
    }

    public void Restore()
    {
        lock (_gate)
        {
            if (_device is null)
            {
                return;
            }
            // On failure both _device and the record are kept, so a later Restore or the next
            // run's recovery tries again.
            if (!Put(_device, _wasMuted))
            {
                return;
            }
            _device = null;
            TryDelete(_pendingPath);
            Log.Info("output mute: restored");
        }
    }

    // A previous process may have ended with a mute in place. The record holds the prior
    // state and the device; a device that was unmuted before is unmuted again, and the
    // record is deleted unless that unmute failed.
    public static void RecoverLeftover(string pendingPath)
    {
        try
        {
            if (!File.Exists(pendingPath))
            {
                return;
            }
            string[] record = File.ReadAllLines(pendingPath);
            // Any other record is deleted without touching the device: a "1" means the user had it
            // muted, and a short record names no device.
            if (record.Length >= 2 && record[0] == "0")
            {
                // A failed unmute keeps the record for the next run.
                if (!Put(record[1], false))
                {
                    return;
                }
                Log.Warn("output mute: a previous run ended while the output was muted; unmuted it");
            }
            TryDelete(pendingPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"output mute: the leftover record could not be read: {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Returns false on any failure, including a device id that no longer resolves. Callers then
    /// keep their state.
    /// </summary>
    private static bool Put(string deviceId, bool muted)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using MMDevice device = enumerator.GetDevice(deviceId);
            device.AudioEndpointVolume.Mute = muted;
            return true;
        }
        catch (Exception error)
        {
            Log.Warn($"output mute: the device could not be set: {error.GetType().Name}");
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a record left behind costs at most one spurious unmute later.
        }
    }
}
