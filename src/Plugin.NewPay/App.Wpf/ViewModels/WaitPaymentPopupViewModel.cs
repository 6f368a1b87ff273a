/*
 * View-model of the cashier's waiting popup. It exposes the model's timer, text and preloader or
 * button visibility to bindings, and turns three buttons into commands that call the model's
 * handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Plugin.NewPay.App.Wpf.Base;
using Plugin.NewPay.App.Wpf.Models;

namespace Plugin.NewPay.App.Wpf.ViewModels
{
    public class WaitPaymentPopupViewModel : BaseViewModel
    {
        public WaitPaymentPopupViewModel()
        {
            // Each lambda reads Model when the button is pressed, so the commands can be built
            // here, before SetModel runs.
            CheckPaymentCommand = new RelayCommand(() => Model.OnCheckPayment());
            PaymentCancelCommand = new RelayCommand(() => Model.OnPaymentCancel());
            OfflinePaymentCompletedCommand = new RelayCommand(() => Model.OnOfflinePaymentCompleted());
        }

        /// <summary>
        /// Gives null before SetModel, and throws InvalidCastException if another model type was
        /// set.
        /// </summary>
        public new WaitPaymentPopupModel Model => (WaitPaymentPopupModel)base.Model;

        public TimeSpan TimerTimeSpan => Model.TimerTimeSpan;
        public string PopupText => Model.PopupText;
        public Visibility ManualPaymentButtonVisibility => Model.ManualPaymentButtonVisibility;
        public Visibility CheckPaymentPreloaderVisibility => Model.CheckPaymentPreloaderVisibility;
        public Visibility CancelPaymentPreloaderVisibility => Model.CancelPaymentPreloaderVisibility;

        public ICommand CheckPaymentCommand { get; }
        public ICommand PaymentCancelCommand { get; }
        public ICommand OfflinePaymentCompletedCommand { get; }
    }
}
