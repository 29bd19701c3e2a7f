using System.Globalization;
using System.IO;
using System.Windows;
using NAudio.Wave;
using ScreenRecorder.Capture;

namespace ScreenRecorder;

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: ScreenRecorder <output.mp4> <x> <y> <width> <height>   (region in DIPs)");
            return 2;
        }
        try
        {
            var n = args[1..].Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            Console.WriteLine("Recording; press Enter to stop.");
            Console.WriteLine(await RecordAsync(args[0], new Rect(n[0], n[1], n[2], n[3]), Task.Run(Console.ReadLine)));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Recording failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Records the region with the system audio until <paramref name="stop"/> completes, then
    /// finalizes the file and returns its absolute path.
    /// </summary>
    public static async Task<string> RecordAsync(string outputPath, Rect regionDip, Task stop)
    {
        using var screen = new ScreenCaptureSession(regionDip);
        using var audio = new WasapiLoopbackCapture();
        // StorageFolder takes only absolute paths.
        using var encoder = new WinRtEncoder(Path.GetFullPath(outputPath), screen.OutputWidth, screen.OutputHeight,
            screen.Fps, audio.WaveFormat.SampleRate, audio.WaveFormat.Channels);
        await encoder.InitializeAsync();

        screen.FrameArrived += f => encoder.WriteVideoFrame(f.Bgra, f.Stride, f.TimeHns, f.DurationHns);
        screen.Error += Console.Error.WriteLine;
        audio.DataAvailable += (_, e) => encoder.WriteAudio(e.Buffer, e.BytesRecorded);

        // Sources start first, so the transcoder's first requests find samples queued rather than
        // waiting on its poll.
        screen.Start();
        audio.StartRecording();
        encoder.StartTranscode();

        await stop;
        audio.StopRecording();
        screen.Stop();
        return await encoder.FinalizeAsync();
    }
}
