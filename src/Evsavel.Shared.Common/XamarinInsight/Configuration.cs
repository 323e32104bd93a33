/*
 * Holds Insights API keys as compile-time constants: one default production key and, under Iphone,
 * a separate production key for each of six named apps.
 */
namespace Evsavel.Shared.Common.XamarinInsight {
    public static class Configuration {

        public const string ProdDefaultKey = "<INSIGHTS_API_KEY>";

        public static class Iphone {

			public const string ProdKeyForEvsavelSport = "<INSIGHTS_API_KEY>";
			public const string ProdKeyForEvsavelFrTurf = "<INSIGHTS_API_KEY>";
			public const string ProdKeyForEvsavelCasino = "<INSIGHTS_API_KEY>";
			public const string ProdKeyForQuaretorCom = "<INSIGHTS_API_KEY>";
			public const string ProdKeyForOblavikSport = "<INSIGHTS_API_KEY>";
			public const string ProdKeyForGalmeTro = "<INSIGHTS_API_KEY>";

        }
    }
}
