/*
 * Captures what the computer plays through WASAPI loopback, turns it into spectrum and level
 * readings, and exchanges them with a parent process as length-prefixed UTF-8 JSON over standard
 * input and output. Startup builds the capture chain and a background reader task. Periodic output
 * begins only after an approved "connect" message starts a 40 ms one-shot timer that re-arms
 * itself each tick. Each tick sends peak frequencies, seven band averages and meter peaks.
 * "options" lists output devices with their session processes, and "setProcess" rebuilds the
 * capture on a chosen device and narrows metering to one process. The capture thread fills
 * spectrum providers that the timer thread reads.
 */
using CSCore.CoreAudioAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.IO;
using Newtonsoft.Json;
using NLog;
using System.Management;
using CSCore;
using CSCore.Streams;
using CSCore.SoundIn;
using CSCore.DSP;
using System.Globalization;
using System.Text;
using RenviDor.Properties;

namespace EldaLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Sent once as the "version" status event at the end of startup, before any incoming
        /// message is read.
        /// </summary>
        private const string OBTANIX_VERSION = "2.5.2";

        // obtaNix bidirectional messaging
        private Task _obtanixReadTask;
        // The timer thread and the reader thread both write to standard output.
        private readonly object obtanixWriteLock = new object();

        //data
        private System.Timers.Timer dispatchingTimer;
        /// <summary>
        /// End of the capture chain. Reading from it is what pulls samples through
        /// SingleBlockNotificationStream and raises the per-frame callback that feeds the spectrum
        /// providers. Replaced when setProcess rebuilds the chain.
        /// </summary>
        private IWaveSource finalSource;
        /// <summary>
        /// 4096 samples per FFT. Only the first half of each result buffer is scanned, giving 2048
        /// bins about 10.77 Hz wide at 44100 Hz.
        /// </summary>
        private int fftBufferSize = (int)FftSize.Fft4096;
        /// <summary>
        /// Three one-channel providers: mono is fed both stereo channels, while left and right each
        /// get only their own channel. They are written on the capture thread and read on the timer
        /// thread.
        /// </summary>
        private BasicSpectrumProvider monoSpectrumProvider;
        private BasicSpectrumProvider rightSpectrumProvider;
        private BasicSpectrumProvider leftSpectrumProvider;
        /// <summary>
        /// Reused result buffers, one per provider, overwritten on every timer tick.
        /// </summary>
        private float[] monoFftBuffer;
        private float[] leftFftBuffer;
        private float[] rightFftBuffer;
        /// <summary>
        /// Replaced by a new instance, after the old one is stopped and disposed, when setProcess
        /// arrives.
        /// </summary>
        private WasapiLoopbackCapture capture;

        // Number format specifier
        CultureInfo numberFormat = new CultureInfo("en-US");

        // Frequency monitoring
        Dictionary<string, FrequencyInfo> frequencyData = new Dictionary<string, FrequencyInfo>();

        // Logging
        Logger log = LogManager.GetCurrentClassLogger();

        // Audio devices monitored
        string monitoredDeviceID;
        /// <summary>
        /// -1 means meter the whole device. Any other value restricts CheckAudioLevel to sessions
        /// owned by that process ID.
        /// </summary>
        int monitoredProcessID = -1;
        bool monitoringApproved = false;

        /// <summary>
        /// Logs message and stack trace only. It is registered in Application_Startup after the WMI
        /// dump, so failures during that dump are not routed here.
        /// </summary>
        private void GlobalUnhandledExceptionHandler(object sender, System.UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            log.Error(ex.Message + "\n" + ex.StackTrace);
        }

        /// <summary>
        /// The chain is built and capture started before the reader task exists, so an early
        /// setProcess always finds a capture to stop. The version message goes out before any
        /// reading begins.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            log.Info("Startup");

            // Dump WMI info
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");
            // Logs every property of every Win32_SoundDevice WMI instance for diagnostics; nothing
            // else reads these values.
            foreach (ManagementObject queryObj in searcher.Get())
            {
                foreach (var prop in queryObj.Properties)
                {
                    log.Info(String.Format(numberFormat, "{0}:{1}", prop.Name, prop.Value));
                }
            }

            // Catch all exceptions
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalUnhandledExceptionHandler);

            // Initialize frequency data
            frequencyData.Add("subbass",new FrequencyInfo("subbass", 20, 60));
            // Bands share edges (60, 250, 500 and so on), but CheckFrequencyBands counts an FFT
            // bin only when the whole bin fits inside a band, so a bin straddling an edge belongs
            // to neither. Keys must match the lookups in CheckFrequencyBands, and Add throws on a
            // repeated key.
            frequencyData.Add("bass", new FrequencyInfo("bass", 60, 250));
            frequencyData.Add("lowmidrange", new FrequencyInfo("lowmidrange", 250, 500));
            frequencyData.Add("midrange", new FrequencyInfo("midrange", 500, 2000));
            frequencyData.Add("uppermidrange", new FrequencyInfo("uppermidrange", 2000, 4000));
            frequencyData.Add("presence", new FrequencyInfo("presence", 4000, 6000));
            frequencyData.Add("brilliance", new FrequencyInfo("brilliance", 6000, 20000));

            // Wasapi discovery is slow
            log.Info("Wasapi...");
            // Initialize must run before SoundInSource is built and before WaveFormat is read.
            capture = new WasapiLoopbackCapture();
            capture.Initialize();
            log.Info("Initialized");

            var soundInSource = new SoundInSource(capture);

            //log sound data
            log.Info("Start: " + soundInSource.WaveFormat);

            //create a source, that converts the data provided by the
            //soundInSource to stereo (2 channel).
            IWaveSource stereoSource = null;
            // Resamples anything other than 44100 Hz, the rate CheckFrequencyBands assumes for bin
            // widths, then forces two channels so SingleBlockRead always delivers a left and a
            // right value.
            if (soundInSource.WaveFormat.SampleRate != 44100)
            {
                stereoSource = soundInSource.ChangeSampleRate(44100).ToStereo();
            }
            else
            {
                stereoSource = soundInSource.ToStereo();
            }

            //log sound data
            log.Info("Updated: " + stereoSource.WaveFormat);

            //allocate buffers
            fftBufferSize = (int)CSCore.DSP.FftSize.Fft4096;
            // Sized to the full FFT length. GetFftData fills them, and CheckFrequencyBands reads
            // only the lower half.
            monoFftBuffer = new float[fftBufferSize];
            leftFftBuffer = new float[fftBufferSize];
            rightFftBuffer = new float[fftBufferSize];

            //initialize the spectrumProvider
            monoSpectrumProvider = new BasicSpectrumProvider(
                1,
                capture.WaveFormat.SampleRate,
                (CSCore.DSP.FftSize)fftBufferSize);
            // Each provider is declared single-channel. Left/right separation comes from what
            // NotificationSource_SingleBlockRead passes to each one, not from the channel count.
            leftSpectrumProvider = new BasicSpectrumProvider(
                1,
                capture.WaveFormat.SampleRate,
                (CSCore.DSP.FftSize)fftBufferSize);
            rightSpectrumProvider = new BasicSpectrumProvider(
                1,
                capture.WaveFormat.SampleRate,
                (CSCore.DSP.FftSize)fftBufferSize);

            //the SingleBlockNotificationStream is used to intercept the played samples
            var notificationSource = new SingleBlockNotificationStream(stereoSource.ToSampleSource());
            //pass raw data to spectrumProvider (what the specrumdata is based on...)
            notificationSource.SingleBlockRead += NotificationSource_SingleBlockRead;

            //pass the intercepted samples as input data to the spectrumprovider (which will calculate a fft based on them)
            finalSource = notificationSource.ToWaveSource();

            log.Info("Final: " + finalSource.WaveFormat);

            // Subscribe before Start so no captured block is missed. Each block is pushed through
            // finalSource by Capture_DataAvailable.
            capture.DataAvailable += Capture_DataAvailable;
            capture.Start();

            // Send version
            WriteToObtaNix(new ObtaNixStatusMessage("version", OBTANIX_VERSION));

            // Start polling from standard input (ReadFromObtaNix) on a separate thread
            _obtanixReadTask = new Task(() => { ReadFromObtaNix(); });
            // Runs ReadFromObtaNix on a thread-pool thread. Its loop ends only when an exception
            // reaches its catch or the process is killed.
            _obtanixReadTask.Start();
        }

        /// <summary>
        /// Called on the capture's thread for each captured block. The return value is discarded:
        /// the read pulls samples through the resampler and notification stream so SingleBlockRead
        /// fires, and it writes the converted data into e.Data.
        /// </summary>
        void Capture_DataAvailable(object sender, CSCore.SoundIn.DataAvailableEventArgs e)
        {
            //read data from the source (which will actually read the data from the soundInSource, which takes its data from capture)
            finalSource.Read(e.Data, e.Offset, e.ByteCount);
        }

        //old: Used to fill spectrumdata (x) values
        void NotificationSource_SingleBlockRead(object sender, SingleBlockReadEventArgs e)
        {
            // One call per stereo sample frame. Passing the same sample twice keeps the left and
            // right providers to one channel each, while the mono provider gets both.
            monoSpectrumProvider.Add(e.Left, e.Right);
            leftSpectrumProvider.Add(e.Left, e.Left);
            rightSpectrumProvider.Add(e.Right, e.Right);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Because AutoReset is false, the timer is re-armed only
        /// after both checks finish, so ticks never overlap. A slow tick stretches the period
        /// beyond 40 ms rather than queueing another.
        /// </summary>
        private void DispatchingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckFrequencyBands();
            CheckAudioLevel();

            // Start over
            dispatchingTimer.Start();
        }

        /// <summary>
        /// Get mono, left, right and sub-audible frequency bands
        /// </summary>
        public void CheckFrequencyBands()
        {
            //get all fft data and put it in the fftBuffer array
            monoSpectrumProvider.GetFftData(monoFftBuffer);
            leftSpectrumProvider.GetFftData(leftFftBuffer);
            rightSpectrumProvider.GetFftData(rightFftBuffer);

            float hz = 0;
            // Width of one FFT bin: 44100 / 4096 is about 10.77 Hz. hz tracks the lower edge of
            // bin i and is advanced on every path through the loop, including the noise-floor
            // skip.
            float hzIncrement = 44100f / fftBufferSize;
            // Peaks start at 0, so if every bin is under the noise floor, both peak frequencies
            // are reported as 0.
            float leftPeak = 0;
            float leftPeakHz = 0;
            float rightPeak = 0;
            float rightPeakHz = 0;

            // Reset average monitoring
            foreach (FrequencyInfo info in frequencyData.Values)
            {
                // Band accumulators are reset each tick, so averages reflect only the current FFT
                // frame.
                info.magnitudeSamples = 0;
                info.magnitudeSum = 0;
                info.magnitudeMax = 0;
                info.magnitudeAverage = 0;
            }

            // Only bins below half the FFT length are scanned, which at 44100 Hz covers 0 to about
            // 22050 Hz.
            for (int i = 0; i < fftBufferSize / 2; i++)
            {
                // Bins whose mono magnitude is under 0.001 are skipped for peaks and bands alike,
                // even if the left or right buffer is higher there.
                if (monoFftBuffer[i] < 0.001)
                {
                    // noise floor
                    hz += hzIncrement;
                    continue;
                }

                // Strict greater-than keeps the lowest bin when two bins tie. The reported
                // frequency is the bin's lower edge; for example, a peak in bin 40 reports about
                // 430.66 Hz.
                if (leftFftBuffer[i] >  leftPeak)
                {
                    leftPeak = leftFftBuffer[i];
                    leftPeakHz = hz;
                }

                if (rightFftBuffer[i] > rightPeak)
                {
                    rightPeak = rightFftBuffer[i];
                    rightPeakHz = hz;
                }

                // A bin joins a band only if [hz, hz + width] lies inside [lowHz, highHz]. For
                // subbass (20 to 60 Hz), bin 1 starts at 10.77 and is out, and bins 2 to 4
                // (starting 21.53 to 43.07) are in. Bin 5 ends at 64.60 and is out, so subbass
                // averages three bins.
                foreach (FrequencyInfo info in frequencyData.Values)
                {
                    // Audible frequencyspan to monitor average
                    if (hz >= info.lowHz && (hz + hzIncrement) <= info.highHz)
                    {
                        if (monoFftBuffer[i] > info.magnitudeMax)
                        {
                            info.magnitudeMax = monoFftBuffer[i];
                        }

                        info.magnitudeSum += monoFftBuffer[i];
                        info.magnitudeSamples++;
                    }
                }

                hz += hzIncrement;
            }

            // Send HZ peaks
            string djson = "{\"type\": \"hz\", \"1\": " + String.Format(numberFormat, "{0:0.##}", leftPeakHz) + ", \"2\":" + String.Format(numberFormat, "{0:0.##}", rightPeakHz) + "}";
            // The JSON above is assembled by hand. en-US formatting gives a dot as decimal
            // separator, and "0.##" drops trailing zeros, so 430.664 becomes 430.66 and 0 stays 0.
            WriteToObtaNix(new ObtaNixStatusMessage("update", djson));

            // Calculate outputPercentage based on average or max peak, which generally generates less flickering than max peak
            foreach (FrequencyInfo info in frequencyData.Values)
            {
                // Bands with no counted bins keep the 0 set at the start of the tick instead of
                // dividing by zero.
                if (info.magnitudeSamples > 0)
                {
                    // Dividing by 0.5 and multiplying by 100 scales the mean by 200, so a mean
                    // magnitude of 0.02 gives 4. Values are not clamped, and a mean above 0.5
                    // yields more than 100.
                    info.magnitudeAverage = (info.magnitudeSum / info.magnitudeSamples / (0.5f /*percentageDivider*/)) * 100;
                }
            }
            // Looked up by key, so renaming a band in Application_Startup without changing these
            // throws KeyNotFoundException on the timer thread.
            string subbass = String.Format(numberFormat, "{0:0.##}", frequencyData["subbass"].magnitudeAverage);
            string bass = String.Format(numberFormat, "{0:0.##}", frequencyData["bass"].magnitudeAverage);
            string lowMidrange = String.Format(numberFormat, "{0:0.##}", frequencyData["lowmidrange"].magnitudeAverage);
            string midrange = String.Format(numberFormat, "{0:0.##}", frequencyData["midrange"].magnitudeAverage);
            string upperMidrange = String.Format(numberFormat, "{0:0.##}", frequencyData["uppermidrange"].magnitudeAverage);
            string presence = String.Format(numberFormat, "{0:0.##}", frequencyData["presence"].magnitudeAverage);
            string brilliance = String.Format(numberFormat, "{0:0.##}", frequencyData["brilliance"].magnitudeAverage);

            // Send audible frequency band peaks
            djson = "{\"type\": \"range\", \"sb\": " + subbass + ", \"ba\":" + bass + ", \"lmr\":" + lowMidrange + ", \"mr\":" + midrange + ", \"umr\":" + upperMidrange + ", \"pr\":" + presence + ", \"br\":" + brilliance + "}";
            // Short keys map to bands in order: sb subbass, ba bass, lmr low midrange, mr
            // midrange, umr upper midrange, pr presence, br brilliance.
            WriteToObtaNix(new ObtaNixStatusMessage("update", djson));
        }

        /// <summary>
        /// Get mono, left and right audio level
        /// </summary>
        public void CheckAudioLevel()
        {
            // The catch below logs any failure while finding the device, session or meter. The
            // timer still re-arms and tries again next tick.
            try
            {
                // A fresh enumerator and device lookup on every tick means a changed default
                // output device is picked up when no device ID is set.
                using (var deviceEnumerator = new MMDeviceEnumerator())
                {
                    // Monitor a specific device (or default)
                    MMDevice device = null;
                    if (monitoredDeviceID != null)
                    {
                        device = deviceEnumerator.GetDevice(monitoredDeviceID);
                    } else
                    {
                        device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    }

                    // In process mode, only sessions whose process ID matches report. If none
                    // match, no peaks event is sent this tick; if several match, one event is sent
                    // per session.
                    if (monitoredProcessID != -1)
                    {
                        // Monitor a specific process
                        using var mgr = AudioSessionManager2.FromMMDevice(device);
                        using var sessions = mgr.GetSessionEnumerator();
                        foreach (var session in sessions)
                        {
                            // The using declarations dispose each session's COM wrappers at the
                            // end of its iteration.
                            using var session2 = session.QueryInterface<AudioSessionControl2>();
                            if (session2.ProcessID == monitoredProcessID)
                            {
                                var meter = session.QueryInterface<AudioMeterInformation>();
                                processAudioData(meter);
                            }
                        }
                    }
                    else
                    {
                        // Monitor full device
                        var meter = AudioMeterInformation.FromDevice(device);
                        // The device meter covers the mixed output of all sessions on the
                        // endpoint.
                        processAudioData(meter);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("AudioLevelMonitor exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Get all the eligible audio devices and open apps
        /// </summary>
        public void getAudioOptions()
        {
            // DeviceInfo and ProcessInfo do not override equality, so these sets compare by
            // reference and keep every entry added, including separate sessions of the same
            // process.
            HashSet<DeviceInfo> devices = new HashSet<DeviceInfo>();

            using (var deviceEnumerator = new MMDeviceEnumerator())
            {
                // Only active render endpoints are listed. A device with no qualifying sessions
                // still appears with an empty processes array.
                foreach (var mmDevice in deviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active))
                {
                    var sessionProcesses = new HashSet<ProcessInfo>();
                    using (var sessionManager = AudioSessionManager2.FromMMDevice(mmDevice))
                    {
                        using (var sessionEnumerator = sessionManager.GetSessionEnumerator())
                        {
                            foreach (var sessionControl in sessionEnumerator)
                            {
                                using (var sessionControl2 = sessionControl.QueryInterface<AudioSessionControl2>())
                                {
                                    // Ignore session containing no process or otherwise ignored processes
                                    if (sessionControl2 == null || sessionControl2.Process == null)
                                    {
                                        continue;
                                    }

                                    string processName = sessionControl2.Process.ProcessName;

                                    // Sessions of processes named RenviDor or Idle are excluded by
                                    // exact, case-sensitive name.
                                    if (processName == "RenviDor" || processName == "Idle")
                                    {
                                        continue;
                                    }

                                    sessionProcesses.Add(
                                        new ProcessInfo()
                                        {
                                            processID = sessionControl2.ProcessID,
                                            processName = sessionControl2.Process.ProcessName
                                        }
                                    );
                                }
                            }
                        }
                    }

                    devices.Add(
                        new DeviceInfo()
                        {
                            deviceID = mmDevice.DeviceID,
                            deviceName = mmDevice.FriendlyName,
                            processes = sessionProcesses.ToArray()
                        }
                    );
                }
            }

            // The device list is serialized to JSON and then carried as a string inside the status
            // message, so the receiver parses the data field a second time. Its shape is
            // [{"deviceName":…,"deviceID":…,"processes":[{"processName":…,"processID":…}]}].
            WriteToObtaNix(new ObtaNixStatusMessage("options", JsonConvert.SerializeObject(devices)));
        }

        public void processAudioData(AudioMeterInformation meter)
        {
            // Do something with the data
            int channels = meter.GetMeteringChannelCount();
            // One peak per channel. The mapping below folds them into a single left and a single
            // right value.
            float[] peakValues = meter.GetChannelsPeakValues(channels);

            // Map results, corrected by the max available among channel "muxing" to stereo + 3 or 5 positional channels
            float peak1;
            float peak2;
            // For 8 and 6 channels, the other channels are added with a 0.707 factor: index 2 goes
            // into both sides and index 3 is left out. With 6 channels, index 0 at 0.5 and index 2
            // at 0.2 give left = 0.5 + 0.707 × 0.2 = 0.6414, sent as 64.14. Sums can exceed 1, so
            // the percentage can pass 100.
            if (channels == 8)
            {
                // See https://docs.microsoft.com/en-us/windows-hardware/drivers/audio/eac-3-tv-stereo-downmix-details
                peak1 = peakValues[0] + 0.707f * peakValues[2] + 0.707f * peakValues[6] + 0.707f * peakValues[4];
                peak2 = peakValues[1] + 0.707f * peakValues[2] + 0.707f * peakValues[7] + 0.707f * peakValues[5];
            }
            else if (channels == 6)
            {
                // See https://docs.microsoft.com/en-us/windows-hardware/drivers/audio/eac-3-tv-stereo-downmix-details
                peak1 = peakValues[0] + 0.707f * peakValues[2] + 0.707f * peakValues[4];
                peak2 = peakValues[1] + 0.707f * peakValues[2] + 0.707f * peakValues[5];
            } else {
                // Any other channel count uses the first two channels as left and right, and a
                // single channel as both.
                peak1 = peakValues[0];
                // With zero channels, the index throws; when called from CheckAudioLevel, that
                // exception is caught and logged.
                peak2 = peakValues[channels > 1 ? 1 : 0];
            }

            // Peaks are sent as percentages with up to two decimals, so 0.4567 becomes 45.67.
            string left = String.Format(numberFormat, "{0:0.##}", peak1 * 100);
            string right = String.Format(numberFormat, "{0:0.##}", peak2 * 100);

            string djson = "{\"type\":\"peaks\", \"1\": " + left + ", \"2\":" + right + "}";
            WriteToObtaNix(new ObtaNixStatusMessage("update", djson));
        }

        /// <summary>
        /// Reads one framed message at a time and handles it on this background thread, except for
        /// connect, which runs on the UI thread. Any exception, such as malformed JSON or input
        /// ending mid-message, reaches the single catch, is logged, and ends the loop, so no
        /// further messages are handled.
        /// </summary>
        public void ReadFromObtaNix()
        {
            try
            {
                while (true)
                {
                    Stream inputStream = Console.OpenStandardInput();

                    byte[] bytesLengthBuffer = new byte[4];

                    // Each incoming message is a 4-byte length in bytes followed by the UTF-8 JSON
                    // text, mirroring WriteToObtaNix. A read of 0 bytes means standard input was
                    // closed, and the helper then ends its own process.
                    int bytesLengthBufferValue = inputStream.Read(bytesLengthBuffer, 0, 4);

                    if (bytesLengthBufferValue == 0)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // Kill runs on the UI thread through Dispatcher.Invoke and ends the
                            // process at once, without a normal WPF shutdown.
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        });
                    }
                    else
                    {

                        // BitConverter uses the machine's byte order, which is little-endian on
                        // x86 and x64, the same order WriteToObtaNix writes.
                        int length = System.BitConverter.ToInt32(bytesLengthBuffer, 0);

                        // The length comes straight from the prefix; a negative value makes this
                        // allocation throw, which ends the reader through the catch.
                        byte[] buffer = new byte[length];

                        // Standard input stays open for the next message.
                        inputStream.ReadExactly(buffer, 0, length);

                        // Decoded as UTF-8, matching the encoding WriteToObtaNix uses for outgoing
                        // messages.
                        string inputString = Encoding.UTF8.GetString(buffer);

                        // Every received message is echoed back verbatim as an "error" status
                        // event before it is parsed.
                        WriteToObtaNix(new ObtaNixStatusMessage("error", inputString));

                        // Fields missing from the JSON stay null, and an action matching none of
                        // the branches below is ignored.
                        var receivedMessage = JsonConvert.DeserializeObject<ObtaNixReceivedMessage>(inputString);

                        if (receivedMessage.action == "connect")
                        {
                            // Runs on the UI thread because it reads settings, may show a modal
                            // WPF window and creates the timer. The reader thread blocks until
                            // this finishes, so no further messages are read while the dialog is
                            // open.
                            Dispatcher.Invoke(() =>
                            {
                                // When DoNotShowDialog is true, approval is assumed and no dialog
                                // is shown.
                                bool proceed = (bool)Settings.Default["DoNotShowDialog"];

                                if (!proceed)
                                {
                                    string requestText = "ObtaNix would like to the monitor the audio output on your computer.";

                                    var dialog = new Confirm()
                                    {
                                        // Initializers are run in the order they appear, no dependency, so this has to be like this -> 
                                        ConfirmationText = { Text = requestText },
                                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                        Topmost = true,
                                    };

                                    // Yes gives true and No gives false; closing the window any
                                    // other way also gives false.
                                    proceed = (bool)dialog.ShowDialog();

                                    // The checkbox is saved whether the user answered Yes or No,
                                    // and any later connect then skips the dialog and proceeds.
                                    if (dialog.DoNotShowAgainCheckbox.IsChecked == true)
                                    {
                                        Settings.Default["DoNotShowDialog"] = true;
                                        Settings.Default.Save();
                                    }
                                }

                                if (proceed)
                                {
                                    // init timer
                                    dispatchingTimer = new System.Timers.Timer(40);
                                    dispatchingTimer.Elapsed += DispatchingTimer_Elapsed;
                                    // One-shot: DispatchingTimer_Elapsed restarts it after each
                                    // tick, keeping about 40 ms between the end of one tick and
                                    // the start of the next.
                                    dispatchingTimer.AutoReset = false;
                                    dispatchingTimer.Start();
                                }
                                else
                                {
                                    // Declining ends the process. This code is already on the UI
                                    // thread, so Invoke runs the lambda directly.
                                    Dispatcher.Invoke(() =>
                                    {
                                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                                    });
                                }
                            });
                        }
                        else if (receivedMessage.action == "options")
                        {
                            // Runs on the reader thread and writes the options event under the
                            // shared output lock.
                            getAudioOptions();
                        }
                        else if (receivedMessage.action == "setProcess")
                        {
                            // A null deviceID falls back to the default output device both here
                            // and in CheckAudioLevel. processID must be present, because casting a
                            // null int? throws and ends the reader loop through the catch. Sending
                            // -1 returns level metering to the whole device.
                            monitoredDeviceID = receivedMessage.deviceID;
                            monitoredProcessID = (int)receivedMessage.processID;

                            MMDevice device = null;
                            using (var deviceEnumerator = new MMDeviceEnumerator())
                            {
                                // Looks for the matching active render endpoint. If none matches,
                                // device stays null and the new capture uses the default output.
                                foreach (var mmDevice in deviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active))
                                {
                                    if (mmDevice.DeviceID == monitoredDeviceID)
                                    {
                                        device = mmDevice;
                                        break;
                                    }
                                }
                            }

                            // The old capture is stopped and disposed before the replacement is
                            // built, so its DataAvailable no longer pushes into the chain being
                            // swapped out.
                            capture.Stop();
                            capture.Dispose();
                            capture = new WasapiLoopbackCapture();
                            if (device != null)
                            {
                                capture.Device = device;
                            }
                            capture.Initialize();
                            log.Info("Initialized");

                            // From here, the chain is rebuilt the same way as in
                            // Application_Startup, including fresh FFT buffers and providers, so
                            // both places must change together.
                            var soundInSource = new SoundInSource(capture);

                            log.Info("Start: " + soundInSource.WaveFormat);
                            IWaveSource stereoSource;
                            if (soundInSource.WaveFormat.SampleRate != 44100)
                            {
                                stereoSource = soundInSource.ChangeSampleRate(44100).ToStereo();
                            }
                            else
                            {
                                stereoSource = soundInSource.ToStereo();
                            }
                            log.Info("Updated: " + stereoSource.WaveFormat);

                            fftBufferSize = (int)CSCore.DSP.FftSize.Fft4096;
                            monoFftBuffer = new float[fftBufferSize];
                            leftFftBuffer = new float[fftBufferSize];
                            rightFftBuffer = new float[fftBufferSize];

                            //initialize the spectrumProvider
                            monoSpectrumProvider = new BasicSpectrumProvider(
                                1,
                                capture.WaveFormat.SampleRate,
                                (CSCore.DSP.FftSize)fftBufferSize);
                            leftSpectrumProvider = new BasicSpectrumProvider(
                                1,
                                capture.WaveFormat.SampleRate,
                                (CSCore.DSP.FftSize)fftBufferSize);
                            rightSpectrumProvider = new BasicSpectrumProvider(
                                1,
                                capture.WaveFormat.SampleRate,
                                (CSCore.DSP.FftSize)fftBufferSize);

                            var notificationSource = new SingleBlockNotificationStream(stereoSource.ToSampleSource());
                            notificationSource.SingleBlockRead += NotificationSource_SingleBlockRead;

                            finalSource = notificationSource.ToWaveSource();
                            log.Info("Final: " + finalSource.WaveFormat);

                            // The handler is attached to the new capture only, and finalSource now
                            // refers to the new chain.
                            capture.DataAvailable += Capture_DataAvailable;
                            capture.Start();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logging is the only recovery: the reader task ends here, while the capture and
                // timer keep running.
                log.Error(e);
            }
        }

        /// <summary>
        /// Write data to obtaNix in the way the obtaNix backend expects it
        /// </summary>
        private void WriteToObtaNix(ObtaNixBaseMessage data)
        {
            // Serializes the public fields of the concrete message, so status messages carry
            // eventName and data, with data often holding pre-built JSON text as a string.
            string value = JsonConvert.SerializeObject(data);
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            int length = bytes.Length;
            // The lock keeps one message's four prefix bytes and its body together when the timer
            // and reader threads write at the same time.
            Stream stdout = Console.OpenStandardOutput();
            // Length prefix of 4 bytes, least significant first, followed by the JSON. A
            // 300-byte message starts with 2C 01 00 00. The count is in bytes of the UTF-8 text.
            lock (obtanixWriteLock)
            {
                stdout.WriteByte((byte)(length & 0xFF));
                stdout.WriteByte((byte)((length >> 8) & 0xFF));
                stdout.WriteByte((byte)((length >> 16) & 0xFF));
                stdout.WriteByte((byte)((length >> 24) & 0xFF));
                stdout.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Objects for reporting messages to ObtaNix back end
        /// </summary>
        class DeviceInfo
        {
            /// <summary>
            /// Property names are serialized as written and become the JSON keys of the options
            /// payload.
            /// </summary>
            public string deviceName { get; set; }
            public string deviceID { get; set; }
            public ProcessInfo[] processes { get; set; }
        }

        class ProcessInfo
        {
            public string processName { get; set; }
            public int processID { get; set; }
        }

        /// <summary>
        /// Common base so WriteToObtaNix can take either message kind; it adds no serialized
        /// fields.
        /// </summary>
        class ObtaNixBaseMessage
        {
            public ObtaNixBaseMessage()
            {
            }
        }

        /// <summary>
        /// Deserialization target for incoming messages. action selects the branch in
        /// ReadFromObtaNix, and deviceID and processID are read only for setProcess.
        /// </summary>
        class ObtaNixReceivedMessage : ObtaNixBaseMessage
        {
            public string action;
            public string deviceID;
            public int? processID;
        }

        class ObtaNixStatusMessage : ObtaNixBaseMessage
        {
            /// <summary>
            /// eventName is one of version, update, options or error as sent in this class, and
            /// data carries that event's payload text.
            /// </summary>
            public string eventName;
            public string data;

            public ObtaNixStatusMessage(string eventName)
            {
                this.eventName = eventName;
            }

            public ObtaNixStatusMessage(string eventName, string data)
            {
                this.eventName = eventName;
                this.data = data;
            }
        }

        /// <summary>
        /// One monitored band. lowHz and highHz are set at startup, the magnitude fields are reset
        /// and refilled on every tick of CheckFrequencyBands, and magnitudeAverage is the value
        /// sent.
        /// </summary>
        class FrequencyInfo
        {
            public string name;
            public int lowHz;
            public int highHz;
            public float magnitudeSum;
            public int magnitudeSamples;
            public float magnitudeAverage;
            public float magnitudeMax;

            public FrequencyInfo(string name, int lowHz, int highHz)
            {
                this.name = name;
                this.lowHz = lowHz;
                this.highHz = highHz;
            }
        }
    }

}
