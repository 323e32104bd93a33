/*
 * Android side of the update check built on UpdateManagerBase: the tests show the installed
 * version read here sent as the version query value, and ShowDialogAsync presents a result that
 * needs the user. The activity passed to the constructor owns the fragment manager that gets the
 * dialog.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Evsavel.Android.Common;
using Evsavel.Shared.Common;
using System.Threading.Tasks;

namespace Evsavel.Android.Common
{
    public partial class UpdateManager : UpdateManagerBase
    {
        readonly Activity _currentActivity;

        public UpdateManager(Activity currentActivity, string updateInfoUrl)
            : base(updateInfoUrl)
        {
            _currentActivity = currentActivity;
        }

        protected override Version GetCurrentAppVersion()
        {
            Context context = Application.Context;
            // A package that is not installed throws NameNotFoundException.
            PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, PackageInfoFlags.MetaData);
            // Version parsing throws on a name such as "1.2.3-beta" or a single number.
            return new Version(info.VersionName);
        }

        protected override Task ShowDialogAsync(bool forceUpdate, string packageUrl, string text, string[] buttonsLabels, Action onCheckAppUpdate)
        {
            FragmentTransaction transaction = _currentActivity.FragmentManager.BeginTransaction();

            UpdateDialogFragment dialog = new UpdateDialogFragment(packageUrl, forceUpdate, text, buttonsLabels, onCheckAppUpdate);
            dialog.Cancelable = false;
            // Hosts and tests find the dialog again under the tag "update_dialog".
            dialog.Show(transaction, "update_dialog");
            // Completes once the dialog is shown, not when a button is tapped.
            return Task.FromResult(0);
        }
    }
}
