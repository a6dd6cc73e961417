/*
 * Starts the application, installs global exception logging, and allows only one running instance
 * through a named mutex. It then creates the shared queue and MTP view model, opens and
 * initializes the server database and client database 1, and runs MainForm until it closes. The
 * public static fields are process-wide state shared with the forms. When IsUSBFeatureActive is
 * true, a background worker sets up WMI watchers for USB hub insertion and removal. Their handlers
 * run on WMI threads, rescan devices through the shared mtpMainViewModel, and update the open
 * forms.
 */
using DordaZo;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Models.Api;
using DordaZo.Services;
using MediaDevices;
using MTPControl.ViewModel;
using System.ComponentModel;
using System.Management;


namespace DordaZo
{
    internal static class Program
    {
        public static RegistrationStatus AuthenticationStatusEventHandler = RegistrationStatus.Instance;
        public static Models.Settings_App_Control? ApplicationControl;
        public static Api_LicenceQryResp? ApplicationLicence;
        public static bool AuthRequired = false;
        public static bool AllowFreeLicence = true;
        /// <summary>
        /// Main reads this once, before starting the USB watcher. The watcher starts only if the
        /// value is true at that point.
        /// </summary>
        public static bool IsUSBFeatureActive = false;
        public static AppArchive appArchiveDownloadable = new AppArchive();
        /// <summary>
        /// Created in Main before the databases are opened.
        /// </summary>
        public static QueueTransFileWriter TransFileWriterQueue;
        public static RefFileWatcherServiceHandler RefFileWatcherService = new RefFileWatcherServiceHandler();
        public static RefWorker Refworker = new RefWorker();
        public static bool SitesEnabled = false;

        public static BackgroundWorker backgroundWorker1;
        /// <summary>
        /// Created in Main. DeviceInsertedEvent creates it again if it is null, so the device
        /// handlers share a single instance.
        /// </summary>
        public static MainViewModel mtpMainViewModel;
        public static MediaDevice SelectedDevice;

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Global exception capture
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            bool _isNewInstance;
            // The mutex is requested with initial ownership. If another process already created a
            // mutex with this name, _isNewInstance is false, and Main shows a message and exits
            // before any initialization.
            var mutex = new System.Threading.Mutex(true, "VELVATIXDordaZo", out _isNewInstance);
            if (!_isNewInstance)
            {
                MessageBox.Show("Admin console is already running.");
                return;
            }

            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.

            ApplicationConfiguration.Initialize();
            TransFileWriterQueue = new QueueTransFileWriter();
            mtpMainViewModel = new MainViewModel();

            //LOAD and Initialze databases
            DBUtility.CreateServerDBConnection();
            // Each connection is created before its database is initialized. The client database
            // is always number 1 here.
            DBUtility.CreateClientDBConnection(1);
            DBUtility.InitializeServerDatabase(); //initialize
            DBUtility.InitializeClientDatabase(1);
            // Turns off the WinForms check that throws when a control is touched from a non-UI
            // thread. The device handlers update forms directly from WMI threads.
            Control.CheckForIllegalCrossThreadCalls = false;
            if (IsUSBFeatureActive)
            {
                backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
                backgroundWorker1.DoWork += backgroundWorker1_DoWork;
                // RunWorkerAsync runs DoWork on a thread-pool thread, so Main goes on to start the
                // UI without waiting.
                backgroundWorker1.RunWorkerAsync();
            }

            // Run form for USB device connected main form
            Control.CheckForIllegalCrossThreadCalls = false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Main form startup exception instead of crashing silently
            try
            {
                // Application.Run blocks until MainForm closes. An exception that escapes it is
                // written out by HandleException rather than ending the process without a record.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                HandleException(ex, "Main (catch)");
            }
            // Keeps the mutex referenced until Main returns, so garbage collection cannot release
            // it while the form is running.
            GC.KeepAlive(mutex);
        }

        /// <summary>
        /// Uses three independent try blocks, so a failure in the file log, the debugger break or
        /// Utility.LogError never stops the others or throws back to the caller.
        /// </summary>
        private static void HandleException(Exception ex, string source)
        {
            // Essential unhandled exception logging into local log directory
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(logDir);

                // Each call writes a new file named with the time down to milliseconds
                // (yyyyMMdd_HHmmss_fff). The false argument overwrites rather than appends if the
                // name already exists.
                using var sw = new StreamWriter(
                    Path.Combine(logDir, $"Unhandled_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log"),
                    false);

                sw.WriteLine($"Time: {DateTime.Now:u}");
                sw.WriteLine($"Source: {source}");
                sw.WriteLine($"Exception Type: {ex.GetType().FullName}");
                sw.WriteLine($"Message: {ex.Message}");
                sw.WriteLine("StackTrace:");
                sw.WriteLine(ex.StackTrace);

                if (ex.InnerException != null)
                {
                    sw.WriteLine();
                    sw.WriteLine("Inner Exception:");
                    // Writing the exception object itself writes its ToString, which includes
                    // type, message and stack trace.
                    sw.WriteLine(ex.InnerException);
                }
            }
            catch
            {
                // Ignore any logging failure
            }

