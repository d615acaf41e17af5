// Stand-in for CSCore.CoreAudioAPI (CSCore is not served by any registry here): only the members
// that RenviDor calls, handing the work on to NAudio.CoreAudioApi.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CSCore.CoreAudioAPI
{
    // The values are Windows' own, which NAudio's enums share.
    public enum DataFlow
    {
        /// <summary>
        /// CSCore also defines Capture and All here, with Windows' values, while this stub defines
        /// only Render.
        /// </summary>
        Render = 0
    }

    public enum Role
    {
        /// <summary>
        /// CSCore also defines Console and Communications, while this stub defines only Multimedia.
        /// </summary>
        Multimedia = 1
    }

    [Flags]
    public enum DeviceState
    {
        /// <summary>
        /// CSCore also defines Disabled, NotPresent, Unplugged and All, while this stub names only
        /// Active, so no other state or combined mask can be named.
        /// </summary>
        Active = 1
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private readonly NAudio.CoreAudioApi.MMDeviceEnumerator _enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();

        public MMDevice GetDevice(string id)
        {
            return new MMDevice(_enumerator.GetDevice(id));
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice(_enumerator.GetDefaultAudioEndpoint((NAudio.CoreAudioApi.DataFlow)dataFlow, (NAudio.CoreAudioApi.Role)role));
        }

        public IEnumerable<MMDevice> EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return _enumerator.EnumerateAudioEndPoints((NAudio.CoreAudioApi.DataFlow)dataFlow, (NAudio.CoreAudioApi.DeviceState)stateMask)
                .Select(device => new MMDevice(device)).ToList();
        }

        public void Dispose()
        {
            _enumerator.Dispose();
        }
    }

    public class MMDevice
    {
        internal readonly NAudio.CoreAudioApi.MMDevice NAudioDevice;

        internal MMDevice(NAudio.CoreAudioApi.MMDevice device)
        {
            NAudioDevice = device;
        }

        public string DeviceID
        {
            get { return NAudioDevice.ID; }
        }

        public string FriendlyName
        {
            get { return NAudioDevice.FriendlyName; }
        }
    }

    public class AudioSessionManager2 : IDisposable
    {
        private readonly NAudio.CoreAudioApi.AudioSessionManager _manager;

        private AudioSessionManager2(NAudio.CoreAudioApi.AudioSessionManager manager)
        {
            _manager = manager;
        }

        public static AudioSessionManager2 FromMMDevice(MMDevice device)
        {
            return new AudioSessionManager2(device.NAudioDevice.AudioSessionManager);
        }

        public AudioSessionEnumerator GetSessionEnumerator()
        {
            // NAudio's manager lists the sessions when it is made, and FromMMDevice makes it.
            var sessions = _manager.Sessions;
            var controls = new List<AudioSessionControl>();
            for (int i = 0; i < sessions.Count; i++)
            {
                controls.Add(new AudioSessionControl(sessions[i]));
            }
            return new AudioSessionEnumerator(controls);
        }

        public void Dispose()
        {
            _manager.Dispose();
        }
    }

    public class AudioSessionEnumerator : IEnumerable<AudioSessionControl>, IDisposable
    {
        private readonly List<AudioSessionControl> _sessions;

        internal AudioSessionEnumerator(List<AudioSessionControl> sessions)
        {
            _sessions = sessions;
        }

        public IEnumerator<AudioSessionControl> GetEnumerator()
        {
            return _sessions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            foreach (var session in _sessions)
            {
                session.NAudioSession.Dispose();
            }
        }
    }

    public class AudioSessionControl
    {
        internal readonly NAudio.CoreAudioApi.AudioSessionControl NAudioSession;

        internal AudioSessionControl(NAudio.CoreAudioApi.AudioSessionControl session)
        {
            NAudioSession = session;
        }

        /// <summary>
        /// Gives this session as AudioSessionControl2 or as its AudioMeterInformation.
        /// </summary>
        public T QueryInterface<T>() where T : class
        {
            if (typeof(T) == typeof(AudioSessionControl2))
            {
                return new AudioSessionControl2(NAudioSession) as T;
            }
            if (typeof(T) == typeof(AudioMeterInformation))
            {
                return new AudioMeterInformation(NAudioSession.AudioMeterInformation) as T;
            }
            // This stub throws for any type but these two, while CSCore queries the underlying COM
            // object for whatever interface type is asked.
            throw new InvalidCastException(typeof(T).Name + " is not an interface of an audio session.");
        }
    }

    public class AudioSessionControl2 : IDisposable
    {
        private readonly NAudio.CoreAudioApi.AudioSessionControl _session;
        private Process _process;

        internal AudioSessionControl2(NAudio.CoreAudioApi.AudioSessionControl session)
        {
            _session = session;
        }

        public int ProcessID
        {
            get { return (int)_session.GetProcessID; }
        }

        /// <summary>
        /// The process that owns the session, or null where it no longer runs.
        /// </summary>
        public Process Process
        {
            get
            {
                if (_process == null)
                {
                    try
                    {
                        _process = Process.GetProcessById(ProcessID);
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                }
                return _process;
            }
        }

        public void Dispose()
        {
            if (_process != null)
            {
                _process.Dispose();
            }
        }
    }

    public class AudioMeterInformation
    {
        private readonly NAudio.CoreAudioApi.AudioMeterInformation _meter;

        internal AudioMeterInformation(NAudio.CoreAudioApi.AudioMeterInformation meter)
        {
            _meter = meter;
        }

        public static AudioMeterInformation FromDevice(MMDevice device)
        {
            return new AudioMeterInformation(device.NAudioDevice.AudioMeterInformation);
        }

        public int GetMeteringChannelCount()
        {
            return _meter.PeakValues.Count;
        }

        public float[] GetChannelsPeakValues(int channelCount)
        {
            var peaks = new float[channelCount];
            for (int i = 0; i < channelCount; i++)
            {
                peaks[i] = _meter.PeakValues[i];
            }
            return peaks;
        }
    }
}
