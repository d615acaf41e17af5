/*
 * Bridges a host process on standard input and output with OSC traffic. At startup a "version"
 * status frame is written to stdout and a background task starts reading frames from stdin. Each
 * frame is a 4-byte length prefix followed by UTF-8 JSON, in both directions. An incoming frame
 * with a path sends an OSC packet, and a frame with a url asks the user, on the UI thread, to open
 * ports before the sender and receiver are replaced. Messages received over OSC are written back
 * to stdout as "oscEvent" frames. The stdin task replaces the oscSender and oscReceiver fields,
 * and the OSC listening task reads them.
 */
using NLog;
using Rug.Osc;
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Net;
using EldaLia;

using Newtonsoft.Json;

namespace ObteRo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Sent at startup as the data of a status message named "version".
        /// </summary>
        private const String OBTANIX_VERSION = "2.5.2";
        /// <summary>
        /// Assigned in Application_Startup and used by both reader loops, so nothing may log before
        /// startup runs.
        /// </summary>
        private Logger _log;

        /// <summary>
        /// Runs the stdin loop for the life of the app; it ends only when a stdin read returns 0
        /// bytes.
        /// </summary>
        private Task _obtanixReadTask;
        private Task _oscReadTask;

        /// <summary>
        /// Null until a setup frame with a nonzero outPort is confirmed, and outgoing sends are
        /// skipped while it is null.
        /// </summary>
        private OscSender oscSender;
        /// <summary>
        /// Replaced by each confirmed setup frame with a nonzero inPort; ReadFromOSC reads this
        /// field on every pass of its loop.
        /// </summary>
        private OscReceiver oscReceiver;

        /// <summary>
        /// Only the exception message is logged before NLog is flushed and shut down; e.Handled is
        /// left false, so WPF's default handling of the exception still follows.
        /// </summary>
        private void OnDispatcherUnhandledException(Object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error(e.Exception.Message);
            LogManager.Shutdown();
        }

        /// <summary>
        /// The logger is created first because every later step may log.
        /// </summary>
        private void Application_Startup(Object sender, StartupEventArgs e)
        {
            _log = LogManager.GetCurrentClassLogger();
            this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            WriteToObtaNix(new ObtaNixStatusMessage("version", OBTANIX_VERSION));
            // Run on the thread pool so the blocking stdin reads never hold up the UI thread.
            _obtanixReadTask = new Task(() => { ReadFromObtaNix(); });
            _obtanixReadTask.Start();
        }

        /// <summary>
        /// Each OSC message becomes an event frame with its address and its arguments joined by
        /// commas, so /fader with 0.5 and 3 gives messages "0.5,3".
        /// </summary>
        public void ReadFromOSC()
        {
            _log.Debug("Listening");

            try
            {
                // The task is started before Connect is called, so until then this loop keeps
                // checking the state without receiving.
                while (oscReceiver.State != OscSocketState.Closed)
                {
                    // if we are in a state to recieve
                    if (oscReceiver.State == OscSocketState.Connected)
                    {
                        // get the next message 
                        // this will block until one arrives or the socket is closed
                        OscPacket packet = oscReceiver.Receive();

                        // Types are compared exactly, so only packets whose runtime type is
                        // OscMessage or OscBundle are forwarded and all others are dropped.
                        if (packet.GetType() == typeof(OscMessage))
                        {
                            OscMessage message = (OscMessage)packet;

                            // InvariantCulture makes 0.5 print as "0.5" rather than "0,5", which
                            // would clash with the comma separator.
                            string[] messageValues = Array.ConvertAll(message.ToArray(), (val) => string.Format(CultureInfo.InvariantCulture, "{0}", val));

                            WriteToObtaNix(new ObteRoEventMessage(message.Address, string.Join(",", messageValues)));
                        }
                        else if (packet.GetType() == typeof(OscBundle))
                        {
                            // Messages in a bundle are forwarded at once and in bundle order; the
                            // bundle's time tag is not used.
                            foreach (OscPacket message in (OscBundle)packet)
                            {
                                // A bundle inside the bundle is passed over.
                                if (!(message is OscMessage))
                                {
                                    continue;
                                }
                                string[] messageValues = Array.ConvertAll(((OscMessage)message).ToArray(), (val) => string.Format(CultureInfo.InvariantCulture, "{0}", val));
                                WriteToObtaNix(new ObteRoEventMessage(((OscMessage)message).Address, string.Join(",", messageValues)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // if the socket was connected before this then its
                // an error otherwise it was closed by another thread
                // while we were waiting for a packet to arrive.
                if (oscReceiver.State == OscSocketState.Connected)
                {
                    _log.Error("Exception in listen loop");
                    _log.Error(ex.Message);
                }
            }
            _log.Debug("Exiting");
        }

        /// <summary>
        /// Each pass handles one frame. A frame may carry both a path and a url, and the send
        /// happens before the setup is handled.
        /// </summary>
        public void ReadFromObtaNix()
        {
            while (true)
            {
                var stdin = Console.OpenStandardInput();
                var bytes = new byte[4];
                var read = stdin.Read(bytes, 0, 4);

                // A 0-byte read means stdin has closed. Shutdown must run on the dispatcher
                // thread, so it goes through Dispatcher.Invoke.
                if (read == 0)
                {
                    _log.Info("Exiting due to stdin read of 0");
                    this.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown();
                    });
                    return;
                }

                // BitConverter uses the machine's byte order, so on a little-endian machine the
                // bytes 10 00 00 00 give 16, matching how WriteToObtaNix writes lengths.
                var length = BitConverter.ToInt32(bytes, 0);

                // A negative length is skipped, and the next 4 bytes are then read as a new
                // header.
                if (length < 0)
                {
                    _log.Error("Invalid message length " + length);
                    continue;
                }

                var buffer = new byte[length];
                string inputJson;

                // ReadExactly blocks until all length bytes arrive and throws EndOfStreamException
                // if the stream ends first.
                stdin.ReadExactly(buffer, 0, length);
                inputJson = Encoding.UTF8.GetString(buffer);

                // Fields missing from the JSON keep their defaults, null for strings and 0 for
                // ports, so a missing inPort means do not listen.
                ObtaNixReceivedMessage parsedMessage = JsonConvert.DeserializeObject<ObtaNixReceivedMessage>(inputJson);

                // Nothing is sent before a setup message with an output port.
                if (parsedMessage.path != null && oscSender != null)
                {
                    _log.Debug("Sending " + parsedMessage.path + " " + parsedMessage.message + " " + oscSender.State.ToString() + " " + oscSender.Port.ToString());
                    // The packet text is the path, a comma and a space, then the message, so path
                    // "/a" with message "1" becomes "/a, 1" before OscPacket.Parse reads it.
                    oscSender.Send(OscPacket.Parse(parsedMessage.path + ", " + parsedMessage.message));
                }

                if (parsedMessage.url != null)
                {
                    // ShowDialog returns bool?, and starting from false means only an explicit
                    // true goes on to open ports.
                    Nullable<bool> confirmResult = false;
                    // The dialog must be built and shown on the UI thread, and Invoke blocks this
                    // loop until the user answers, so no further stdin frames are read meanwhile.
                    this.Dispatcher.Invoke(() =>
                    {
                        bool listening = false;
                        bool sending = false;

                        if (parsedMessage.inPort != 0)
                        {
                            listening = true;
                        }

                        if (parsedMessage.outPort != 0)
                        {
                            sending = true;
                        }

                        // If both ports are 0 the text stays empty, yet the dialog is still shown
                        // and accepting it changes nothing.
                        string confirmationText = "";
                        if (listening && sending)
                        {
                            confirmationText = "ObtaNix would like to listen to port " + parsedMessage.inPort + " and send to " + parsedMessage.url + " on port " + parsedMessage.outPort + ".";
                        } 
                        else if (listening)
                        {
                            confirmationText = "ObtaNix would like to listen to port " + parsedMessage.inPort + ".";
                        }
                        else if (sending)
                        {
                            confirmationText = "ObtaNix would like to send to " + parsedMessage.url + " on port " + parsedMessage.outPort;
                        }


                        Confirm confirm = new Confirm
                        {
                            ConfirmationText = { Text = confirmationText }
                        };
                        confirm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        confirm.Topmost = true;
                        
                        confirmResult = confirm.ShowDialog();
                    });

                    // A false or null result leaves the current sender and receiver as they are.
                    if (confirmResult == true)
                    {
                        if (parsedMessage.inPort != 0)
                        {
                            _log.Debug("Listening to port " + parsedMessage.inPort);
                            // The old receiver is closed before it is replaced, and its listening
                            // loop stops once the state is Closed or Receive throws.
                            oscReceiver?.Close();
                            oscReceiver = new OscReceiver(parsedMessage.inPort);
                            // The new receiver is assigned before this task starts, because
                            // ReadFromOSC reads the field rather than a copy.
                            Task.Factory.StartNew(() => ReadFromOSC());
                            oscReceiver.Connect();
                        }

                        if (parsedMessage.outPort != 0)
                        {
                            oscSender?.Close();
                            // Loopback names are matched without regard to case and use
                            // IPAddress.Loopback with local port 0, so any free local port is
                            // taken.
                            if (parsedMessage.url.ToLower() == "localhost" || parsedMessage.url.ToLower() == "127.0.0.1")
                            {
                                _log.Debug("Connecting to loopback IP on port " + parsedMessage.outPort);
                                oscSender = new OscSender(IPAddress.Loopback, 0, parsedMessage.outPort);
                            }
                            else
                            {
                                _log.Debug("Connecting to port " + parsedMessage.outPort + " " + parsedMessage.url);
                                // Only the first address DNS returns is used, which may be IPv4 or
                                // IPv6.
                                IPAddress addr = Dns.GetHostAddresses(parsedMessage.url)[0];
                                oscSender = new OscSender(addr, parsedMessage.outPort);
                            }
                            oscSender.Connect();
                            _log.Debug("Connected");
                        }   
                        _log.Debug("Started OSC monitoring");
                    }
                }
            }
        }

        /// <summary>
        /// The length counts UTF-8 bytes, not characters, and is written low byte first, so a
        /// length of 300 (0x012C) goes out as 2C 01 00 00.
        /// </summary>
        private void WriteToObtaNix(ObtaNixBaseMessage data)
        {
            string output = JsonConvert.SerializeObject(data);
            var bytes = Encoding.UTF8.GetBytes(output);
            var length = bytes.Length;
            var stdout = Console.OpenStandardOutput();
            stdout.WriteByte((byte)((length) & 0xFF));
            stdout.WriteByte((byte)((length >> 8) & 0xFF));
            stdout.WriteByte((byte)((length >> 16) & 0xFF));
            stdout.WriteByte((byte)((length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// An empty base type, so that WriteToObtaNix takes one parameter type while Json.NET
        /// writes the public fields of the runtime subtype.
        /// </summary>
        class ObtaNixBaseMessage
        {
            public ObtaNixBaseMessage() { }
        }

        /// <summary>
        /// Deserialized from stdin frames: url and ports make a setup request, and path with
        /// message makes an outgoing OSC send.
        /// </summary>
        class ObtaNixReceivedMessage : ObtaNixBaseMessage
        {
            public String url;
            public int inPort;
            public int outPort;
            public int proxyPort;

            public String path;
            public String message;

            public ObtaNixReceivedMessage() : base() { }
        }

        /// <summary>
        /// Serialized as path, messages and a fixed eventName of "oscEvent".
        /// </summary>
        class ObteRoEventMessage : ObtaNixBaseMessage
        {
            public String path;
            public String messages;
            public String eventName = "oscEvent";

            public ObteRoEventMessage(String path, String messages) : base()
            {
                this.path = path;
                this.messages = messages;
            }
        }

        /// <summary>
        /// The one-argument constructor leaves data null, which Json.NET writes as null by default.
        /// </summary>
        class ObtaNixStatusMessage : ObtaNixBaseMessage
        {
            public String eventName;
            public String data;

            public ObtaNixStatusMessage(String eventName) : base()
            {
                this.eventName = eventName;
            }

            public ObtaNixStatusMessage(String eventName, String data) : base()
            {
                this.eventName = eventName;
                this.data = data;
            }
        }
    }
}
