// Stands in for the WebRTC library's virtual video devices (Byn.Awrtc.Native.NativeVideoInput):
// each device keeps the last frame it was given, which the in-process media network hands to
// the peers of the side that sends that device's video.
using System.Collections.Generic;
using WebRtcCSharp;

namespace Byn.Awrtc.Native
{
    public class NativeVideoInput
    {
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();

        private class Device
        {
            public int Width;
            public int Height;
            public int FrameRate;
            public Frame Frame;
            public int FrameNumber;
        }

        private class Frame : IFrame
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public byte[] Buffer { get; set; }
        }

        public void AddDevice(string name, int width, int height, int frameRate)
        {
            lock (_devices)
            {
                _devices[name] = new Device { Width = width, Height = height, FrameRate = frameRate };
            }
        }

        public void RemoveDevice(string name)
        {
            lock (_devices)
            {
                _devices.Remove(name);
            }
        }

        /// <summary>
        /// Gives the device a new frame of width x height pixels (4 bytes each for kBGRA); false
        /// when no such device was added.
        /// </summary>
        public bool UpdateFrame(string name, byte[] buffer, int width, int height, VideoType type, int rotation, bool firstRowIsBottom)
        {
            lock (_devices)
            {
                if (name == null || buffer == null || !_devices.TryGetValue(name, out Device device))
                {
                    return false;
                }
                device.Frame = new Frame { Width = width, Height = height, Buffer = (byte[])buffer.Clone() };
                device.FrameNumber++;
                return true;
            }
        }

        internal IFrame GetFrame(string name, out int frameNumber)
        {
            lock (_devices)
            {
                frameNumber = 0;
                if (name == null || !_devices.TryGetValue(name, out Device device))
                {
                    return null;
                }
                frameNumber = device.FrameNumber;
                return device.Frame;
            }
        }
    }
}
