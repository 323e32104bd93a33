/*
 * Carries a web view's start URL and headers, starting with one X-Launcher header, plus a nested
 * two-value Device enum.
 */
using System.Collections.Generic;

namespace Evsavel.Shared
{
    public class WebViewContext
    {
        string startUrl;
        Dictionary<string, string> startHeaders;

        public string StartUrl
        {
            get { return this.startUrl; }
            set { this.startUrl = value; }
        }

        public Dictionary<string, string> StartHeaders
        {
            get { return this.startHeaders; }
            set { this.startHeaders = value; }
        }

        public WebViewContext()
        {
            // Setting StartHeaders later replaces this whole dictionary, which drops X-Launcher
            // unless the caller adds it back.
            this.StartHeaders = new Dictionary<string, string>() { { "X-Launcher", "launcher"} };
        }

        public enum Device
        {
            /// <summary>
            /// android follows implicitly as 1.
            /// </summary>
            iphone = 0,
            android
        }
    }
}
