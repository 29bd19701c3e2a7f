using ScreenRecorder.Capture;
using Xunit;

namespace ScreenRecorder.Tests;

public sealed class EncoderTests : IDisposable
{
    readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("encoder-").FullName, "out.mp4");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, true);

    async Task<Recording> EncodeAsync(Action<WinRtEncoder> write)
    {
        using var encoder = new WinRtEncoder(_path, 2, 2, 30, 48000, 2);
        await encoder.InitializeAsync();
        write(encoder);
        encoder.StartTranscode();
        await encoder.FinalizeAsync();
        return Recording.Read(_path);
    }

    [Fact]
    public async Task AudioIsTimedByWholeSampleFrames()
    {
        // 3844 bytes of stereo float are 480 whole frames and 4 bytes left over.
        var rec = await EncodeAsync(e =>
        {
            e.WriteAudio(new byte[3844], 3844);
            e.WriteAudio(new byte[3844], 0);
            e.WriteAudio(new byte[3844], 3844);
        });

        // The write with a count of 0 gives no sample. Each 3844-byte sample counts as 480 frames,
        // and 480 / 48000 s is 10 ms or 100000 ticks, so the second sample starts at 100000.
        Assert.Equal([(0L, 100000L, 3844), (100000L, 100000L, 3844)],
            rec.Audio.Select(s => (s.TimeHns, s.DurationHns, s.Bytes.Length)));
    }

    [Fact]
    public async Task VideoGoesOnAfterAStillScreen()
    {
        using var encoder = new WinRtEncoder(_path, 2, 2, 30, 48000, 2);
        await encoder.InitializeAsync();
        encoder.StartTranscode();
        // A still screen sends no frames; the next one comes seconds later.
        await Task.Delay(3000);
        encoder.WriteVideoFrame(new byte[16], 8, 0, 333333);
        await Task.Delay(100);
        await encoder.FinalizeAsync();
        // The frame comes three seconds after transcoding began, so this fails if a pause in
        // frames ends the video stream.
        Assert.Single(Recording.Read(_path).Video);
    }

    [Fact]
    public async Task FullQueueDropsTheOldestSamples()
    {
        var rec = await EncodeAsync(e =>
        {
            for (int i = 0; i < 70; i++)
                e.WriteVideoFrame(new byte[16], 8, i * 333333L, 333333);
        });

        // All 70 frames are queued before StartTranscode, so nothing drains the queue. Only frames
        // 10 to 69 remain, which shows that the queue keeps the newest 60.
        Assert.Equal(Enumerable.Range(10, 60).Select(i => i * 333333L), rec.Video.Select(s => s.TimeHns));
    }
}
