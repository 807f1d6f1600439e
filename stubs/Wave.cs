// Stand-in for NAudio.Wasapi's WASAPI capture and output and Media Foundation, which need COM.
// They record from and play on the render device: the WAV file named by NAUDIO_STUB_DEVICE.
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    // records what the device plays: its file's data, a block each 100 ms once that time has passed
    public class WasapiLoopbackCapture : IDisposable
    {
        readonly MMDevice device;
        volatile CaptureState state = CaptureState.Stopped;

        public WasapiLoopbackCapture(MMDevice device)
        {
            this.device = device;
        }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public WaveFormat WaveFormat { get; private set; }

        public CaptureState CaptureState { get { return state; } }

        public void StartRecording()
        {
            byte[] data;
            using (var reader = new WaveFileReader(device.FileName))
            {
                WaveFormat = reader.WaveFormat;
                data = new byte[reader.Length];
                reader.ReadExactly(data, 0, data.Length);
            }
            var block = WaveFormat.ConvertLatencyToByteSize(100);
            state = CaptureState.Capturing;
            new Thread(() =>
            {
                var offset = 0;
                while (state == CaptureState.Capturing)
                {
                    Thread.Sleep(100);
                    // a removed file is an unplugged device
                    if (!File.Exists(device.FileName)) state = CaptureState.Stopped;
                    var n = Math.Min(block, data.Length - offset);
                    var handler = DataAvailable;
                    if (state == CaptureState.Capturing && n > 0 && handler != null)
                    {
                        var buffer = new byte[n];
                        Buffer.BlockCopy(data, offset, buffer, 0, n);
                        handler(this, new WaveInEventArgs(buffer, n));
                    }
                    offset += n;
                }
            }) { IsBackground = true }.Start();
        }

        public void StopRecording()
        {
            state = CaptureState.Stopped;
        }

        public void Dispose()
        {
            StopRecording();
        }
    }

    // plays on the device: writes the provider's audio to its file, anew, at real-time pace
    public class WasapiOut : IDisposable
    {
        readonly string file;
        readonly int latency;
        IWaveProvider provider;
        volatile PlaybackState state = PlaybackState.Stopped;

        public WasapiOut(AudioClientShareMode shareMode, int latency)
        {
            file = MMDeviceEnumerator.DeviceFile();
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("no default render device (NAUDIO_STUB_DEVICE is not set)");
            this.latency = latency;
        }

        public PlaybackState PlaybackState { get { return state; } }

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            var writer = new WaveFileWriter(file, provider.WaveFormat);
            var buffer = new byte[provider.WaveFormat.ConvertLatencyToByteSize(latency)];
            state = PlaybackState.Playing;
            new Thread(() =>
            {
                int n;
                while (state == PlaybackState.Playing && (n = provider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.Write(buffer, 0, n);
                    Thread.Sleep(n * 1000 / provider.WaveFormat.AverageBytesPerSecond);
                }
                writer.Dispose();
                state = PlaybackState.Stopped;
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            state = PlaybackState.Stopped;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    // Media Foundation with only its WAV decoder: WAV content under any extension, else it throws
    public class MediaFoundationReader : WaveFileReader
    {
        public MediaFoundationReader(string file) : base(file)
        {
        }
    }
}