            // Break into the debugger if one is attached
            try
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
            }
            catch { }

            // Also call your corresponding logging function
            try
            {
                Utility.LogError(ex);
            }
            catch
            {
                // Again ignore any logging failure
            }
        }

        private static void backgroundWorker1_DoWork(object? sender, DoWorkEventArgs e)
        {

            // WITHIN 2 makes WMI poll every 2 seconds, so insertions and removals are reported up
            // to about 2 seconds late.
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 " +
                                                                                                 "WHERE TargetInstance ISA 'Win32_USBHub'"));
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            insertWatcher.Start();
            //To reflect the deleted USB device.
            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 " +
                                                                                                 "WHERE TargetInstance ISA 'Win32_USBHub'"));
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();
            // Sleeping for 20,000,000 ms (about 5.6 hours) keeps DoWork and its local watchers
            // alive for that long.
            Thread.Sleep(20000000);
        }
        /// <summary>
        /// To capture device insertion event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            // Prints every property of the new USB hub instance to the console, writing "null" for
            // unset values.
            foreach (PropertyData pd in ((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties)
            {
                if (pd.Value != null)
                {
                    Console.WriteLine("Device Property: " + pd.Name + " = " + pd.Value.ToString());

                }
                else
                {
                    Console.WriteLine("Device Property: " + pd.Name + " = null");
                }

            }
            // Use MTP ViewModel to properly detect and connect to devices
            if (mtpMainViewModel != null)
            {
                try
                {
                    // Disconnect from any previously connected device first
                    if (mtpMainViewModel.SelectedDevice != null && mtpMainViewModel.SelectedDevice.IsConnected)
                    {
                        mtpMainViewModel.SelectedDevice.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error disconnecting device: {ex.Message}");
                }
            }
            else
            {
                mtpMainViewModel = new MainViewModel();
            }

            // Start connection in a windows forms manner 
            try
            {
                // UsbChanged is called first, and the log line below then reads DevicesNames from
                // the same view model.
                mtpMainViewModel.UsbChanged();
                // An open USBDataSyncForm is reset and nothing else is shown. Otherwise MainForm
                // logs the insertion and ShowUSBDeviceForm runs on a new thread, so the WMI
                // handler does not wait for it.
                var USBFormOpened = Application.OpenForms.OfType<USBDataSyncForm>().FirstOrDefault();
                if (USBFormOpened != null)
                {
                    USBFormOpened.resetDevices();
                    return;
                }
                else
                {
                    MainForm form1 = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (form1 != null)
                    {
                        form1.MsgLogger("USB device inserted, current connected [" + mtpMainViewModel.DevicesNames + "]");
                    }
                    Thread thread = new Thread(() =>
                    {
                        form1.ShowUSBDeviceForm(form1);
                    });
                    // Start the thread
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Utility.Log("DeviceInsertedEvent Error:");
                Utility.LogError(ex);
                Console.WriteLine($"Error in DeviceInsertedEvent: {ex.Message}");
            }
        }
        /// <summary>
        /// To capture device removed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            // Prints the properties of the removed hub. A null value simply appears as an empty
            // string after " = ".
            foreach (PropertyData pd in ((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties)
            {
                System.Console.WriteLine(pd.Name + " = " + pd.Value);
            }

            try
            {
                // With no view model there is no device list to update, so the removal is ignored.
                if (mtpMainViewModel == null) return;
                // Proactively disconnect from SDK if connected
                if (mtpMainViewModel.SelectedDevice != null && mtpMainViewModel.SelectedDevice.IsConnected)
                {
                    mtpMainViewModel.SelectedDevice.Disconnect();
                    System.Threading.Thread.Sleep(100); // Give SDK time to cleanup
                }

                // Update device list
                mtpMainViewModel.UsbChanged();

                // Both MainForm calls are made only if a MainForm is open.
                MainForm form1 = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (form1 != null)
                {
                    form1.MsgLogger("USB device removed, current connected [" + mtpMainViewModel.DevicesNames + "]");
                    form1.RefreshUSBDevices();
                }
            }
            catch (Exception ex)
            {
                Utility.Log("DeviceRemovedEvent Error:");
                Utility.LogError(ex);
                Console.WriteLine($"Error in DeviceRemovedEvent: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles unhandled exceptions on the UI thread. With this handler attached, WinForms logs
        /// the exception and keeps running instead of showing its error dialog.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Utility.LogError(e.Exception);
        }

        /// <summary>
        /// Handles exceptions from any thread. The runtime still ends the process after this
        /// handler has logged the exception.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Utility.LogError((Exception)e.ExceptionObject);
        }
    }
}
