// Stand-in for Windows.Media (encoding properties and profiles as plain data, MediaStreamSource and
// MediaTranscoder) and Windows.Storage (over the real file system). The transcoder encodes no MP4:
// it pulls the source's samples as the real one does and writes each of them to the output file in
// the format that README.md gives.
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Media.MediaProperties
{
    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    public enum VideoEncodingQuality { HD720p = 5 }

    public static class MediaEncodingSubtypes
    {
        public static string Float => "Float";
    }

    public sealed class VideoEncodingProperties
    {
        public string Subtype { get; set; } = "";
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint Bitrate { get; set; }
        public MediaRatio FrameRate { get; } = new();
        public MediaRatio PixelAspectRatio { get; } = new();

        public static VideoEncodingProperties CreateUncompressed(string subtype, uint width, uint height)
            => new() { Subtype = subtype, Width = width, Height = height };
    }

    public sealed class AudioEncodingProperties
    {
        public string Subtype { get; set; } = "";
        public uint SampleRate { get; init; }
        public uint ChannelCount { get; init; }
        public uint BitsPerSample { get; init; }
        public uint Bitrate { get; init; }

        public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample)
            => new() { Subtype = "PCM", SampleRate = sampleRate, ChannelCount = channelCount, BitsPerSample = bitsPerSample };

        public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate)
            => new() { Subtype = "AAC", SampleRate = sampleRate, ChannelCount = channelCount, Bitrate = bitrate };
    }

    public sealed class MediaEncodingProfile
    {
        public VideoEncodingProperties? Video { get; set; }
        public AudioEncodingProperties? Audio { get; set; }

        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality) => new()
        {
            Video = new() { Subtype = "H264", Width = 1280, Height = 720 },
            Audio = AudioEncodingProperties.CreateAac(48000, 2, 192000),
        };
    }
}

namespace Windows.Media.Core
{
    public interface IMediaStreamDescriptor;

    public sealed class VideoStreamDescriptor(VideoEncodingProperties encodingProperties) : IMediaStreamDescriptor
    {
        public VideoEncodingProperties EncodingProperties => encodingProperties;
    }

    public sealed class AudioStreamDescriptor(AudioEncodingProperties encodingProperties) : IMediaStreamDescriptor
    {
        public AudioEncodingProperties EncodingProperties => encodingProperties;
    }

    public sealed class MediaStreamSample
    {
        internal IBuffer Buffer { get; private init; } = null!;
        public TimeSpan Timestamp { get; private init; }
        public TimeSpan Duration { get; set; }
        public bool Discontinuous { get; set; }

        public static MediaStreamSample CreateFromBuffer(IBuffer buffer, TimeSpan timestamp)
            => new() { Buffer = buffer, Timestamp = timestamp };
    }

    public sealed class MediaStreamSourceStartingRequest
    {
        // The stand-in transcoder writes timestamps as the source gives them, so the position is not kept.
        public void SetActualStartPosition(TimeSpan position) { }
    }

    public sealed class MediaStreamSourceStartingEventArgs
    {
        public MediaStreamSourceStartingRequest Request { get; } = new();
    }

    public sealed class MediaStreamSourceSampleRequestDeferral(TaskCompletionSource completed)
    {
        public void Complete() => completed.TrySetResult();
    }

    public sealed class MediaStreamSourceSampleRequest(IMediaStreamDescriptor streamDescriptor)
    {
        TaskCompletionSource? _deferred;

        public IMediaStreamDescriptor StreamDescriptor => streamDescriptor;
        public MediaStreamSample? Sample { get; set; }

        public MediaStreamSourceSampleRequestDeferral GetDeferral() => new(_deferred = new());

        internal Task Answered => _deferred?.Task ?? Task.CompletedTask;
    }

    public sealed class MediaStreamSourceSampleRequestedEventArgs(MediaStreamSourceSampleRequest request)
    {
        public MediaStreamSourceSampleRequest Request => request;
    }

    public sealed class MediaStreamSourceClosedEventArgs;

