/*
 * Feeds captured screen frames and audio buffers into a Windows media transcoder that writes an
 * MP4 file. Callers run InitializeAsync, then StartTranscode, then push samples with
 * WriteVideoFrame and WriteAudio, and finish with FinalizeAsync or Dispose. Each write turns raw
 * bytes into a timestamped sample and adds it to a bounded per-stream queue. The transcoder pulls
 * samples from those queues through the SampleRequested handler. The volatile end-of-stream flag
 * is shared with background polling tasks and tells them to end both streams.
 */
using System.Collections.Concurrent;
using System.IO;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ScreenRecorder.Capture;

internal sealed class WinRtEncoder : IDisposable
{
    private readonly string _outputPath;
    private readonly int _videoWidth;
    private readonly int _videoHeight;
    private readonly int _fps;
    private readonly int _audioSampleRate;
    private readonly int _audioChannels;

    private MediaStreamSource? _mediaStreamSource;
    private MediaTranscoder? _transcoder;
    private PrepareTranscodeResult? _prepareResult;
    private IAsyncActionWithProgress<double>? _transcodeAction;
    private IDisposable? _outputStream;

    private long _audioSamplesWritten;
    /// <summary>
    /// Bytes per audio frame, which is one 32-bit float per channel; stereo gives 8.
    /// </summary>
    private readonly long _audioBlockAlign;
    private long _videoFrameCount;
    private bool _finalized;
    private bool _disposed;
    /// <summary>
    /// Volatile because the polling tasks started in OnSampleRequested read it on other threads
    /// while FinalizeAsync sets it.
    /// </summary>
    private volatile bool _endOfStream;

    private readonly ConcurrentQueue<MediaStreamSample> _videoQueue = new();
    private readonly ConcurrentQueue<MediaStreamSample> _audioQueue = new();
    /// <summary>
    /// Each queue holds at most this many samples; a write into a full queue first discards the
    /// oldest waiting sample.
    /// </summary>
    private readonly int _maxQueueLen = 60;

    public WinRtEncoder(string outputPath, int videoWidth, int videoHeight, int fps, int audioSampleRate, int audioChannels)
    {
        _outputPath = outputPath;
        _videoWidth = videoWidth;
        _videoHeight = videoHeight;
        _fps = fps;
        _audioSampleRate = audioSampleRate;
        _audioChannels = audioChannels;
        _audioBlockAlign = audioChannels * 4; // 32-bit float
    }

    /// <summary>
    /// The source takes uncompressed ARGB32 frames and 32-bit float PCM, and the profile encodes
    /// them to MP4 at the caller's size and frame rate.
    /// </summary>
    public async Task InitializeAsync()
    {
        var videoProps = VideoEncodingProperties.CreateUncompressed("ARGB32", (uint)_videoWidth, (uint)_videoHeight);
        videoProps.FrameRate.Numerator = (uint)_fps;
        videoProps.FrameRate.Denominator = 1;
        videoProps.PixelAspectRatio.Numerator = 1;
        videoProps.PixelAspectRatio.Denominator = 1;
        var videoDescriptor = new VideoStreamDescriptor(videoProps);

        var audioProps = AudioEncodingProperties.CreatePcm((uint)_audioSampleRate, (uint)_audioChannels, 32);
        audioProps.Subtype = MediaEncodingSubtypes.Float;
        var audioDescriptor = new AudioStreamDescriptor(audioProps);

        _mediaStreamSource = new MediaStreamSource(videoDescriptor, audioDescriptor);
        _mediaStreamSource.BufferTime = TimeSpan.FromSeconds(2);
        _mediaStreamSource.Starting += OnStarting;
        _mediaStreamSource.SampleRequested += OnSampleRequested;
        _mediaStreamSource.Closed += OnClosed;

        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
        var video = profile.Video!;
        video.Width = (uint)_videoWidth;
        video.Height = (uint)_videoHeight;
        // The video bitrate is 6,000,000 bits per second, set after the preset so the caller's
        // width, height and rate replace the preset's values.
        video.Bitrate = 6000000;
        video.FrameRate.Numerator = (uint)_fps;
        video.FrameRate.Denominator = 1;
        video.PixelAspectRatio.Numerator = 1;
        video.PixelAspectRatio.Denominator = 1;
        profile.Video = video;
        profile.Audio = AudioEncodingProperties.CreateAac((uint)_audioSampleRate, (uint)_audioChannels, 192000);

        var outputFile = await GetOutputStorageFileAsync();
        // The stream is kept so FinalizeAsync can close it once the transcode ends.
        var outputStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite);
        _outputStream = outputStream;

