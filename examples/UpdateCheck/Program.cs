// The update check as an app runs it, with this program playing the Android host.
// Usage: UpdateCheck <update-info URL> <installed version> [label index of the button to tap]
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Evsavel.Android.Common;

const string packageName = "com.evsavel.galmetro";
Application.Context = new Context { PackageName = packageName };
Application.Context.PackageManager.Install(new PackageInfo { PackageName = packageName, VersionName = args[1] });
var activity = new Activity();

var callbackRan = false;
await new UpdateManager(activity, args[0]).CheckUpdateAsync("os=android,device=phone", "GalmeTro", "en", () => callbackRan = true);

var dialog = (AlertDialog)activity.FragmentManager.FindFragmentByTag("update_dialog")?.Dialog;
if (dialog == null)
{
    Console.WriteLine("No dialog was shown.");
}
else
{
    // Label 0 is the negative button, label 1 the positive one.
    var buttons = new[] { dialog.GetButton(DialogButtonType.Negative), dialog.GetButton(DialogButtonType.Positive) };
    Console.WriteLine("Dialog: {0}", dialog.Message);
    for (var i = 0; i < buttons.Length; i++)
    {
        if (buttons[i] != null)
            Console.WriteLine("Button {0}: {1}", i, buttons[i].Text);
    }
    if (args.Length > 2)
    {
        var tapped = buttons[int.Parse(args[2])];
        Console.WriteLine("Tapping: {0}", tapped.Text);
        tapped.PerformClick();
    }
}

foreach (var intent in activity.StartedIntents)
    Console.WriteLine("Started: {0} {1}", intent.Action, intent.Data);
Console.WriteLine("Callback ran: {0}", callbackRan ? "yes" : "no");
