/*
 * Bridges the Windows toast notification listener to a parent process that talks over standard
 * input and output, using JSON messages that each carry a 4-byte length prefix. At startup it
 * sends a "version" status message and starts a background task that reads monitoring requests
 * naming the apps and whether text is included. Each request is shown to the user in a topmost
 * dialog on the UI thread. If the user accepts, it replaces the app filter, records the start time
 * and starts a one-shot 40 ms timer. Each tick polls the toasts, forwards new matching ones and
 * restarts the timer itself, so polls never overlap.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EldaLia;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace CalteVik
{
    public partial class App : Application
    {
        /// <summary>
        /// Sent once at startup as the data of the "version" status message.
        /// </summary>
        private const string OBTANIX_VERSION = "3.0";
        private static Logger _log;
        private System.Timers.Timer dispatchingTimer;
        private Task _obtanixReadTask;
        /// <summary>
        /// Only the keys are consulted: display names from the accepted request, where a "*" key
        /// matches every app.
        /// </summary>
        private Dictionary<string, bool> monitoredApps = new Dictionary<string, bool>();
        /// <summary>
        /// An id is recorded before the start-time and app filters run, so a filtered-out
        /// notification is also never looked at again.
        /// </summary>
        private Dictionary<UInt32, bool> processedNotifications = new Dictionary<UInt32, bool>();
        private bool includeText;
        /// <summary>
        /// Toasts created before the user accepted, such as ones already in the action center, are
        /// not forwarded.
        /// </summary>
        private DateTimeOffset monitoringStartTime;

        /// <summary>
        /// WriteToObtaNix takes this common type, and Json.NET serializes the runtime type's public
        /// fields, so each subclass defines the JSON shape.
        /// </summary>
        class ObtaNixBaseMessage
        {
            public ObtaNixBaseMessage() { }
        }
        class ObtaNixReceivedMessage : ObtaNixBaseMessage
        {
            /// <summary>
            /// A comma-separated list of display names, or "*" for all of them; it is split without
            /// trimming, so each name must equal DisplayName exactly.
            /// </summary>
            public string apps;
            public bool includeText;
        }
        class ObtaNixNotificationMessage : ObtaNixBaseMessage
        {
            public ObtaNixNotificationMessage(string app, string package, string title, string body)
            {
                this.app = app;
                this.package = package;
                this.title = title;
                this.body = body;
            }
            /// <summary>
            /// This fixed value lets the reader tell notification messages from status messages.
            /// </summary>
            public string eventName = "notificationsEvent";
            public string title;
            public string body;
            public string app;
            public string package;
        }
        class ObtaNixStatusMessage : ObtaNixBaseMessage
        {
            public ObtaNixStatusMessage (string eventName)
            {
                this.eventName = eventName;
            }
            public ObtaNixStatusMessage(string eventName, string data)
            {
                this.eventName = eventName;
                this.data = data;
            }
            public string eventName;
            public string data;
        }
        

        private async void DispatchingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                var notifications = await UserNotificationListener.Current.GetNotificationsAsync(NotificationKinds.Toast);
                foreach (var notification in notifications)
                {
                    // Notification ids persist across polls, so each toast is forwarded at most
                    // once.
                    if (!processedNotifications.ContainsKey(notification.Id))
                    {
                        processedNotifications.Add(notification.Id, true);
                    } else
                    {
                        continue;
                    }
                    if (notification.CreationTime < monitoringStartTime)
                    {
                        continue;
                    }
                    string app = notification.AppInfo.DisplayInfo.DisplayName;
                    string package = notification.AppInfo.PackageFamilyName;
                    // Matching uses the display name, not the package family name.
                    if (monitoredApps.ContainsKey("*") || monitoredApps.ContainsKey(app))
                    {
                        // Toasts without a ToastGeneric binding are already marked processed, so
                        // they are dropped for good.
                        var binding = notification.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric);
                        if (binding != null)
                        {
                            string title = "";
                            string body = "";
                            if (includeText)
                            {
                                var textElements = binding.GetTextElements();
                                // The first text element is the title and the rest are joined by
                                // newlines; elements "A","B","C" give title "A" and body "B\nC".
                                // With no elements the title is null and the body empty, and with
                                // includeText off both are "".
                                title = textElements.FirstOrDefault()?.Text;
                                body = string.Join("\n", textElements.Skip(1).Select(t => t.Text));
                            }
                            WriteToObtaNix(new ObtaNixNotificationMessage(app, package, title, body));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Monitoring goes on at the next tick.
                _log.Error(ex.Message);
            }
            // AutoReset is off, so this restart is what schedules the next poll, and it also runs
            // after an exception.
            dispatchingTimer.Start();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error(e.Exception.Message);
            // Flushes NLog; Handled stays false, so WPF's default handling of the exception still
            // proceeds.
            LogManager.Shutdown();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            _log = LogManager.GetCurrentClassLogger();

            // The version goes out before any request is read.
            WriteToObtaNix(new ObtaNixStatusMessage("version", OBTANIX_VERSION));

            // Reading blocks on stdin, so it runs off the UI thread and hands dialog and timer
            // work to the Dispatcher.
            _obtanixReadTask = new Task(() => ReadFromObtaNix());
            _obtanixReadTask.Start();
        }

        public void ReadFromObtaNix()
        {
            while (true)
            {
                var stdin = Console.OpenStandardInput();
                var length = new byte[4];
                int read = stdin.Read(length, 0, 4);
                _log.Debug(read);
                // A zero-byte read means the parent closed stdin, so the process ends itself.
                if (read == 0)
                {
                    _log.Info("Exiting due to stdin read of 0");
                    // The streams are closed by ObtaNix, so let's silently quit
                    Dispatcher.Invoke(delegate {
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    });
                    continue;
                }
                // BitConverter uses host byte order, while WriteToObtaNix writes the lowest byte
                // first, so the two agree on little-endian machines.
                int readSize = BitConverter.ToInt32(length, 0);

                byte[] buf = new byte[readSize];
                // Blocks until the whole JSON body has arrived.
                stdin.ReadExactly(buf, 0, readSize);
                string inputJson = Encoding.UTF8.GetString(buf);
                ObtaNixReceivedMessage parsedMessage = JsonConvert.DeserializeObject<ObtaNixReceivedMessage>(inputJson);

                // Invoke is synchronous, so the next request is not read until this dialog closes.
                Dispatcher.Invoke(delegate {

                    string confirmationText;
                    if(parsedMessage.apps == "*")
                    {
                        confirmationText = "ObtaNix would like to monitor all system notifications.";
                    } else
                    {
                        confirmationText = "ObtaNix would like to monitor system notifications from these apps.\n\nApps: " + parsedMessage.apps;
                    }
                    if (parsedMessage.includeText)
                    {
                        confirmationText += "\n\nThe notification text will also be monitored.";
                    } else
                    {
                        confirmationText += "\n\nThe notification text will not be monitored.";
                    }

                    Confirm confirm = new Confirm
                    {
                        ConfirmationText =
                        {
                            Text = confirmationText
                        },
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Topmost = true
                    };
                    var result = confirm.ShowDialog();
                    // ShowDialog returns a nullable bool and only an explicit true counts;
                    // declining keeps the previous filter and timer.
                    if (result == true)
                    {
                        includeText = parsedMessage.includeText;

                        monitoredApps.Clear();
                        foreach (var app in parsedMessage.apps.Split(','))
                        {
                            monitoredApps[app] = true;
                        }

                        this.monitoringStartTime = DateTimeOffset.Now;

                        // A fresh timer is created on each acceptance and fires once after 40 ms.
                        dispatchingTimer = new System.Timers.Timer(40);
                        dispatchingTimer.Elapsed += DispatchingTimer_Elapsed;
                        dispatchingTimer.AutoReset = false;
                        dispatchingTimer.Start();
                    }

                });
            }
        }

        /// <summary>
        /// Framing: a 4-byte length, lowest byte first, then UTF-8 JSON. A 300-byte payload (0x12C)
        /// is prefixed 0x2C, 0x01, 0x00, 0x00.
        /// </summary>
        static void WriteToObtaNix(ObtaNixBaseMessage data)
        {
            string output = JsonConvert.SerializeObject(data);
            byte[] bytes = Encoding.UTF8.GetBytes(output);
            int len = bytes.Length;
            var stdout = Console.OpenStandardOutput();

            stdout.WriteByte((byte)(len & 0xff));
            stdout.WriteByte((byte)((len >> 8) & 0xff));
            stdout.WriteByte((byte)((len >> 16) & 0xff));
            stdout.WriteByte((byte)((len >> 24) & 0xff));
            stdout.Write(bytes, 0, bytes.Length);
        }
    }
}
