/*
 * Remembers one window. ShowDialog blocks until that window closes; Close clears it and closes it
 * on its dispatcher, or does nothing when none is set.
 */
using System.Windows;

namespace Plugin.NewPay
{
    public class ViewController
    {
        public Window CurrentView { get; set; }

        public void ShowDialog(Window view)
        {
            CurrentView = view;
            view.ShowDialog();
        }

        public void Close()
        {
            var view = CurrentView;
            CurrentView = null;
            view?.Dispatcher.Invoke(view.Close);
        }
    }
}
