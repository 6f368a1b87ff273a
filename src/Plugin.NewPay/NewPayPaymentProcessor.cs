/*
 * Payment method the host calls to pay through NewPay. Pay shows the cashier's waiting popup as a
 * modal dialog on its own STA thread and blocks until the dialog closes. It then returns, which
 * accepts the payment, or throws PaymentActionCancelledException.
 */
using System.Threading;
using Plugin.Extension;
using Plugin.NewPay.App.Wpf.Base;
using Plugin.NewPay.App.Wpf.Models;
using Plugin.NewPay.App.Wpf.ViewModels;
using Plugin.NewPay.App.Wpf.Views;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Plugin.NewPay
{
    public class NewPayPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => Consts.NewPayTypeKey;
        public string PaymentSystemName => Consts.NewPayTypeName;

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, IPointOfSale pointOfSale,
            IOperationService operations, IViewManager viewManager)
        {
            // The model's callbacks write this on the popup thread. Join makes the write visible
            // here before it is read.
            var paid = false;
            var popupThread = new Thread(() =>
            {
                var viewModel = new WaitPaymentPopupViewModel();
                var view = new WaitPaymentPopupView();
                // The first callback clears paid. The two callbacks taking price and sale token
                // both set it.
                using (var model = new WaitPaymentPopupModel(order, sum, pointOfSale, operations, viewManager,
                    () => paid = false, (price, saleToken) => paid = true, (price, saleToken) => paid = true))
                {
                    model.PaymentItem = paymentItem;
                    PluginContext.ViewController.ShowDialog(MvvmFactory.CreateWindow(model, viewModel, view));
                    // Closes the guest window whatever the outcome, once the cashier dialog has
                    // closed.
                    PluginContext.ViewControllerSecond.Close();
                }
            });
            // WPF windows require a single-threaded apartment, so the dialog runs on a dedicated
            // STA thread.
            popupThread.SetApartmentState(ApartmentState.STA);
            popupThread.Start();
            popupThread.Join();

            if (!paid)
                throw new PaymentActionCancelledException();
        }
    }
}
