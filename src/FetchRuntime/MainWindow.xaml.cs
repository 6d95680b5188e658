/*
 * Downloads an installer package, shows its progress, then installs it through Windows Installer
 * with a custom UI callback. Loaded starts the download. RequestComplete runs the package
 * synchronously, and MSIInstallerUI turns installer messages into Description and progress
 * updates. Result holds the installer's return code and becomes the process exit code when the
 * window closes. The bound properties are set from background threads, so each setter raises its
 * change notification through the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Resources;
using System.IO;
using Brivonix.Utils;
using Brivonix.Web;
using MSIInstaller;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using Msi = MSIInstaller.Msi;

namespace FetchRuntime
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Held in a field so the delegate passed to native code stays reachable while the
        /// installer may call it.
        /// </summary>
        Msi.InstallUIHandler msiUI_;
        ResourceManager defaultStrings_;
        ResourceManager localeStrings_;

        public int Result { get; set; }

        string message_, description_;
        int progressMax_, progressVal_;

        public string Message
        {
            get { return message_; }
            set
            {
                message_ = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Message"));
                    }
                }));
            }
        }
        public string Description
        {
            get { return description_; }
            set
            {
                description_ = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Description"));
                    }
                }));
            }
        }

        public int ProgressMax
        {
            get { return progressMax_; }
            set
            {
                progressMax_ = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ProgressMax"));
                    }
                }));
            }
        }
        public int ProgressVal
        {
            get { return progressVal_; }
            set
            {
                progressVal_ = value;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ProgressVal"));
                    }
                }));
            }
        }

        public MainWindow()
        {
            var baseName = "FetchRuntime.strings";
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            defaultStrings_ = new ResourceManager(baseName, Assembly.GetExecutingAssembly());
            // Resolves culture-specific strings, for example FetchRuntime.strings.fr for a French
            // UI.
            localeStrings_ = new ResourceManager(baseName + "." + language, Assembly.GetExecutingAssembly());

            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closed += new EventHandler(MainWindow_Closed);

            InitializeComponent();
        }

        /// <summary>
        /// Tries the culture strings first. If that resource set is missing, the culture manager is
        /// dropped for all later calls and the default strings are used.
        /// </summary>
        public string GetString(string name)
        {
            try
            {
                if (localeStrings_ != null)
                {
                    return localeStrings_.GetString(name);
                }
            }
            catch(MissingManifestResourceException)
            {
                localeStrings_ = null;
            }

            return defaultStrings_.GetString(name);
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
            // Starts as the user-exit code, so closing the window before the install finishes
            // reports cancellation.
            Result = (int)Msi.ERROR.INSTALL_USEREXIT;

            Message = GetString("Connecting");
            ProgressMax = 1;
            ProgressVal = 0;

            u_button.Content = GetString("Cancel");
            u_button.IsCancel = true;

            var req = Request.Init();
            req.DownloadStart += new EventHandler<DownloadedArgs>(Download_Start);
            req.Progress += new EventHandler<DataCountEventArgs>(Download_Progress);
            // The continuation may run off the UI thread, so RequestComplete changes controls only
            // through the dispatcher.
            req.Run().ContinueWith(RequestComplete);
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            App.Current.Shutdown(Result);
        }

        void Button_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Download_Start(object sender, DownloadedArgs e)
        {
            // Progress is counted in bytes against the response's content length.
            ProgressMax = (int)e.ContentLength;
            Message = GetString("Downloading");
        }

        void Download_Progress(object sender, DataCountEventArgs e)
        {
            ProgressVal += e.ByteCount;
        }

        /// <summary>
        /// Installs when a downloaded file exists. A cancelled or otherwise unfinished download
        /// closes the window, and a fault or missing file shows its message with an OK button.
        /// </summary>
        void RequestComplete(System.Threading.Tasks.Task<DownloadedArgs> t)
        {
            if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                if (!String.IsNullOrEmpty(t.Result.LocalFile) && File.Exists(t.Result.LocalFile))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Disabled during the install so the window cannot be closed midway.
                        u_button.IsEnabled = false;
                    }));

                    Message = GetString("Installing");

                    var logFile = Path.Combine(Path.GetTempPath(), "corvalo", "msi_runtime_install.log");

                    Log.Add("Running MSI, logging to " + logFile);

                    IntPtr ownerWindow = IntPtr.Zero;
                    // Turns off the installer's own UI except source resolution, and keeps the old
                    // level so it can be restored afterwards.
                    InstallUILevel previousLevel = Msi.MsiSetInternalUI(InstallUILevel.None | InstallUILevel.SourceResOnly, ref ownerWindow);

                    msiUI_ = MSIInstallerUI;
                    Msi.InstallUIHandler previousUI = Msi.MsiSetExternalUI(msiUI_, UIMessageFilter.ExternalUI, IntPtr.Zero);
                    Msi.MsiEnableLog(LogMode.Verbose, logFile, LogAttrs.None);
                    // Blocks this thread until the install ends. The return code becomes Result.
                    Result = (int)Msi.MsiInstallProduct(t.Result.LocalFile, null);
                    if (previousUI != null)
                    {
                        Msi.MsiSetExternalUI(previousUI, UIMessageFilter.None, IntPtr.Zero);
                        msiUI_ = null;
                    }
                    Msi.MsiSetInternalUI(previousLevel, ref ownerWindow);

                    if (Result == (int)Msi.ERROR.SUCCESS)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Close();
                        }));
                    }
                    else
                    {
                        // Win32Exception supplies the system text for the installer's error code.
                        Message = new Win32Exception(Result).Message;
                        ChangeButtonToOK();
                    }
                }
                else
                {
                    Description = new FileNotFoundException().Message;
                    ChangeButtonToOK();
                }
            }
            else if (t.IsCanceled)
            {
                // A cancelled download closes the window and leaves Result at the user-exit code.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }));
            }
            else if (t.IsFaulted)
            {
                // Shows the innermost exception's message instead of the AggregateException
                // wrapper.
                Description = t.Exception.Flatten().GetBaseException().Message;
                ChangeButtonToOK();
            }
            else 
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }));
            }
        }

        void ChangeButtonToOK()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                u_button.IsEnabled = true;
                u_button.IsDefault = true;
                u_button.IsCancel = false;
                u_button.Content = GetString("OK");
            }));
        }

        /// <summary>
        /// The top byte of messageType selects the message type and the low four bits select the
        /// buttons. For example, 0x03000004 gives type 0x03000000 and buttons 4. Returning 1 marks
        /// a message as handled, and 0 leaves it to the installer. Exceptions are logged and return
        /// 0, so none escape into native code.
        /// </summary>
        int MSIInstallerUI(IntPtr context, UInt32 messageType, string message)
        {
            UIMessageType type = (UIMessageType)(messageType & 0xff000000);
            UIMessageButtons buttons = (UIMessageButtons)(messageType & 0xf);
            try
            {
                switch (type)
                {
                    case UIMessageType.ActionData:
                        return 1;
                    case UIMessageType.ActionStart:
                        // Keeps the text after the last dot, for example " Copying new files" from
                        // "InstallFiles. Copying new files". With no dot, the whole message is
                        // kept.
                        message = message.Substring(message.LastIndexOf(".") + 1);
                        if (!String.IsNullOrWhiteSpace(message))
                        {
                            Description = message;
                        }
                        return 1;
                    case UIMessageType.CommonData:
                        return 1;
                    case UIMessageType.Error:
                        Description = message;
                        return 1;
                    case UIMessageType.FatalExit:
                        return 1;
                    case UIMessageType.FilesInUse:
                        return 0;
                    case UIMessageType.Info:
                        return 1;
                    case UIMessageType.Initialize:
                        return 1;
                    case UIMessageType.InstallEnd:
                        return 1;
                    case UIMessageType.InstallStart:
                        return 1;
                    case UIMessageType.OutOfDiskSpace:
                        return 0;
                    case UIMessageType.Progress:
                        ParseProgressMessage(message);
                        return 1;
                    case UIMessageType.ResolveSource:
                        return 0;
                    case UIMessageType.RmFilesInUse:
                        return 0;
                    case UIMessageType.ShowDialog:
                        return 1;
                    case UIMessageType.Terminate:
                        return 0;
                    case UIMessageType.User:
                        // Restart prompts are answered No, so the install never triggers a reboot
                        // from this window.
                        if(message.Contains("restart") && buttons == UIMessageButtons.YesNo)
                        {
                            return (int)Msi.ERROR.MSGBOX_NO;
                        }
                        return 1;
                    case UIMessageType.Warning:
                        return 1;
                    default:
                        return 0;
                }
            }
            catch (Exception e)
            {
                Log.Add(e);
                return 0;
            }
        }

        /// <summary>
        /// Collects up to four "n: value " fields in order. More than four matches abandon the
        /// message, and missing fields stay 0. A value must be followed by whitespace to match.
        /// </summary>
        void ParseProgressMessage(string message)
        {
            int[] data = new int[4];
            Regex r = new Regex(@"(\d):\s(\d+)\s");
            int index = 0;
            foreach (Match m in r.Matches(message))
            {
                if (index >= data.Length)
                {
                    return;
                }
                int field;
                int.TryParse(m.Groups[2].Value, out field);
                data[index] = field;
                index++;
            }
            switch (data[0])
            {
                case 0:
                    int total = data[1];
                    // Type 0 resets the bar to a new total. A zero direction field starts from
                    // empty; otherwise the bar starts full.
                    bool down = data[2] == 0;

                    ProgressMax = total;
                    if (down)
                    {
                        ProgressVal = 0;
                        break;

                    }
                    ProgressVal = total;
                    break;
                case 1:
                    break;
                case 2:
                    // Type 2 advances by the given amount, and type 3 extends the total.
                    ProgressVal += data[1];
                    break;
                case 3:
                    ProgressMax += data[1];
                    break;
                default:
                    break;
            }

        }
    }
}
