/*
 * Tests drive the CaldaLin program through reflection: Call invokes a non-public static method by
 * name, and Run redirects standard error and invokes Main. Capture tests start the program as a
 * separate dotnet process whose NAUDIO_STUB_DEVICE points at a float WAV file, then read the chunk
 * files it writes. Play tests set that variable in this process and read back what playback wrote
 * to the device file. Console.Error, the environment variable and the program's static dir field
 * are process-wide state these tests change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using Xunit;

// Each test goes through the program's own code; the stand-in's render device is a WAV file.
public class CaldaLinTests
{
    static readonly Type Program = Assembly.Load("CaldaLin").GetType("CaldaLin");

    static object Call(string name, params object[] args)
    {
        // GetMethod returns null for an unknown name, so Invoke is then called on null and throws
        // NullReferenceException.
        return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    static int Run(StringWriter err, params string[] args)
    {
        // Console.Error stays redirected after the call, so anything Main writes to it lands in
        // err.
        Console.SetError(err);
        // The args array is wrapped in an object array so Invoke passes it as Main's single
        // string[] parameter instead of spreading it into separate arguments.
        return (int)Call("Main", new object[] { args });
    }

    static string TempDir()
    {
        // The GUID suffix gives each test its own directory, so tests do not see each other's
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "caldalin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static byte[] Raw(Array samples)
    {
        var raw = new byte[Buffer.ByteLength(samples)];
        Buffer.BlockCopy(samples, 0, raw, 0, raw.Length);
        return raw;
    }

    static short[] Shorts(byte[] raw)
    {
        var samples = new short[raw.Length / 2];
        // The division drops an odd trailing byte.
        Buffer.BlockCopy(raw, 0, samples, 0, samples.Length * 2);
        return samples;
    }

    static byte[] ToPcm16(WaveFormat format, byte[] raw)
    {
        var dst = new byte[raw.Length * 2];
        // ToPcm16 returns the number of bytes it wrote into dst, and the array is trimmed to that
        // count.
        var n = (int)Call("ToPcm16", raw, raw.Length, format, dst);
        Array.Resize(ref dst, n);
        return dst;
    }

    // float stereo device audio, some of it beyond +-1, and its 16-bit conversion
    static readonly float[] Played = { 1.5f, -1.5f, 0.5f, -0.5f, 0f, 1f };
    /// <summary>
    /// Traced: 1.5 and -1.5 clamp to 32767 and -32768, 0.5 becomes 16384, and 1.0 becomes 32767.
    /// </summary>
    static readonly short[] Recorded = { 32767, -32768, 16384, -16384, 0, 32767 };

    // starts `capture <dir>/out 1` as a process on a 3-second device file; returns it and the device
    static Process StartCapture(string dir, out string device)
    {
        device = Path.Combine(dir, "device.wav");
        using (var writer = new WaveFileWriter(device, WaveFormat.CreateIeeeFloatWaveFormat(8000, 2)))
        {
            // 8000 passes of three stereo frames give 24000 frames, which is three seconds at 8000
            // Hz.
            for (var i = 0; i < 8000; i++) writer.WriteSamples(Played, 0, Played.Length);
        }
        var start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CaldaLin.dll"));
        start.ArgumentList.Add("capture");
        start.ArgumentList.Add(Path.Combine(dir, "out"));
        start.ArgumentList.Add("1");
        // The variable is set only in the child's environment, so the program under test records
        // from this test's own file.
        start.Environment["NAUDIO_STUB_DEVICE"] = device;
        return Process.Start(start);
    }

    [Fact]
    public void UsageAndUnknownModeExitWithOne()
    {
        var err = new StringWriter();
        Assert.Equal(1, Run(err, "capture"));
        Assert.Contains("usage: CaldaLin <capture|play> <arg1> [arg2]", err.ToString());
        err = new StringWriter();
        Assert.Equal(1, Run(err, "Record", "x"));
        Assert.Contains("unknown mode: record", err.ToString());
    }

    [Fact]
    public void CaptureWritesDeviceAudioInto16BitChunks()
    {
        var dir = TempDir();
        string device;
        var capture = StartCapture(dir, out device);
        try
        {
            // After three seconds the first chunk must exist, and its first six samples must be
            // the first Played block converted to 16 bits.
            Thread.Sleep(3000);
            using (var reader = new WaveFileReader(Path.Combine(dir, "out", "chunk_000001.wav")))
            {
                Assert.Equal(new WaveFormat(8000, 16, 2), reader.WaveFormat);
                var raw = new byte[Recorded.Length * 2];
                reader.ReadExactly(raw, 0, raw.Length);
                Assert.Equal(Recorded, Shorts(raw));
            }
        }
        finally
        {
            capture.Kill();
        }
    }

    [Fact]
    public void CaptureMakesNoChunksWhileTheDeviceIsGone()
    {
        var dir = TempDir();
        string device;
        var capture = StartCapture(dir, out device);
        try
        {
            Thread.Sleep(2500);
            // The capture loop checks every 100 ms whether the device file exists and stops once
            // it is gone.
            File.Delete(device);
            // the capture ends within a second of the device going away
            Thread.Sleep(2000);
            var chunks = Directory.GetFiles(Path.Combine(dir, "out"));
            Thread.Sleep(2500);
            // Equal listings mean no chunk was added or removed after the capture stopped.
            Assert.Equal(chunks, Directory.GetFiles(Path.Combine(dir, "out")));
        }
        finally
        {
            capture.Kill();
        }
    }

    [Fact]
    public void PlayWritesTheFileOntoTheDevice()
    {
        var dir = TempDir();
        var tone = Path.Combine(dir, "tone.wav");
        var device = Path.Combine(dir, "device.wav");
        using (var writer = new WaveFileWriter(tone, new WaveFormat(8000, 16, 1)))
        {
            writer.WriteSamples(new short[] { 0, 16384, -32768, 8192 }, 0, 4);
        }
        // Main runs in this test process, and WasapiOut reads the variable in its constructor.
        Environment.SetEnvironmentVariable("NAUDIO_STUB_DEVICE", device);
        Assert.Equal(0, Run(new StringWriter(), "play", tone));
        var played = new List<float>();
        using (var reader = new WaveFileReader(device))
        {
            Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(8000, 1), reader.WaveFormat);
            float[] frame;
            while ((frame = reader.ReadNextSampleFrame()) != null) played.Add(frame[0]);
        }
        // Each 16-bit sample comes back scaled by 1/32768: 16384 gives 0.5, -32768 gives -1 and
        // 8192 gives 0.25.
        Assert.Equal(new[] { 0f, 0.5f, -1f, 0.25f }, played);
    }

    [Fact]
    public void PlayReportsAFileThatIsNotAudio()
    {
        var file = Path.Combine(TempDir(), "notes.txt");
        File.WriteAllText(file, "not audio");
        var err = new StringWriter();
        Assert.Equal(4, Run(err, "play", file));
        // MediaFoundationReader here accepts only WAV content, so opening the text file throws;
        // the program must report that and exit with 4.
        Assert.Contains("MediaFoundation cannot decode .txt: ", err.ToString());
        Assert.Contains("play failed: ", err.ToString());
    }

    [Fact]
    public void ToPcm16ConvertsEachSourceEncoding()
    {
        Assert.Equal(Recorded, Shorts(ToPcm16(WaveFormat.CreateIeeeFloatWaveFormat(8000, 2), Raw(Played))));
        // a stereo frame and a trailing half frame, which is dropped
        Assert.Equal(new short[] { -32767, 16384 }, Shorts(ToPcm16(new WaveFormat(8000, 16, 2), Raw(new short[] { -32768, 16384, 7 }))));
        // The bytes are little-endian 24-bit samples: 0x800000 is the most negative value and
        // 0x400000 is half scale. As with the 16-bit and 32-bit minimums, the most negative value
        // comes out as -32767, not -32768.
        Assert.Equal(new short[] { -32767, 16384 }, Shorts(ToPcm16(new WaveFormat(8000, 24, 1), new byte[] { 0, 0, 0x80, 0, 0, 0x40 })));
        Assert.Equal(new short[] { -32767, 16384 }, Shorts(ToPcm16(new WaveFormat(8000, 32, 1), Raw(new[] { int.MinValue, 0x40000000 }))));
        // other formats are copied as they are
        Assert.Equal(new byte[] { 1, 2, 250 }, ToPcm16(new WaveFormat(8000, 8, 1), new byte[] { 1, 2, 250 }));
    }

    [Fact]
    public void RotateKeepsTheNewestEightChunks()
    {
        var dir = TempDir();
        // Rotate writes its chunks into the program's static dir field, which is set here by
        // reflection.
        Program.GetField("dir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, dir);
        for (var i = 0; i < 10; i++) Call("Rotate", new WaveFormat(8000, 16, 1));
        var chunks = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(name => name);
        // Ten calls write chunks 1 to 10, and only chunks 3 to 10 remain. The six-digit padding
        // makes the name order match the number order.
        Assert.Equal(Enumerable.Range(3, 8).Select(i => string.Format("chunk_{0:D6}.wav", i)), chunks);
    }
}
