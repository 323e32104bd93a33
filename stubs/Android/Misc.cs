// Stand-in for the Android host's Android.Net, Android.OS and Android.Widget types that
// Evsavel.Android.Common calls, plus a button that a host can read and tap.
using System;

namespace Android.Net
{
    public class Uri
    {
        readonly string uriString;

        Uri(string uriString)
        {
            this.uriString = uriString;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return uriString;
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Widget
{
    public class Button
    {
        readonly Action click;

        internal Button(string text, Action click)
        {
            Text = text;
            this.click = click;
        }

        public string Text { get; }

        public bool PerformClick()
        {
            click();
            return true;
        }
    }
}
