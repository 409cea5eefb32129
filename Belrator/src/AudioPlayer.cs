/*
 * Plays one audio file at a time through a reader, volume stage and wave output, and keeps only
 * the newest pipeline in its fields, swapping them under a lock. PlayAsync stops current playback,
 * builds the next pipeline on the thread pool, then installs and starts it. Stop detaches the
 * stored pipeline and passes it to SafeStopPlayback, which disposes it off the calling thread.
 * Volume is stored apart from any pipeline so it carries over.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AudioPlayer : IDisposable
{
    private MediaFoundationReader _reader;
    private WaveOutEvent _output;
    private VolumeSampleProvider _volume;
    private EventHandler<Exception>? _playbackError;
    /// <summary>
    /// Guards the three pipeline fields, which PlayAsync, Stop and the Volume setter touch from
    /// different threads.
    /// </summary>
    private readonly object _lock = new();
    private float _volumeValue = 0.5f;

    public AudioPlayer()
    {
    }

    public void AddErrorHandler(EventHandler<Exception> handler)
    {
        // If another thread replaced the delegate between the read and the exchange,
        // CompareExchange returns that newer value and the loop combines again with it.
        var value = _playbackError;
        EventHandler<Exception> comparand;
        do
        {
            comparand = value;
            var newValue = comparand + handler;
            value = System.Threading.Interlocked.CompareExchange(
                ref _playbackError, newValue, comparand);
        } while (value != comparand);
    }

    public void RemoveErrorHandler(EventHandler<Exception> handler)
    {
        var value = _playbackError;
        EventHandler<Exception> comparand;
        do
        {
            comparand = value;
            var newValue = comparand - handler;
            value = System.Threading.Interlocked.CompareExchange(
                ref _playbackError, newValue, comparand);
        } while (value != comparand);
    }

    public float Volume
    {
        get => _volumeValue;
        set
        {
            // Clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0; the value is kept even with no
            // pipeline and applied when PlayAsync installs the next one.
            _volumeValue = Math.Max(0f, Math.Min(1f, value));
            lock (_lock)
            {
                if (_volume != null)
                    _volume.Volume = _volumeValue;
            }
        }
    }

    public async Task PlayAsync(string path, CancellationToken ct)
    {
        Stop();

        // The token only keeps the build from starting; once started, it runs to the end.
        var pipeline = await Task.Run(() => CreatePipeline(path), ct);

        lock (_lock)
        {
            // A cancel that arrives during the build discards the new pipeline instead of
            // installing it.
            if (ct.IsCancellationRequested)
            {
                SafeStopPlayback(pipeline.output, pipeline.reader);
                ct.ThrowIfCancellationRequested();
            }
            // A concurrent PlayAsync may have installed a pipeline while this one was built;
            // releasing it leaves only one playing.
            SafeStopPlayback(_output, _reader);
            _reader = pipeline.reader;
            _output = pipeline.output;
            _volume = pipeline.volume;
            _volume.Volume = _volumeValue;
        }

        pipeline.output.Play();
    }

    public void Stop()
    {
        MediaFoundationReader reader;
        WaveOutEvent output;

        lock (_lock)
        {
            reader = _reader;
            output = _output;
            _reader = null;
            _output = null;
            _volume = null;
        }

        SafeStopPlayback(output, reader);
    }

    public void Dispose() => Stop();

    private (MediaFoundationReader reader, WaveOutEvent output, VolumeSampleProvider volume) CreatePipeline(string path)
    {
        MediaFoundationReader reader = null;
        WaveOutEvent output = null;

        try
        {
            reader = new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings
            {
                SingleReaderObject = true,
            });

            var volume = new VolumeSampleProvider(reader.ToSampleProvider());

            output = new WaveOutEvent
            {
                DesiredLatency = 500,
                NumberOfBuffers = 3
            };

            output.PlaybackStopped += (_, e) =>
            {
                SafeStopPlayback(output, reader);
                // A dropped stream ends here with its exception: tells the subscribers so they
                // stop showing it as live.
                if (e.Exception != null)
                    _playbackError?.Invoke(this, e.Exception);
            };

            output.Init(volume);

            return (reader, output, volume);
        }
        catch
        {
            // Releases whatever was created before the failure, then rethrows to PlayAsync.
            SafeStopPlayback(output, reader);
            throw;
        }
    }

    private static void SafeStopPlayback(WaveOutEvent output, MediaFoundationReader reader)
    {
        if (output == null && reader == null)
            return;

        // Runs on the thread pool so a caller holding the lock or inside a playback event does not
        // wait; each step swallows its own exception so the later disposals still run.
        _ = Task.Run(() =>
        {
            try { output?.Stop(); } catch { }
            try { output?.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }
        });
    }
}
