/*
 * Reads the authentication challenge from a web response: the server's scheme, host and port, the
 * challenge scheme and the realm. Credential is the only settable property and is left for the
 * caller to fill.
 */
using System;
using System.Net;

namespace Brivonix.Web
{
    public class AuthSettingsInfo
    {
        public Uri UriPath { get; private set; }
        public string Server { get; private set; }
        public string Realm { get; private set; }
        public string AuthType { get; private set; }
        public NetworkCredential Credential { get; set; }

        public AuthSettingsInfo(WebResponse we)
        {
            var response = we as HttpWebResponse;
            if (response == null)
            {
                // A response that is not HTTP leaves every property null.
                return;
            }

            // Keeps only scheme, host and port, dropping the path and query.
            UriPath = new Uri(response.ResponseUri.GetLeftPart(UriPartial.Authority));
            // Any parse failure is swallowed, leaving whatever properties were set before it.
            try
            {
                Server = response.ResponseUri.Host + ":" + response.ResponseUri.Port;

                // The server challenge header is used first; the proxy challenge header is read
                // only when the response has none.
                var authstr = response.Headers.GetValues("WWW-Authenticate");
                if (authstr == null)
                {
                    authstr = response.Headers.GetValues("Proxy-Authenticate");
                }


                if (authstr != null)
                {
                    foreach (var str in authstr)
                    {
                        // Example: for Basic realm="files" the realm starts at 6, so AuthType is
                        // "Basic"; adding 7 skips realm and its opening quote, reaching 13, and
                        // the closing quote at 18 gives Realm "files".
                        int realmIndex = str.IndexOf("realm=", StringComparison.OrdinalIgnoreCase);
                        if (realmIndex >= 0)
                        {
                            AuthType = str.Substring(0, realmIndex - 1);

                            realmIndex += 7;
                            var indexEnd = str.IndexOf('"', realmIndex);
                            if (indexEnd >= 0)
                            {
                                Realm = str.Substring(realmIndex, indexEnd - realmIndex);
                                break;
                            }
                        }
                    }
                    // Without a quoted realm, the whole first header value becomes the scheme.
                    if (String.IsNullOrEmpty(AuthType))
                    {
                        AuthType = authstr[0];
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
