using System;
using System.Runtime.InteropServices;

namespace MSIInstaller
{
    /// <summary>
    /// INSTALLUILEVEL: the installer's own user interface.
    /// </summary>
    [Flags]
    public enum InstallUILevel
    {
        None = 2,
        SourceResOnly = 0x100,
    }

    /// <summary>
    /// INSTALLLOGMODE bits: which messages reach an external handler.
    /// </summary>
    [Flags]
    public enum UIMessageFilter : uint
    {
        None = 0,
        /// <summary>
        /// Every kind in UIMessageType, each at bit (kind &gt;&gt; 24).
        /// </summary>
        ExternalUI = 0x0E007FFF,
    }

    /// <summary>
    /// INSTALLLOGMODE bits for MsiEnableLog.
    /// </summary>
    [Flags]
    public enum LogMode : uint
    {
        Verbose = 0x1000,
    }

    /// <summary>
    /// INSTALLLOGATTRIBUTES.
    /// </summary>
    [Flags]
    public enum LogAttrs : uint
    {
        None = 0,
    }

    /// <summary>
    /// INSTALLMESSAGE: the kind of a message, in the top byte of its type.
    /// </summary>
    public enum UIMessageType : uint
    {
        FatalExit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        FilesInUse = 0x05000000,
        ResolveSource = 0x06000000,
        OutOfDiskSpace = 0x07000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
        Initialize = 0x0C000000,
        Terminate = 0x0D000000,
        ShowDialog = 0x0E000000,
        RmFilesInUse = 0x19000000,
        InstallStart = 0x1A000000,
        InstallEnd = 0x1B000000,
    }

    /// <summary>
    /// The message box buttons, in the low nibble of a message's type.
    /// </summary>
    public enum UIMessageButtons : uint
    {
        YesNo = 4,
    }

    /// <summary>
    /// The Windows Installer calls that FetchRuntime makes (msi.dll).
    /// </summary>
    public static class Msi
    {
        public enum ERROR
        {
            SUCCESS = 0,
            /// <summary>
            /// IDNO: the answer No to a message box.
            /// </summary>
            MSGBOX_NO = 7,
            INSTALL_USEREXIT = 1602,
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Auto)]
        public delegate int InstallUIHandler(IntPtr context, UInt32 messageType, string message);

        [DllImport("msi.dll")]
        public static extern InstallUILevel MsiSetInternalUI(InstallUILevel level, ref IntPtr window);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern InstallUIHandler MsiSetExternalUI(InstallUIHandler handler, UIMessageFilter filter, IntPtr context);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern uint MsiEnableLog(LogMode mode, string logFile, LogAttrs attributes);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern uint MsiInstallProduct(string package, string commandLine);
    }
}
