/*
 * Exposes the AppsFlyer developer key as a public compile-time constant.
 */
namespace Evsavel.Shared.Common.Marketing
{
    public static class MarketingConfiguration
    {
        public const string AppsFlyerKey = "YOUR_APPSFLYER_DEV_KEY";
    }
}
