// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture (the system's audio through WASAPI): 48000 Hz
// stereo 32-bit float, a 440 Hz tone raised through DataAvailable every 10 ms while recording.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

public sealed class WasapiLoopbackCapture : IDisposable
{
    Thread? _thread;
    volatile bool _recording;
    long _framesRecorded;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        _recording = true;
        _thread = new Thread(Record) { IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// Returns once no more data is raised.
    /// </summary>
    public void StopRecording()
    {
        _recording = false;
        _thread?.Join();
    }

    public void Dispose() => StopRecording();

    void Record()
    {
        int frames = WaveFormat.SampleRate / 100, channels = WaveFormat.Channels;
        while (_recording)
        {
            Thread.Sleep(10);
            var buffer = new byte[frames * WaveFormat.BlockAlign];
            var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan());
            for (int i = 0; i < samples.Length; i++)
                samples[i] = MathF.Sin(2 * MathF.PI * 440 * (_framesRecorded + i / channels) / WaveFormat.SampleRate);
            _framesRecorded += frames;
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
    }
}
