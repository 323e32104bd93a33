/*
 * Runs UpdateManager end to end against a local UpdateInfoServer that serves fixed update-info
 * JSON. Each test then finds the dialog that the stub fragment manager holds, checks its text and
 * buttons, taps them, and counts callbacks and started intents. The cases cover an optional
 * update, a forced or emergency one, a recreated dialog, no update, and an unreachable or failing
 * server.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Evsavel.Android.Common;
using Xunit;

// Application.Context is static: these tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evsavel.Tests
{
    public class UpdateCheckTests
    {
        const string PackageName = "com.evsavel.galmetro";
        const string StoreUrl = "market://details?id=com.evsavel.galmetro";
        const string SiteUrl = "https://m.example.org/";

        /// <summary>
        /// xUnit makes a new instance for each test, so this count starts at zero every time.
        /// </summary>
        int callbacks;
        Activity activity;

        /// <summary>
        /// updateType goes into the JSON as a bare number. In the tests below, 1 is optional, 2 is
        /// forced and 0 is no update, while 0 with emergency gives a forced dialog that opens the
        /// site URL.
        /// </summary>
        static string Json(int updateType, bool emergency)
        {
            return "{\"MobileSiteUrl\":\"" + SiteUrl + "\",\"LastVersionUrl\":\"" + StoreUrl + "\"," +
                   "\"CurrentVersion\":{\"UpdateType\":" + updateType + ",\"IsEmergency\":" + (emergency ? "true" : "false") + "," +
                   "\"TextEmergency\":\"%application% is down\",\"TextUpdate\":\"Update %application% now\"," +
                   "\"Btn\":[\"Update\",\"Later\"]}}";
        }

        /// <summary>
        /// Resets the static context and installs version 1.2.3 before each check. The ?. gives
        /// null when no fragment was shown under "update_dialog".
        /// </summary>
        async Task<AlertDialog> CheckAsync(string url, string context = "a=1,b=2")
        {
            Application.Context = new Context { PackageName = PackageName };
            Application.Context.PackageManager.Install(new PackageInfo { PackageName = PackageName, VersionName = "1.2.3" });
            activity = new Activity();
            await new UpdateManager(activity, url).CheckUpdateAsync(context, "GalmeTro", "en", () => callbacks++);
            return (AlertDialog)activity.FragmentManager.FindFragmentByTag("update_dialog")?.Dialog;
        }

        void AssertOpened(string url)
        {
            var intent = Assert.Single(activity.StartedIntents);
            Assert.Equal(Intent.ActionView, intent.Action);
            Assert.Equal(url, intent.Data.ToString());
        }

        [Fact]
        public async Task OptionalUpdate_ShowsTwoButtons_LaterRunsCallback_UpdateRunsCallbackAndOpensStore()
        {
            // Disposing the server at the end of the test closes its listener.
            using var server = new UpdateInfoServer(200, Json(1, false));
            var dialog = await CheckAsync(server.Url);

            // The "%application%" placeholder in TextUpdate is replaced by the app name passed to
            // CheckUpdateAsync.
            Assert.Equal("Update GalmeTro now", dialog.Message);
            Assert.False(dialog.IsCancelable);
            Assert.Equal("Update", dialog.GetButton(DialogButtonType.Negative).Text);
            Assert.Equal("Later", dialog.GetButton(DialogButtonType.Positive).Text);
            // Showing the dialog alone does not run the callback.
            Assert.Equal(0, callbacks);

            dialog.GetButton(DialogButtonType.Positive).PerformClick();
            Assert.Equal(1, callbacks);
            // Later runs the callback but opens nothing.
            Assert.Empty(activity.StartedIntents);

            dialog.GetButton(DialogButtonType.Negative).PerformClick();
            // Update runs the callback as well, so the count reaches 2 before the store opens.
            Assert.Equal(2, callbacks);
            AssertOpened(StoreUrl);
        }

        [Fact]
        public async Task RecreatedDialog_KeepsItsTextButtonsAndStoreUrl()
        {
            using var server = new UpdateInfoServer(200, Json(1, false));
            await CheckAsync(server.Url);
            // The recreated fragment gets its settings from the saved bundle. The callback is not
            // saved, so only the text, the labels and the URL are checked.
            activity.Recreate();
            var dialog = (AlertDialog)activity.FragmentManager.FindFragmentByTag("update_dialog").Dialog;

            Assert.Equal("Update GalmeTro now", dialog.Message);
            Assert.Equal("Later", dialog.GetButton(DialogButtonType.Positive).Text);
            dialog.GetButton(DialogButtonType.Negative).PerformClick();
            AssertOpened(StoreUrl);
        }

        [Theory]
        [InlineData(2, false, "Update GalmeTro now", StoreUrl)]
        [InlineData(0, true, "GalmeTro is down", SiteUrl)]
        public async Task ForcedUpdate_ShowsOneButton_ThatOpensItsUrlWithoutCallback(int updateType, bool emergency, string text, string url)
        {
            using var server = new UpdateInfoServer(200, Json(updateType, emergency));
            var dialog = await CheckAsync(server.Url);

            Assert.Equal(text, dialog.Message);
            // A forced dialog has no positive button at all.
            Assert.Null(dialog.GetButton(DialogButtonType.Positive));
            dialog.GetButton(DialogButtonType.Negative).PerformClick();

            // Neither case runs the callback, even after the tap.
            Assert.Equal(0, callbacks);
            AssertOpened(url);
        }

        [Fact]
        public async Task NoUpdate_AsksWithVersionLangAndContext_ShowsNoDialog_RunsCallbackOnce()
        {
            using var server = new UpdateInfoServer(200, Json(0, false));
            var dialog = await CheckAsync(server.Url);

            // The expected query is the version, then the language, then each comma-separated pair
            // from the context string joined by "&": "a=1,b=2" becomes "&a=1&b=2".
            Assert.Equal(server.Url + "?version=1.2.3&lang=en&a=1&b=2", server.RequestUrl);
            Assert.Null(dialog);
            Assert.Equal(1, callbacks);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task UpdateInfoUnavailable_ShowsNoDialog_RunsCallbackOnce(bool listening)
        {
            using var server = new UpdateInfoServer(500, "error");
            // When listening is false, the request goes to a port that FreePort has just released,
            // so nothing answers it.
            var url = listening ? server.Url : "http://127.0.0.1:" + UpdateInfoServer.FreePort() + "/";
            var dialog = await CheckAsync(url);

            Assert.Null(dialog);
            Assert.Equal(1, callbacks);
        }
    }
}
