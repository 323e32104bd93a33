using System;
using Android.App;
using Android.OS;
using Android.Content;
using Uri = Android.Net.Uri;

namespace Evsavel.Android.Common
{
    public partial class UpdateDialogFragment : DialogFragment
    {
        public UpdateDialogFragment(string packageUrl, bool forceUpdate, string text, string[] buttonsLabels, Action onCheckAppUpdate)
        {
            PackageUrl = packageUrl;
            ForceUpdate = forceUpdate;
            OnCheckAppUpdate = onCheckAppUpdate;
            Text = text;
            ButtonsLabels = buttonsLabels;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetMessage(Text)
                   .SetCancelable(false) //cannot be cancelled
                   .SetNegativeButton(ButtonsLabels[0], (s, e) => { this.UpdateApp(s, e); });

            if (!ForceUpdate)
            {
                builder.SetPositiveButton(ButtonsLabels[1], (s, e) => { this.RemindMeLater(s, e); });
            }

            return builder.Create();
        }

        void UpdateApp(object s, DialogClickEventArgs e)
        {
            if (!ForceUpdate && OnCheckAppUpdate != null)
            {
                OnCheckAppUpdate();
            }

            Intent intent = new Intent(Intent.ActionView, Uri.Parse(PackageUrl));
            StartActivity(intent);
        }

        void RemindMeLater(object s, DialogClickEventArgs e)
        {
            if (OnCheckAppUpdate != null)
                OnCheckAppUpdate();
        }
    }
}