        _transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        _prepareResult = await _transcoder.PrepareMediaStreamSourceTranscodeAsync(_mediaStreamSource, outputStream, profile);
        if (!_prepareResult.CanTranscode)
            throw new InvalidOperationException($"Transcoder cannot transcode: {_prepareResult.FailureReason}");
    }

    private async Task<StorageFile> GetOutputStorageFileAsync()
    {
        // The path must name a file inside a directory, and an existing file of that name is
        // replaced.
        var dir = Path.GetDirectoryName(_outputPath)!;
        var folder = await StorageFolder.GetFolderFromPathAsync(dir);
        var name = Path.GetFileName(_outputPath);
        return await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
    }

    private void OnStarting(MediaStreamSource sender, MediaStreamSourceStartingEventArgs args)
    {
        // Starting at zero matches the writers' timestamps, which count from the start of
        // recording.
        args.Request.SetActualStartPosition(TimeSpan.Zero);
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        // The descriptor type picks the queue, so the video and audio streams are served
        // independently.
        bool isVideo = request.StreamDescriptor is VideoStreamDescriptor;

        var queue = isVideo ? _videoQueue : _audioQueue;

        if (queue.TryDequeue(out var sample))
        {
            request.Sample = sample;
            return;
        }

        if (_endOfStream)
        {
            request.Sample = null;
            return;
        }

        // When the queue is empty, the request is held open with a deferral and polled every 5 ms,
        // however long the screen stays still, until a sample arrives or end of stream is set;
        // only then is a null sample returned, which the source takes as the end of that stream.
        var deferral = request.GetDeferral();
        _ = Task.Run(async () =>
        {
            while (!_endOfStream)
            {
                if (queue.TryDequeue(out var s))
                {
                    request.Sample = s;
                    deferral.Complete();
                    return;
                }
                await Task.Delay(5);
            }
            request.Sample = null;
            deferral.Complete();
        });
    }

    private void OnClosed(MediaStreamSource sender, MediaStreamSourceClosedEventArgs args)
    {
    }

    public void StartTranscode()
    {
        if (_prepareResult is null) return;
        // The transcoder now pulls samples through OnSampleRequested; the action is kept so
        // FinalizeAsync can await its completion and errors.
        _transcodeAction = _prepareResult.TranscodeAsync();
    }

    private IBuffer CreateBuffer(byte[] data, int count)
    {
        // The bytes are copied into a new WinRT buffer, so the caller may reuse its array as soon
        // as the write returns.
        var writer = new DataWriter();
        writer.WriteBytes(data.AsSpan(0, count).ToArray());
        return writer.DetachBuffer();
    }

    public void WriteVideoFrame(byte[] bgra, int stride, long timeHns, long durationHns)
    {
        // Once finalization has started, frames are dropped silently.
        if (_finalized || _endOfStream) return;

        if (_videoQueue.Count >= _maxQueueLen)
            _videoQueue.TryDequeue(out _);

        // Rows are copied bottom to top and their padding is dropped: with width 1920 and stride
        // 7936, each row copies 7680 bytes, and source row 0 lands in row 1079 of a 1080-row
        // frame.
        int tightStride = _videoWidth * 4;
        var flipped = new byte[tightStride * _videoHeight];
        for (int y = 0; y < _videoHeight; y++)
        {
            int srcOffset = y * stride;
            int dstOffset = (_videoHeight - 1 - y) * tightStride;
            Array.Copy(bgra, srcOffset, flipped, dstOffset, tightStride);
        }

        var sample = MediaStreamSample.CreateFromBuffer(CreateBuffer(flipped, flipped.Length), TimeSpan.FromTicks(timeHns));
        sample.Duration = TimeSpan.FromTicks(durationHns);
        // Only the first frame is flagged discontinuous.
        sample.Discontinuous = _videoFrameCount == 0;
        _videoFrameCount++;
        _videoQueue.Enqueue(sample);
    }

    public void WriteAudio(byte[] data, int byteCount)
    {
        if (_finalized || _endOfStream || byteCount <= 0) return;

        if (_audioQueue.Count >= _maxQueueLen)
            _audioQueue.TryDequeue(out _);

        // For 48000 Hz stereo, 3840 bytes is 480 frames, giving a duration of 480 × 10,000,000 /
        // 48000 = 100,000 ticks (10 ms). Timestamps come from the running frame count, not from
        // the clock.
        long samples = byteCount / _audioBlockAlign;
        long timeHns = _audioSamplesWritten * TimeSpan.TicksPerSecond / _audioSampleRate;
        long durHns = samples * TimeSpan.TicksPerSecond / _audioSampleRate;
        _audioSamplesWritten += samples;

        var sample = MediaStreamSample.CreateFromBuffer(CreateBuffer(data, byteCount), TimeSpan.FromTicks(timeHns));
        sample.Duration = TimeSpan.FromTicks(durHns);
        // True only when no earlier buffer added frames, as on the first buffer.
        sample.Discontinuous = _audioSamplesWritten == samples;
        _audioQueue.Enqueue(sample);
    }

    public async Task<string> FinalizeAsync()
    {
        // Repeat calls return the path at once; setting end of stream makes pending and later
        // requests end with a null sample, which lets the transcode finish.
        if (_finalized) return _outputPath;
        _finalized = true;
        _endOfStream = true;

        try
        {
            // Transcode errors reach the caller, so a broken file is not taken for a finished one.
            if (_transcodeAction is not null) await _transcodeAction;
        }
        finally
        {
            // Closing the output stream releases the file, whether or not the transcode finished.
            _outputStream?.Dispose();
        }

        return _outputPath;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Dispose starts finalization without waiting for it, so the transcode may still be
            // running when Dispose returns.
            if (!_finalized)
                _ = FinalizeAsync();
        }
        catch { }

        // Any samples still waiting in the queues are discarded.
        while (_videoQueue.TryDequeue(out _)) { }
        while (_audioQueue.TryDequeue(out _)) { }
    }
}
