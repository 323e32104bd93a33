/*
 * Asks a remote update service whether the running app version should be updated and, if so, has a
 * platform subclass show a dialog. CheckUpdateAsync reads the version from GetCurrentAppVersion,
 * fetches the JSON reply through DownloadUpdateInfo, then works out the mandatory flag, target URL
 * and text before it calls ShowDialogAsync. Whenever no dialog is shown, the caller's callback
 * runs directly instead.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin;

namespace Evsavel.Shared.Common
{

    public class UpdateInfo
    {
        public string MobileSiteUrl { get; set; }
        public string LastVersionUrl { get; set; }
        public AppVersion CurrentVersion { get; set; }
    }

    public class AppVersion
    {
        public UpdateType UpdateType { get; set; }
        public bool IsEmergency { get; set; }
        public string TextEmergency { get; set; }
        public string TextUpdate { get; set; }
        public System.Collections.Generic.List<string> Btn { get; set; }
    }

    public enum UpdateType
    {
        /// <summary>
        /// Zero is the default value, so a reply that sets no update type deserializes to None.
        /// </summary>
        None = 0,
        NotMandatory,
        Mandatory
    }

    public abstract class UpdateManagerBase
	{
        readonly string UpdateInfoUrl;

        protected UpdateManagerBase(string updateInfoUrl)
        {
            UpdateInfoUrl = updateInfoUrl;
        }

        protected async Task<UpdateInfo> DownloadUpdateInfo(string version, string context, string lang)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // Commas in context become query separators, so version 1.2, lang fr and
                    // context a=1,b=2 give ?version=1.2&lang=fr&a=1&b=2.
                    var url = string.Format("{0}?version={1}&lang={2}&{3}", UpdateInfoUrl, version, lang, context.Replace(",", "&"));
                    var json = await httpClient.GetStringAsync(url);
                    return JsonConvert.DeserializeObject<UpdateInfo>(json);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a network error or malformed JSON, is reported and returned
                // as null, and the caller treats null as no update.
                Insights.Report(ex);
                return null;
            }
        }

        protected abstract Task ShowDialogAsync(bool mandatory, string location, string text, string[] buttonsLabels, Action onCheckAppUpdate);

        /// <summary>
        /// A null result skips the request and runs the callback at once.
        /// </summary>
        protected abstract Version GetCurrentAppVersion();

        public async Task CheckUpdateAsync(string context, string applicationName, string lang, Action onCheckAppUpdate)
        {
            var version = GetCurrentAppVersion();
            if (version != null)
            {
                var updateInfo = await DownloadUpdateInfo(version.ToString(), context, lang);
                // A dialog appears only when an update type is set or the emergency flag is on.
                if (updateInfo != null && updateInfo.CurrentVersion != null && (updateInfo.CurrentVersion.UpdateType != UpdateType.None || updateInfo.CurrentVersion.IsEmergency))
                {
                    // Emergency overrides the type, so NotMandatory with IsEmergency yields a
                    // mandatory dialog that points to MobileSiteUrl and shows TextEmergency.
                    var mandatory = updateInfo.CurrentVersion.UpdateType == UpdateType.Mandatory || updateInfo.CurrentVersion.IsEmergency;
                    var location = updateInfo.CurrentVersion.IsEmergency ? updateInfo.MobileSiteUrl : updateInfo.LastVersionUrl;
                    var text = updateInfo.CurrentVersion.IsEmergency ? updateInfo.CurrentVersion.TextEmergency : updateInfo.CurrentVersion.TextUpdate;
                    if (text != null)
                    {
                        text = text.Replace("%application%", applicationName);
                    }

                    // The callback is passed to the dialog here instead of being invoked.
                    await ShowDialogAsync(mandatory, location, text, updateInfo.CurrentVersion.Btn.ToArray(), onCheckAppUpdate);
                }
                else
                {
                    if (onCheckAppUpdate != null)
                        onCheckAppUpdate();
                }
            }
            else
            {
                if (onCheckAppUpdate != null)
                    onCheckAppUpdate();
            }
        }
    }
}
