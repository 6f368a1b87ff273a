// Short example that does iikoFront's part (the host program, not rebuilt): loads NewPayPlugin behind the licence check, whose server stand-in refuses every module, and pays an order with NewPay.
using System;
using System.Collections.Generic;
using System.Reflection;
using Plugin.NewPay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;

namespace IikoFront
{
    public static class Program
    {
        public static void Main()
        {
            var moduleId = typeof(NewPayPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            if (!LicenseServer.IsModuleLicensed(moduleId))
            {
                Console.WriteLine($"Модуль {moduleId} не лицензирован: плагин не загружен");
                return;
            }

            var host = new Host();
            Resto.Front.Api.PluginContext.Log = host;
            Resto.Front.Api.PluginContext.Operations = host;
            using (new NewPayPlugin())
            {
                var order = new Order
                {
                    Number = 1,
                    OpenTime = DateTime.Now,
                    Items = new[] { new ProductItem { Name = "Чай", Amount = 2, Price = 150 }, new ProductItem { Name = "Пирог", Amount = 1, Price = 250 } }
                };
                try
                {
                    host.Processor.Pay(550, order, null, null, host, host);
                    Console.WriteLine("Оплата принята");
                }
                catch (PaymentActionCancelledException)
                {
                    Console.WriteLine("Оплата отменена");
                }
            }
        }
    }

    internal static class LicenseServer
    {
        public static bool IsModuleLicensed(int moduleId) => false;
    }

    internal class Host : ILog, IOperationService, IViewManager, IRestaurant, IDisposable
    {
        public IPaymentProcessor Processor { get; private set; }
        public string CompanyName => "Кафе";

        public void Error(string message) => Console.WriteLine("ERROR " + message);
        public void Error(string message, Exception exception) => Console.WriteLine("ERROR " + message + Environment.NewLine + exception);
        public void Info(string message) => Console.WriteLine("INFO " + message);
        public void Warn(string message) => Console.WriteLine("WARN " + message);

        public void AddErrorMessage(string message, string title, TimeSpan? timeout = null) => Console.WriteLine($"[{title}] Ошибка: {message}");
        public void AddNotificationMessage(string message, string title, TimeSpan? timeout = null) => Console.WriteLine($"[{title}] {message}");
        public IRestaurant GetHostRestaurant() => this;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            Processor = paymentProcessor;
            return this;
        }

        public void Dispose() => Processor = null;

        public bool ShowYesNoPopup(string title, string message)
        {
            Console.WriteLine(message + " (y/n)");
            return Console.ReadLine() == "y";
        }
    }

    internal class Order : IOrder
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public IEnumerable<IOrderItem> Items { get; set; }
    }

    internal class ProductItem : IOrderProductItem, IProduct
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public IProduct Product => this;
    }
}
