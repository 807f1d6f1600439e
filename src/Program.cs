/*
 * Records what a render device is playing into a rolling set of 16-bit PCM WAV files, or plays one
 * local file to the default output. In capture mode, Main opens a loopback capture through
 * OpenCapture. The DataAvailable handler converts each buffer with ToPcm16 and appends it to the
 * shared writer. A background thread calls Rotate every chunkSeconds to start a new file. The gate
 * lock serializes the handler and Rotate, so no write lands on a disposed writer.
 */
using System;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

// CaldaLin — system-audio capture
//
// modes:   CaldaLin capture <dir> [seconds]   WASAPI loopback of a render
//                                            device -> WAV chunks in <dir>
//                                            (chunk_*.wav, 16-bit PCM)
//          CaldaLin play <file>               play local file on default out
internal class CaldaLin
{
    /// <summary>
    /// Length of each chunk in seconds. It is replaced only by a positive third argument.
    /// </summary>
    static int chunkSeconds = 3;
    static string dir;
    /// <summary>
    /// Last chunk number used. Rotate increments it before naming, so the first file is
    /// chunk_000001.wav.
    /// </summary>
    static int idx = 0;
    static object gate = new object();
    static WaveFileWriter writer;
    static volatile bool running = true;

    static WaveFormat Target16(WaveFormat src)
    {
        // Keeps the device's sample rate and channel count, but forces 16 bits. Math.Max stops a
        // zero channel count from producing an invalid format.
        return new WaveFormat(src.SampleRate, 16, Math.Max(1, src.Channels));
    }

    // convert incoming float/int buffer to int16 PCM bytes
    static int ToPcm16(byte[] raw, int count, WaveFormat src, byte[] dst)
    {
        // The same guard as Target16, so the frame and offset arithmetic below never divides by
        // zero channels.
        var ch = Math.Max(1, src.Channels);
        var bytesPerSample = src.BitsPerSample / 8;
        if (bytesPerSample <= 0) return 0;
        // Trailing bytes that don't fill a whole frame are dropped. For example, 3840 bytes of
        // 32-bit float stereo gives 3840 / 8 = 480 frames and 1920 output bytes.
        var frames = count / (bytesPerSample * ch);
        var o = 0;
        for (var f = 0; f < frames; f++)
        {
            for (var c = 0; c < ch; c++)
            {
                var off = (f * ch + c) * bytesPerSample;
                double v = 0;
                if (src.Encoding == WaveFormatEncoding.IeeeFloat && src.BitsPerSample == 32)
                    v = BitConverter.ToSingle(raw, off);
                else if (src.Encoding == WaveFormatEncoding.Pcm && src.BitsPerSample == 16)
                    v = BitConverter.ToInt16(raw, off) / 32768.0;
                else if (src.Encoding == WaveFormatEncoding.Pcm && src.BitsPerSample == 24)
                {
                    // Assembles a little-endian 24-bit sample. Bit 23 set means the value is
                    // negative, so it is sign-extended into the top byte. For example, bytes 00 00
                    // 80 become 0xFF800000, which is -8388608, and that maps to -1.0.
                    int s = (raw[off] | raw[off + 1] << 8 | raw[off + 2] << 16);
                    if ((s & 0x800000) != 0) s |= unchecked((int)0xFF000000);
                    v = s / 8388608.0;
                }
                else if (src.Encoding == WaveFormatEncoding.Pcm && src.BitsPerSample == 32)
                    v = BitConverter.ToInt32(raw, off) / 2147483648.0;
                else
                {
                    // fallback: raw copy of the sample bytes
                    for (var k = 0; k < bytesPerSample; k++) dst[o + k] = raw[off + k];
                    // Formats with no decoding branch pass through unchanged, at their original
                    // width.
                    o += bytesPerSample;
                    continue;
                }
                // Values outside [-1, 1] saturate instead of wrapping. For example, 1.2 becomes
                // 32767. A value of 0.5 gives Math.Round(16383.5), which is 16384 under banker's
                // rounding.
                var s16 = v < -1.0 ? short.MinValue : v > 1.0 ? short.MaxValue : (int)Math.Round(v * 32767.0);
                // Writes the sample little-endian, low byte first, as WAV requires.
                dst[o] = (byte)(s16 & 0xFF);
                dst[o + 1] = (byte)((s16 >> 8) & 0xFF);
                o += 2;
            }
        }
        return o;
    }

    static void Rotate(WaveFormat fmt)
    {
        lock (gate)
        {
            // The old file is flushed and disposed under the lock, so its header is finished
            // before the handler can see the new writer. If opening the new file fails, writer
            // stays null and the handler drops data until the next rotation.
            if (writer != null) { try { writer.Flush(); writer.Dispose(); } catch { } writer = null; }
            idx++;
            var path = Path.Combine(dir, string.Format("chunk_{0:D6}.wav", idx));
            try { writer = new WaveFileWriter(path, Target16(fmt)); }
            catch { writer = null; }
        }
        // keep only last 8 chunks
        try
        {
            // Pruning runs outside the lock. The zero-padded numbers make an ordinal sort
            // chronological, so with 10 files the first 2 are deleted.
            var files = Directory.GetFiles(dir, "chunk_*.wav");
            Array.Sort(files);
            for (var i = 0; i < files.Length - 8; i++) { try { File.Delete(files[i]); } catch { } }
        }
        catch { }
    }

