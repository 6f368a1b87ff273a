/*
 * Base for window models. Property changes notify the model's own PropertyChanged subscribers and
 * are also forwarded to the attached view model, so bindings on the view model see model changes.
 * Dispose detaches all PropertyChanged handlers, while the finalizer only marks the object
 * disposed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Plugin.NewPay.App.Wpf.Base
{
    public abstract class BaseModel : IDisposable
    {
        public delegate void MessageHandler(string body, string title);

        public BaseViewModel ViewModel { get; set; }

        private bool _disposedValue;

        public event PropertyChangedEventHandler PropertyChanged;

        internal virtual void Run() { }

        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            // Forwarding is skipped while ViewModel is still null, as it is during a derived
            // constructor.
            ViewModel?.OnPropertyChanged(prop);
        }

        protected virtual bool Set<T>(ref T field, T value, [CallerMemberName] string prop = "")
        {
            // Returns false and raises nothing when the value is unchanged. For example, setting 5
            // over 5 leaves the field and all listeners untouched.
            if (Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(prop);
            return true;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    PropertyChanged = null;
                }
                _disposedValue = true;
            }
        }

        ~BaseModel()
        {
            Dispose(disposing: false);
        }
    }
}
