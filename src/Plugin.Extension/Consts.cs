/*
 * Compile-time constants for the plugin: a license module number, error-reporting and log-shipping
 * endpoints, release identifiers, project and plugin names, a user PIN, and the key and display
 * name of each of two payment types.
 */
namespace Plugin.Extension
{
    public static class Consts
    {
        public const int PluginLicenseModuleId = 21016318;
        public const string SentryDsn = "https://SENTRY_KEY_PLACEHOLDER@sentry.example/38";
        public const string ElkUrl = "https://crm4rest.elk.example";
        
        /// <summary>
        /// Because these are const, their values are copied into every assembly compiled against
        /// them, so changing one means rebuilding those callers too.
        /// </summary>
        public const string ReleaseVersion = "0.8.13.4";
        public const string ReleaseType = "dev";
        
        public const string ProjectName = "iiko-fps";
        public const string SourceName = "plugin";
        public const string PluginName = "FpsPlugin";
        
        public const string IikoUserPin = "PIN_PLACEHOLDER";
        public const string NewPayTypeKey = "new_pay_key";
        public const string NewPayTypeName = "NewPay";
        public const string NewPayOfflineTypeKey = "new_pay_offline_key";
        public const string NewPayOfflineTypeName = "NewPayOffline";
    }
}