    static WaveStream OpenForPlay(string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // These extensions open through AudioFileReader. Anything else tries Media Foundation
        // first, and AudioFileReader is retried only after that fails.
        if (ext == ".wav" || ext == ".wave" || ext == ".mp3" || ext == ".wma" || ext == ".aiff" || ext == ".aif")
            return new AudioFileReader(file);
        // other formats go through Media Foundation
        try { return new MediaFoundationReader(file); }
        catch (Exception mfEx)
        {
            Console.Error.WriteLine("MediaFoundation cannot decode " + ext + ": " + mfEx.Message);
        }
        // last ditch: let AudioFileReader try anyway
        return new AudioFileReader(file);
    }

    static int Play(string file)
    {
        WaveStream wfr = null;
        try
        {
            wfr = OpenForPlay(file);
            // Shared-mode output with 200 ms latency. The loop polls until playback stops by
            // itself at the end of the stream.
            var w = new WasapiOut(AudioClientShareMode.Shared, 200);
            w.Init(wfr);
            w.Play();
            while (w.PlaybackState == PlaybackState.Playing)
                System.Threading.Thread.Sleep(200);
            w.Stop();
            w.Dispose();
            wfr.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("play failed: " + ex.Message);
            try { if (wfr != null) wfr.Dispose(); } catch { }
            // Exit code 4 marks a playback failure, and 1 marks a usage error in Main.
            return 4;
        }
    }

    // returns a capture object that IS recording, or null
    static WasapiLoopbackCapture OpenCapture(MMDeviceEnumerator en)
    {
        // Tries active devices first, then progressively less usable states. The first device that
        // starts recording is the one used.
        var states = new[] { DeviceState.Active, DeviceState.Unplugged, DeviceState.Disabled, DeviceState.NotPresent, DeviceState.All };
        foreach (var st in states)
        {
            MMDeviceCollection list = null;
            try { list = en.EnumerateAudioEndPoints(DataFlow.Render, st); }
            catch { continue; }
            if (list == null) continue;
            for (var i = 0; i < list.Count; i++)
            {
                WasapiLoopbackCapture c = null;
                try
                {
                    c = new WasapiLoopbackCapture(list[i]);
                    // StartRecording throws for a device that can't capture. The catch then
                    // disposes it and moves on to the next one.
                    c.StartRecording();
                    return c;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("device " + i + " failed: " + ex.Message);
                    try { if (c != null) c.Dispose(); } catch { }
                }
            }
        }
        return null;
    }

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: CaldaLin <capture|play> <arg1> [arg2]"); return 1; }
        var mode = args[0].ToLowerInvariant();
        if (mode == "play")
            return Play(args[1]);
        if (mode != "capture")
        {
            Console.Error.WriteLine("unknown mode: " + mode);
            return 1;
        }

        // capture mode — never exit on hardware errors
        dir = args[1];
        int n;
        // A missing, non-numeric or non-positive value leaves the default of 3 seconds.
        if (args.Length > 2 && int.TryParse(args[2], out n) && n > 0) chunkSeconds = n;
        Directory.CreateDirectory(dir);

        var attempt = 0;
        while (running)
        {
            attempt++;
            MMDeviceEnumerator en = null;
            WasapiLoopbackCapture cap = null;
            try
            {
                en = new MMDeviceEnumerator();
                cap = OpenCapture(en);
                if (cap == null)
                {
                    Console.Error.WriteLine("attempt " + attempt + ": no usable render device");
                    // With no usable device, the loop waits 3 seconds and then retries from a
                    // fresh enumerator.
                    System.Threading.Thread.Sleep(3000);
                    continue;
                }
                // The first chunk opens before any data arrives, so the handler has a writer from
                // the first buffer onward.
                Rotate(cap.WaveFormat);
                cap.DataAvailable += (s, e) =>
                {
                    lock (gate)
                    {
                        if (writer == null || e.BytesRecorded <= 0) return;
                        try
                        {
                            // Every branch of ToPcm16 writes no more bytes than it reads, so
                            // doubling leaves spare room.
                            var out_ = new byte[e.BytesRecorded * 2];
                            var n16 = ToPcm16(e.Buffer, e.BytesRecorded, cap.WaveFormat, out_);
                            writer.Write(out_, 0, n16);
                        }
                        catch { }
                    }
                };
                // OpenCapture normally returns an object that is already recording. This call only
                // restarts one that has stopped since.
                if (cap.CaptureState != CaptureState.Capturing) cap.StartRecording();
                Console.WriteLine("capturing system audio -> " + dir);
                // The rotation thread ends, without rotating again, once its own capture has ended.
                new System.Threading.Thread(() =>
                {
                    while (running)
                    {
                        System.Threading.Thread.Sleep(chunkSeconds * 1000);
                        // After a reconnect, each loop iteration starts its own rotation thread.
                        // This check stops the previous thread from rotating files for a capture
                        // that is no longer running.
                        if (cap.CaptureState != CaptureState.Capturing) break;
                        try { Rotate(cap.WaveFormat); } catch { }
                    }
                }) { IsBackground = true }.Start();
                // block this thread until capture dies or we are told to stop
                while (running && cap.CaptureState == CaptureState.Capturing)
                    System.Threading.Thread.Sleep(1000);
                Console.Error.WriteLine("capture ended, reconnecting...");
                try { cap.StopRecording(); } catch { }
                try { cap.Dispose(); } catch { }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("capture error: " + ex.Message);
                try { if (cap != null) cap.Dispose(); } catch { }
            }
            finally { try { if (en != null) en.Dispose(); } catch { } }
            // The 2-second pause keeps a failing device from being reopened in a tight loop.
            System.Threading.Thread.Sleep(2000);
        }
        return 0;
    }
}
