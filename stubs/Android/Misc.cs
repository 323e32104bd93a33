// Stand-in for the Android host's Android.Net, Android.OS and Android.Widget types that
// Evsavel.Android.Common calls, plus a button that a host can read and tap.
using System;
using System.Collections.Generic;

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
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void PutString(string key, string value)
        {
            values[key] = value;
        }

        public void PutBoolean(string key, bool value)
        {
            values[key] = value;
        }

        public void PutStringArray(string key, string[] value)
        {
            values[key] = value;
        }

        public string GetString(string key)
        {
            return values.TryGetValue(key, out var value) ? (string)value : null;
        }

        /// <summary>
        /// Unlike Android, which returns the default for a value of another type, this stub throws
        /// InvalidCastException.
        /// </summary>
        public bool GetBoolean(string key)
        {
            return values.TryGetValue(key, out var value) && (bool)value;
        }

        public string[] GetStringArray(string key)
        {
            return values.TryGetValue(key, out var value) ? (string[])value : null;
        }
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

        /// <summary>
        /// Unlike an Android dialog button, tapping does not dismiss the dialog.
        /// </summary>
        public bool PerformClick()
        {
            click();
            return true;
        }
    }
}
