/*
 * Plugin entry point. The constructor routes Serilog output to the host log, loads the config,
 * creates the payment client and both view controllers, and then registers the payment processor.
 * Dispose removes that registration.
 */
using System;
using Clients.NewPay;
using Plugin.Extension;
using Resto.Front.Api;
using Serilog;

namespace Plugin.NewPay
{
    [PluginLicenseModuleId(Consts.PluginLicenseModuleId)]
    public sealed class NewPayPlugin : IFrontPlugin
    {
        private readonly IDisposable _paymentSystemRegistration;

        public NewPayPlugin()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            PluginContext.NewPayConfig = NewPayConfig.Load();
            PluginContext.PaymentClient = new NewPayClient(PluginContext.NewPayConfig.Address);
            PluginContext.ViewController = new ViewController();
            PluginContext.ViewControllerSecond = new ViewController();
            // Runs last, so PluginContext is filled before the host can call Pay. A config failure
            // throws before this line.
            _paymentSystemRegistration = PluginContext.Operations.RegisterPaymentSystem(new NewPayPaymentProcessor());
        }

        public void Dispose()
        {
            _paymentSystemRegistration.Dispose();
        }
    }
}
