/*
 * Window for the cashier's waiting popup; its layout comes from the XAML.
 */
using System.Windows;

namespace Plugin.NewPay.App.Wpf.Views
{
    public partial class WaitPaymentPopupView : Window
    {
        public WaitPaymentPopupView()
        {
            InitializeComponent();
        }
    }
}
