using System;
using Brivonix.Utils;

namespace Brivonix.Web
{
    /// <summary>
    /// The events raised while a download runs.
    /// </summary>
    public interface IDownloadEvents
    {
        event EventHandler<WebResponseArgs> Response;
        event EventHandler<DownloadedArgs> DownloadStart;
        event EventHandler<DataCountEventArgs> Progress;
        event EventHandler<AuthErrorArgs> AuthError;
    }

    /// <summary>
    /// Asked for credentials when a server or proxy refuses a download; registered with
    /// DownloaderManager.Register. A handler supplies a login by setting e.Realm.Credential.
    /// </summary>
    public interface IDownloadErrorHandler
    {
        void AuthError(AuthErrorArgs e);
        void ProxyAuthError(AuthErrorArgs e);
    }
}
