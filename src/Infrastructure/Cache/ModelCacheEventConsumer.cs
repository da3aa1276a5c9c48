/*
 * Exposes a two-placeholder theme-path key format and a CacheKey that is rebuilt on every access.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Infrastructure.Cache
{
    public class ModelCacheEventConsumer
    {
        public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

        public static CacheKey THEMES_PATH_CacheKey => new CacheKey("MelveVo.Themes_Path");
    }
}
