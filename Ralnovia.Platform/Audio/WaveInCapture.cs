using System;
using System.Collections.Generic;
using System.Threading;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using NAudio.Wave;

namespace Ralnovia.Platform.Audio;

[UnverifiedOnWindows("A1")]
public sealed class WaveInCapture : IAudioCapture
{
    // WHY 256 ms (4096 samples, 8192 bytes): meter events arrive at ~4/s, so listeners
    // see fewer, larger slices during recording.
    private const int Rate = 16000;
    private const int BufferMilliseconds = 256;

    // WaveIn.StopRecording returns before the capture thread delivers the last buffers
    // (up to three, one per NumberOfBuffers). Stop waits for RecordingStopped so a recording's
    // tail audio reaches the listeners; this bounds the wait for a device that is gone or
    // silent mid-stop.
    private const int StopWaitMilliseconds = 600;

    private readonly object _gate = new();
    private WaveIn? _device;
    // DataAvailable consumers read the slice synchronously, so one reusable block per capture
    // is handed to every listener; consumers that retain samples copy them.
    private short[] _samples = new short[4096];

    // Thread of the DataAvailable loop, volatile-written by it. Stop called on that thread
    // must not wait for a drain that only this thread could deliver. A loop that has never
    // run holds -1.
    private volatile int _captureThread = -1;

    public event Action<short[], int>? FramesAvailable;
    public event Action? DeviceLost;

    public static IReadOnlyList<string> DeviceNames()
    {
        var names = new List<string>();
        int count = WaveIn.DeviceCount;
        for (int index = 0; index < count; index++)
        {
            names.Add(WaveIn.GetCapabilities(index).ProductName);
        }
        return names;
    }

    public int SampleRate => Rate;

    public void Start(string deviceId)
    {
        // Stop clears the old device first, so its RecordingStopped is seen as asked for and
        // raises no DeviceLost.
        Stop();
        lock (_gate)
        {
            int deviceNumber = ResolveDevice(deviceId);
            var device = new WaveIn
            {
                WaveFormat = new WaveFormat(Rate, 16, 1),
                BufferMilliseconds = BufferMilliseconds,
                NumberOfBuffers = 3,
                DeviceNumber = deviceNumber,
            };
            // Handlers are attached before StartRecording, so neither the first buffer nor an
            // early stop is missed.
            device.DataAvailable += OnData;
            device.RecordingStopped += OnStopped;
            _device = device;
            try
            {
                device.StartRecording();
            }
            catch
            {
                // Cleared so a later Stop does not call StopRecording on the disposed device.
                _device = null;
                device.Dispose();
                throw;
            }
        }
    }

    private static int ResolveDevice(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return -1; // WAVE_MAPPER: the default microphone
        }
        int count = WaveIn.DeviceCount;
        for (int index = 0; index < count; index++)
        {
            // Matched by exact product name. With two devices of the same name, the first wins.
            if (string.Equals(WaveIn.GetCapabilities(index).ProductName, deviceId, StringComparison.Ordinal))
            {
                return index;
            }
        }
        // The chosen microphone is unplugged: recording falls back to the OS default.
        Log.Warn("the chosen microphone is not connected; using the default");
        return -1;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        _captureThread = Environment.CurrentManagedThreadId;
        int sampleCount = e.BytesRecorded / 2;
        // No event is raised with a zero count.
        if (sampleCount == 0)
        {
            return;
        }
        // The block only grows; 4096 samples already fit one 256 ms buffer.
        if (_samples.Length < sampleCount)
        {
            _samples = new short[sampleCount];
        }
        Buffer.BlockCopy(e.Buffer, 0, _samples, 0, sampleCount * 2);
        FramesAvailable?.Invoke(_samples, sampleCount);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        bool unexpected;
        lock (_gate)
        {
            // NAudio raises RecordingStopped for our own Stop too; Stop has already cleared
            // _device then, so only a stop of the current device was not asked for.
            unexpected = sender == _device;
            if (unexpected)
            {
                _device = null;
            }
        }
        // Handlers are removed and the device disposed here for every stop, asked for or not; Stop
        // never disposes it.
        if (sender is WaveIn stopped)
        {
            stopped.DataAvailable -= OnData;
            stopped.RecordingStopped -= OnStopped;
            stopped.Dispose();
        }
        if (e.Exception is not null)
        {
            // Logged whether or not the stop was expected.
            Log.Warn($"the microphone stopped: {e.Exception.Message}");
        }
        // The one stop nobody asked for: the microphone was unplugged mid-recording and
        // nothing else would ever say so.
        if (unexpected)
        {
            DeviceLost?.Invoke();
        }
    }

    public void Stop()
    {
        WaveIn? device;
        lock (_gate)
        {
            device = _device;
            // Cleared before StopRecording so OnStopped classifies this stop as requested.
            _device = null;
        }
        if (device is null)
        {
            return;
        }
        var drained = new ManualResetEventSlim(false);
        // Subscribed before StopRecording so the signal cannot fire unobserved.
        device.RecordingStopped += (_, _) => drained.Set();
        device.StopRecording();
        // RecordingStopped fires after the final DataAvailable, on the capture thread; waiting
        // on that thread itself could never be woken.
        if (Environment.CurrentManagedThreadId != _captureThread)
        {
            // The wait result is ignored; Stop returns after at most 600 ms either way.
            drained.Wait(StopWaitMilliseconds);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
