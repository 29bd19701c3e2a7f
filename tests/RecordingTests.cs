using System.Windows;
using ScreenRecorder.Capture;
using Xunit;

namespace ScreenRecorder.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, which
    /// Dispose deletes along with its files.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("recorder-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // At the stand-in monitor's scale of 1.5 this region is 61×31 physical pixels from (32, 45).
    static readonly Rect OddRegion = new(21, 30, 41, 21);

    [Fact]
    public async Task RecordsTheRegionEvenSizedWithAudio()
    {
        var path = await Program.RecordAsync(Path.Combine(_dir, "out.mp4"), OddRegion, Task.Delay(700));

        var rec = Recording.Read(path);
        Assert.Equal((62, 32, 48000, 2), (rec.Width, rec.Height, rec.SampleRate, rec.Channels));
        var video = rec.Video.ToList();
        Assert.True(video.Count >= 5, $"{video.Count} frames");
        Assert.Equal(0, video[0].TimeHns);
        // 333333 units of 100 ns is a third of a million, so no two frames are closer than 1/30 s.
        Assert.All(video.Zip(video.Skip(1)), p => Assert.True(p.Second.TimeHns - p.First.TimeHns >= 333333));

        AssertFrame(video[^1].Bytes, 32, 45);

        long samples = 0;
        foreach (var audio in rec.Audio)
        {
            // Each audio sample must start where the previous ones ended. Each stereo float frame
            // is 8 bytes, so after 480 frames the next time is 480 × 10,000,000 / 48000 = 100000.
            Assert.Equal(samples * 10_000_000 / 48000, audio.TimeHns);
            samples += audio.Bytes.Length / 8;
        }
        Assert.True(samples > 0);
    }

    [Fact]
    public async Task ARegionPastTheMonitorsEdgeKeepsThePartOnIt()
    {
        // Centred on the monitor, these 61×31 physical pixels from (-15, 1598) reach past its left
        // and bottom edges.
        var path = await Program.RecordAsync(Path.Combine(_dir, "out.mp4"), new Rect(-10, 1065, 41, 21), Task.Delay(300));
        AssertFrame(Recording.Read(path).Video.Last().Bytes, -15, 1598);
    }

    /// <summary>
    /// A 62×32 frame of the 61×31 source pixels from (left, top): those on the 2880×1620 monitor
    /// show their position, the rest is opaque black.
    /// </summary>
    static void AssertFrame(byte[] frame, int left, int top)
    {
        Assert.Equal(62 * 32 * 4, frame.Length);
        for (int row = 0; row < 32; row++)
            for (int x = 0; x < 62; x++)
            {
                var px = frame.AsSpan((row * 62 + x) * 4, 4).ToArray();
                // Rows are stored bottom-up, so the padding row comes first.
                int y = 31 - row;
                // Column 61 and row 31 are even-size padding, and source pixels off the 2880×1620
                // monitor must also be opaque black.
                if (x == 61 || y == 31 || left + x is < 0 or >= 2880 || top + y is < 0 or >= 1620)
                    Assert.Equal(new byte[] { 0, 0, 0, 255 }, px);
                else
                    Assert.Equal((left + x, top + y), (px[0] | (px[2] & 15) << 8, px[1] | (px[2] >> 4) << 8));
            }
    }

    [Fact]
    public async Task MissingOutputFolderFails()
    {
        var path = Path.Combine(_dir, "missing", "out.mp4");
        // Stop has already completed, yet the missing folder must still fail with
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Program.RecordAsync(path, OddRegion, Task.CompletedTask));
    }

    [Fact]
    public async Task ThrowingFrameHandlerIsReportedThroughError()
    {
        using var screen = new ScreenCaptureSession(OddRegion);
        var reported = new TaskCompletionSource<string>();
        screen.FrameArrived += _ => throw new InvalidOperationException("handler broke");
        screen.Error += message => reported.TrySetResult(message);
        screen.Start();
        // WaitAsync caps the wait, so a report that never comes fails the test after five seconds
        // rather than hanging.
        Assert.Equal("Screen capture: handler broke", await reported.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
