/*
 * Static holder shared by the plugin's parts. NewPayPlugin's constructor fills the settable
 * properties, and Operations passes through to the host API's own context.
 */
using Clients.NewPay;
using Resto.Front.Api;

namespace Plugin.NewPay
{
    public static class PluginContext
    {
        public static NewPayConfig NewPayConfig { get; set; }
        public static NewPayClient PaymentClient { get; set; }
        public static ViewController ViewController { get; set; }
        public static ViewController ViewControllerSecond { get; set; }
        public static IOperationService Operations => Resto.Front.Api.PluginContext.Operations;
    }
}
