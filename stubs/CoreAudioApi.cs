// Stand-in for NAudio.Wasapi's device endpoints and the Windows audio device, which need COM.
// The WAV file named by the environment variable NAUDIO_STUB_DEVICE is the default render device.
using System;
using System.Collections.Generic;
using System.IO;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
        All = 15
    }

    public enum AudioClientShareMode
    {
        Shared
    }

    public class MMDevice
    {
        // the WAV file that stands for this device
        internal readonly string FileName;

        internal MMDevice(string fileName)
        {
            FileName = fileName;
        }
    }

    public class MMDeviceCollection
    {
        readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices)
        {
            this.devices = devices;
        }

        public int Count { get { return devices.Count; } }

        public MMDevice this[int index] { get { return devices[index]; } }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        internal static string DeviceFile()
        {
            return Environment.GetEnvironmentVariable("NAUDIO_STUB_DEVICE");
        }

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            var list = new List<MMDevice>();
            var file = DeviceFile();
            // the device is plugged in while its file exists
            var state = File.Exists(file) ? DeviceState.Active : DeviceState.Unplugged;
            if (!string.IsNullOrEmpty(file) && (stateMask & state) != 0) list.Add(new MMDevice(file));
            return new MMDeviceCollection(list);
        }

        public void Dispose()
        {
        }
    }
}
