using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Evsavel.Shared.Common;
using System.Threading.Tasks;

namespace Evsavel.Android.Common
{
    public partial class UpdateManager : UpdateManagerBase
    {
        public UpdateManager(Activity currentActivity, string updateInfoUrl) : base(updateInfoUrl)
        {
            _currentActivity = currentActivity;
        }

        protected override Version GetCurrentAppVersion()
        {
            var context = Application.Context;

            string package = context.PackageManager.GetPackageInfo(context.PackageName, PackageInfoFlags.MetaData).VersionName;
            return new Version(package);
        }

        protected override Task ShowDialogAsync(bool forceUpdate, string packageUrl, string text, string[] buttonsLabels, Action onCheckAppUpdate)
        {
            var ft = _currentActivity.FragmentManager.BeginTransaction();
            var updateDialogFragment = new UpdateDialogFragment(packageUrl, forceUpdate, text, buttonsLabels, onCheckAppUpdate);
            updateDialogFragment.Cancelable = false;
            updateDialogFragment.Show(ft, "update_dialog");
            return Task.FromResult(0);
        }
    }
}
