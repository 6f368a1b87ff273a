/*
 * Read-only bridge from the guest popup's bindings to its model. Each property reads through
 * Model, which stays null until SetModel runs. This class never calls OnPropertyChanged, so
 * updates to Message and QrCodeVisibility reach the screen only if the model raises them.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Plugin.NewPay.App.Wpf.Base;
using Plugin.NewPay.App.Wpf.Models;

namespace Plugin.NewPay.App.Wpf.ViewModels
{
    public class GuestPaymentPopupViewModel : BaseViewModel
    {
        public new GuestPaymentPopupModel Model => (GuestPaymentPopupModel)base.Model;

        public string CompanyName => Model.CompanyName;
        public int OrderNumber => Model.OrderNumber;
        public DateTime OpenTime => Model.OpenTime;
        public decimal Price => Model.Price;
        public ImageSource QrCode => Model.QrCode;
        public Visibility QrCodeVisibility => Model.QrCodeVisibility;
        public string Message => Model.Message;
    }
}