    public sealed class MediaStreamSource(IMediaStreamDescriptor first, IMediaStreamDescriptor second)
    {
        internal IMediaStreamDescriptor[] Streams { get; } = [first, second];
        public TimeSpan BufferTime { get; set; }

        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs>? Starting;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceClosedEventArgs>? Closed;

        internal void Start() => Starting?.Invoke(this, new());

        /// <summary>
        /// The stream's next sample, or null at its end, once a deferral the handler took is completed.
        /// </summary>
        internal async Task<MediaStreamSample?> RequestSampleAsync(IMediaStreamDescriptor stream)
        {
            var request = new MediaStreamSourceSampleRequest(stream);
            SampleRequested?.Invoke(this, new(request));
            await request.Answered;
            return request.Sample;
        }

        internal void Close() => Closed?.Invoke(this, new());
    }
}

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None }

    public sealed class MediaTranscoder
    {
        /// <summary>
        /// Stored but never read in this stub, while the real transcoder uses it to decide whether
        /// to use a hardware encoder.
        /// </summary>
        public bool HardwareAccelerationEnabled { get; set; }

        public Task<PrepareTranscodeResult> PrepareMediaStreamSourceTranscodeAsync(MediaStreamSource source,
            Stream destination, MediaEncodingProfile profile) => Task.FromResult(new PrepareTranscodeResult(source, destination, profile));
    }

    public sealed class PrepareTranscodeResult(MediaStreamSource source, Stream destination, MediaEncodingProfile profile)
    {
        /// <summary>
        /// Always true here, unlike Windows, where preparing can fail, for instance for a profile
        /// it cannot encode, with FailureReason telling why.
        /// </summary>
        public bool CanTranscode => true;
        public TranscodeFailureReason FailureReason => TranscodeFailureReason.None;

        public IAsyncActionWithProgress<double> TranscodeAsync() => new TaskAction(Task.Run(async () =>
        {
            using var output = new BinaryWriter(destination);
            output.Write((int)profile.Video!.Width);
            output.Write((int)profile.Video.Height);
            output.Write((int)profile.Audio!.SampleRate);
            output.Write((int)profile.Audio.ChannelCount);

            source.Start();
            // Like a muxer, it asks next for the stream that is furthest behind, until every stream ends.
            var streams = source.Streams;
            var endHns = new long[streams.Length];
            while (endHns.Any(t => t >= 0))
            {
                int i = Array.IndexOf(endHns, endHns.Where(t => t >= 0).Min());
                var sample = await source.RequestSampleAsync(streams[i]);
                if (sample is null)
                {
                    endHns[i] = -1;
                    continue;
                }
                var bytes = ((Storage.Streams.Buffer)sample.Buffer).Bytes;
                output.Write((byte)i);
                output.Write(sample.Timestamp.Ticks);
                output.Write(sample.Duration.Ticks);
                output.Write(bytes.Length);
                output.Write(bytes);
                endHns[i] = sample.Timestamp.Ticks + sample.Duration.Ticks;
            }
            source.Close();
        }));
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting = 1 }

    public enum FileAccessMode { ReadWrite = 1 }

    public sealed class StorageFolder
    {
        readonly string _path;

        StorageFolder(string path) => _path = path;

        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("The path must be absolute.", nameof(path));
            if (!Directory.Exists(path)) throw new FileNotFoundException("The folder does not exist: " + path, path);
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var path = Path.Combine(_path, desiredName);
            File.Create(path).Dispose();
            return Task.FromResult(new StorageFile(path));
        }
    }

    public sealed class StorageFile(string path)
    {
        public Task<Stream> OpenAsync(FileAccessMode accessMode)
            => Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.ReadWrite));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer;

    public sealed record Buffer(byte[] Bytes) : IBuffer;

    public sealed class DataWriter
    {
        readonly MemoryStream _bytes = new();

        public void WriteBytes(byte[] value) => _bytes.Write(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(_bytes.ToArray());
            _bytes.SetLength(0);
            return buffer;
        }
    }
}

// WinRtEncoder.cs names these namespaces without using anything in them; a namespace exists only
// through a type, so each holds an empty one.
namespace Windows.Media.Audio { internal static class Unused; }
namespace Windows.Media.Capture { internal static class Unused; }
namespace Windows.Media.Render { internal static class Unused; }
