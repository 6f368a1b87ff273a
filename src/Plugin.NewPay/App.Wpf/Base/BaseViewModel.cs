/*
 * Base for view-models. It raises PropertyChanged for WPF bindings, and SetModel links both
 * directions, so the model can reach its view-model through ViewModel.
 */
using System.ComponentModel;
using System.Windows;

namespace Plugin.NewPay.App.Wpf.Base
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Window Window { get; set; }

        public BaseModel Model { get; private set; }

        public void SetModel(BaseModel model)
        {
            Model = model;
            model.ViewModel = this;
        }

        public void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
