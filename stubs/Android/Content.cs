// Stand-in for the Android host's Android.Content and Android.Content.PM types: the members that
// Evsavel.Android.Common calls, plus what a host needs to install its package and read the intents.
using System;
using System.Collections.Generic;
using Android.Content.PM;

namespace Android.Content
{
    public class Context
    {
        public string PackageName { get; set; }

        public PackageManager PackageManager { get; } = new PackageManager();
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }
    }

    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(DialogButtonType which)
        {
            Which = which;
        }

        public DialogButtonType Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 128
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }

        public string VersionName { get; set; }
    }

    public class PackageManager
    {
        readonly Dictionary<string, PackageInfo> installed = new Dictionary<string, PackageInfo>();

        /// <summary>Installs a package on this stand-in host; the host calls it, the app doesn't.</summary>
        public void Install(PackageInfo info)
        {
            installed[info.PackageName] = info;
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (!installed.TryGetValue(packageName, out var info))
                throw new NameNotFoundException(packageName);
            return info;
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}
