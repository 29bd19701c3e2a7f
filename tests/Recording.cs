namespace ScreenRecorder.Tests;

/// <summary>
/// A sample as the stand-in transcoder wrote it: stream 0 is video, 1 is audio.
/// </summary>
internal sealed record Sample(int Stream, long TimeHns, long DurationHns, byte[] Bytes);

/// <summary>
/// Reads the stand-in transcoder's output: the profile's video size, audio rate and channels, then the samples.
/// </summary>
internal sealed record Recording(int Width, int Height, int SampleRate, int Channels, List<Sample> Samples)
{
    public IEnumerable<Sample> Video => Samples.Where(s => s.Stream == 0);
    public IEnumerable<Sample> Audio => Samples.Where(s => s.Stream == 1);

    public static Recording Read(string path)
    {
        using var input = new BinaryReader(File.OpenRead(path));
        var recording = new Recording(input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), []);
        while (input.BaseStream.Position < input.BaseStream.Length)
            recording.Samples.Add(new Sample(input.ReadByte(), input.ReadInt64(), input.ReadInt64(), input.ReadBytes(input.ReadInt32())));
        return recording;
    }
}
