// Stand-in for CSCore.SoundIn (CSCore is not served by any registry here): only the members that
// RenviDor calls, handing the capture on to NAudio's WasapiLoopbackCapture.
using System;
using CSCore.CoreAudioAPI;
using NAudio.Wave;

namespace CSCore.SoundIn
{
    public class DataAvailableEventArgs : EventArgs
    {
        public DataAvailableEventArgs(byte[] data, int offset, int byteCount)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
        }

        public byte[] Data { get; private set; }

        public int Offset { get; private set; }

        public int ByteCount { get; private set; }
    }

    /// <summary>
    /// Records what an output device plays: Device where it is set, else the default one.
    /// </summary>
    public class WasapiLoopbackCapture : IDisposable
    {
        private NAudio.Wave.WasapiLoopbackCapture _capture;

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public MMDevice Device { get; set; }

        public WaveFormat WaveFormat
        {
            get { return _capture.WaveFormat; }
        }

        public void Initialize()
        {
            _capture = Device == null
                ? new NAudio.Wave.WasapiLoopbackCapture()
                : new NAudio.Wave.WasapiLoopbackCapture(Device.NAudioDevice);
            _capture.DataAvailable += (sender, e) =>
                DataAvailable?.Invoke(this, new DataAvailableEventArgs(e.Buffer, 0, e.BytesRecorded));
        }

        public void Start()
        {
            _capture.StartRecording();
        }

        public void Stop()
        {
            _capture.StopRecording();
        }

        public void Dispose()
        {
            _capture.Dispose();
        }
    }
}
