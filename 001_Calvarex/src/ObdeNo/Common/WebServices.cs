using System;
using System.Net;

namespace Calvarex.ObdeNo.Common
{
    public class WebServices
    {
        public class LoginCheckResponseEventArgs : EventArgs
        {
            public LoginCheckResponseEventArgs(bool response)
            {
                IsLoginOK = response;
            }

            public bool IsLoginOK { get; set; }
        }

        // Declaration for delagate for LoginCheckResponseReceived event
        public delegate void LoginCheckResponseEventHandler(object sender, LoginCheckResponseEventArgs args);

        /// <summary>
        /// Raised with the result of the login check: true if the server accepted
        /// the username and password, false otherwise.
        /// </summary>
        public event LoginCheckResponseEventHandler ResponseReceived;
        public WebServices()
        {
        }

        /// <summary>
        /// Only starts the request; the result always arrives through ResponseReceived, either from
        /// the completion handler or, if the start throws a WebException, right here with false.
        /// </summary>
        public void LoginCheck(String username, String password, bool testServer)
        {
            WebClient wc = new WebClient();
            wc.Credentials = new NetworkCredential(username, password);
            String hostAddress = Calvarex.Common.REST.RestApi.BaseUrl(testServer);
            // The test flag only swaps the host (www or test, unless the settings name others);
            // path and scheme stay the same for both servers.
            String url = hostAddress + "login_check/";

            wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler(wc_DownloadStringCompleted);
            try
            {
                wc.DownloadStringAsync(new Uri(url));
            }
            catch(WebException)
            {
                if(ResponseReceived != null)
                {
                    ResponseReceived(this, new LoginCheckResponseEventArgs(false));
                }
            }
        }

        void wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if(ResponseReceived != null)
            {
                // Any transport or HTTP error, including a rejected credential, is reported as a
                // failed login; the response body is ignored.
                ResponseReceived(this, new LoginCheckResponseEventArgs(e.Error == null));
            }
        }
    }
}
