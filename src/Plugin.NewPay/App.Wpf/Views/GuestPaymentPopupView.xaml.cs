/*
 * Window shown to the guest. Generator builds its model and view-model and wires them with the
 * view through MvvmFactory. It then stretches the window over the working area of a non-primary
 * screen and registers it as the second controller's current view.
 */
using System;
using System.Windows;
using Awesome.Iiko.ViewSession.Helpers;
using Plugin.NewPay.App.Wpf.Base;
using Plugin.NewPay.App.Wpf.Models;
using Plugin.NewPay.App.Wpf.ViewModels;

namespace Plugin.NewPay.App.Wpf.Views
{
    public partial class GuestPaymentPopupView : Window
    {
        public GuestPaymentPopupView()
        {
            InitializeComponent();
        }

        public new GuestPaymentPopupViewModel DataContext => (GuestPaymentPopupViewModel)base.DataContext;

        public static Window Generator(string companyName, int orderNumber, DateTime openTime, decimal price, string qrLink)
        {
            var view = new GuestPaymentPopupView();
            MvvmFactory.CreateWindow(new GuestPaymentPopupModel(companyName, orderNumber, openTime, price, qrLink),
                new GuestPaymentPopupViewModel(), view);

            var screen = ScreenHelper.GetScreen(item => !item.Primary).WorkingArea;
            view.Left = screen.Left;
            view.Top = screen.Top;
            view.Width = screen.Width;
            view.Height = screen.Height;
            // Registering the window lets PluginContext.ViewControllerSecond.Close, which Pay
            // calls after the cashier dialog ends, close it on its own dispatcher.
            PluginContext.ViewControllerSecond.CurrentView = view;
            return view;
        }
    }
}
