/*
 * Drives one QR payment from creation to completion, cancellation or close. The constructor
 * creates the payment from the order's items. On success it starts a one-shot lifetime timer, may
 * subscribe to a payment callback on a background task, and opens a guest window on a second
 * screen. Completion can then come from the callback, the status check or manual confirmation, and
 * cancellation from the callback or the timer. The _paymentFinished flag lets only the first of
 * these act. Each outcome invokes one of the caller's callbacks and calls OnClose, and Dispose
 * stops the timer and the subscription task.
 */
using Awesome.Iiko.ViewSession.Helpers;
using Clients.NewPay.Enums;
using Clients.NewPay.Models;
using Newtonsoft.Json;
using Plugin.NewPay.App.Wpf.Base;
using Plugin.NewPay.App.Wpf.ViewModels;
using Plugin.NewPay.App.Wpf.Views;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace Plugin.NewPay.App.Wpf.Models
{
    public class WaitPaymentPopupModel : BaseModel
    {
        #region Override Properties

        /// <summary>
        /// Hides the base property with a typed one; the getter yields null when the attached view
        /// model is of another type.
        /// </summary>
        public new WaitPaymentPopupViewModel ViewModel
        {
            get => base.ViewModel as WaitPaymentPopupViewModel;
            set => base.ViewModel = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null until ShowGuestPaymentView has created the guest window, and stays null when no
        /// second screen was found.
        /// </summary>
        private GuestPaymentPopupView GuestPaymentView => _guestPaymentPopupView as GuestPaymentPopupView;
        /// <summary>
        /// Read from the plugin's current view on every access, so it reflects whichever view is
        /// current at that moment.
        /// </summary>
        private WaitPaymentPopupView WaitPaymentPopupView => PluginContext.ViewController.CurrentView as WaitPaymentPopupView;

        private readonly decimal Price;
        private readonly ManualResetEvent _exitEvent;

        private string _saleToken;
        private string _paymentQrCodeLink;
        private Timer _timerPaymentCancel;
        private Action _onCancel;
        private Action<decimal, string> _onOnline;
        private Action<decimal, string> _onOffline;
        private Visibility _manualPaymentButtonVisibility;
        private Visibility _checkPaymentPreloaderVisibility;
        private Visibility _cancelPaymentPreloaderVisibility;
        private Window _guestPaymentPopupView;
        private Task _subscribeOnPayCallbackTask;
        /// <summary>
        /// Holds 0 while the payment is open and 1 once completion, manual confirmation or
        /// cancellation has claimed it. It is swapped with Interlocked.Exchange because these can
        /// arrive from the callback task, the lifetime timer thread and the UI thread.
        /// </summary>
        private int _paymentFinished;

        public IOrder Order { get; set; }
        public IPaymentItem PaymentItem { get; set; }
        public IPointOfSale PointOfSale { get; set; }
        public IOperationService Operation { get; set; }
        public IViewManager ViewManager { get; private set; }

        #endregion

        #region Model

        /// <summary>
        /// Set by OnClose; cancel and status check test it so they do nothing once closing has
        /// begun.
        /// </summary>
        public bool IsClosing { get; private set; }
        public bool IsPaid { get; private set; }
        public bool IsCreated { get; private set; }

        public Visibility ManualPaymentButtonVisibility
        {
            get => _manualPaymentButtonVisibility;
            set
            {
                _manualPaymentButtonVisibility = value;
                OnPropertyChanged(nameof(ManualPaymentButtonVisibility));
            }
        }

        public Visibility CheckPaymentPreloaderVisibility
        {
            get => _checkPaymentPreloaderVisibility;
            set
            {
                _checkPaymentPreloaderVisibility = value;
                OnPropertyChanged(nameof(CheckPaymentPreloaderVisibility));
            }
        }

        public Visibility CancelPaymentPreloaderVisibility
        {
            get => _cancelPaymentPreloaderVisibility;
            set
            {
                _cancelPaymentPreloaderVisibility = value;
                OnPropertyChanged(nameof(CancelPaymentPreloaderVisibility));
            }
        }

        private TimeSpan _timerTimeSpan;
        public TimeSpan TimerTimeSpan
        {
            get => _timerTimeSpan;
            set
            {
                _timerTimeSpan = value;
                OnPropertyChanged("TimerTimeSpan");
            }
        }

        private string _popupText;
        public string PopupText
        {
            get => _popupText;
            set
            {
                _popupText = value;
                OnPropertyChanged(nameof(PopupText));
            }
        }
        #endregion

        public WaitPaymentPopupModel(IOrder order, decimal paymentSum,
            IPointOfSale pointOfSale, IOperationService operation, IViewManager viewManager,
            Action onCancel, Action<decimal, string> onOnline, Action<decimal, string> onOffline)
        {
            _onCancel = onCancel;
            _onOnline = onOnline;
            _onOffline = onOffline;

            // Passed to the callback subscription and set in Dispose to signal that task to
            // finish.
            _exitEvent = new ManualResetEvent(false);
            CreateTimer();
            Order = order;
            PointOfSale = pointOfSale;
            Operation = operation;
            ViewManager = viewManager;
            // ViewModel is still null inside the constructor, so these notifications reach no view
            // model. Both preloaders start visible and are hidden once creation succeeds.
            CheckPaymentPreloaderVisibility = Visibility.Visible;
            CancelPaymentPreloaderVisibility = Visibility.Visible;
            ManualPaymentButtonVisibility = PluginContext.NewPayConfig.ManualPayment ? Visibility.Visible : Visibility.Collapsed;
            Price = paymentSum;

            // A zero or negative sum is only logged, and payment creation still goes ahead with
            // it.
            if (Price <= 0)
                Log.Warning("Pending payment started with zero price or no added payment");

            // Any exception from creation cancels and closes. For example, a PayLifetimeInSecond
            // of 0 makes the lifetime timer throw ArgumentException, which ends up here.
            try
            {
                CreatePayment();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                _onCancel?.Invoke();
                OnClose();
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // Counts elapsed waiting time up by one second per tick; for example, 00:00:59 becomes
            // 00:01:00.
            TimerTimeSpan = TimerTimeSpan.Add(TimeSpan.FromSeconds(1));
        }

        private void CreateTimer()
        {
            // A DispatcherTimer raises Tick on the dispatcher of the thread that constructs the
            // model.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += TimerTick;
            // The field is set directly, so the counter resets to zero without a change
            // notification.
            _timerTimeSpan = TimeSpan.Zero;
            timer.Start();
        }

        /// <summary>
        /// Converts order lines into the item list sent with the payment. Lines of unknown type, or
        /// with no name, are dropped. Any exception yields an empty list, so creation continues
        /// without items.
        /// </summary>
        private List<OrderItem> GetItemsFromOrder(IOrder order)
        {
            var orderItems = new List<OrderItem>();

            try
            {
                orderItems = order.Items.Select(item =>
                {
                    // A service counts as one unit at its price.
                    if (item is IOrderServiceItem orderServiceItem)
                        return new OrderItem
                        {
                            Amount = 1,
                            Price = orderServiceItem.Price,
                            Title = orderServiceItem.Service?.Name ?? string.Empty
                        };

                    if (item is IOrderProductItem orderProductItem)
                        return new OrderItem
                        {
                            Amount = orderProductItem.Amount,
                            Price = orderProductItem.Price,
                            Title = orderProductItem.Product?.Name ?? string.Empty
                        };

                    if (item is IOrderCompoundItem orderCompoundItem)
                    {
                        // A compound line's unit price is both component prices plus all modifier
                        // prices. For example, a primary of 300, a secondary of 200 and common
                        // modifiers totalling 50 give a Price of 550, with the line's own Amount.
                        var orderSum = orderCompoundItem.PrimaryComponent?.Price ?? 0;
                        orderSum += orderCompoundItem.SecondaryComponent?.Price ?? 0;
                        orderSum += orderCompoundItem.CommonModifiers?.Sum(modifier => modifier.ResultSum) ?? 0;

                        // Nested sums over nullable prices skip child modifiers that have no
                        // product, and a null collection adds 0.
                        orderSum += orderCompoundItem.AvailableCommonGroupModifiers?.Sum(modifier =>
                            modifier.Items.Sum(childModifier =>
                                childModifier.Product?.Price)) ?? 0;

                        // Simple modifiers read Product without a null check, so a modifier with
                        // no product throws and the whole list falls back to empty.
                        orderSum += orderCompoundItem.AvailableCommonSimpleModifiers?
                            .Sum(modifier => modifier.Product.Price) ?? 0;

                        orderSum += orderCompoundItem.AvailableComponentGroupModifiers?.Sum(modifier =>
                            modifier.Items.Sum(childModifier =>
                                childModifier.Product?.Price)) ?? 0;

                        orderSum += orderCompoundItem.AvailableComponentSimpleModifiers?
                            .Sum(modifier => modifier.Product.Price) ?? 0;

                        return new OrderItem
                        {
                            Amount = orderCompoundItem.Amount,
                            Price = orderSum,
                            Title = orderCompoundItem.PrimaryComponent?.Product?.Name ?? string.Empty
                        };
                    }

                    return new OrderItem
                    {
                        Title = string.Empty
                    };
                }).Where(item => item.Title != string.Empty).ToList();
            }
            catch (Exception ex)
            {
                orderItems = new List<OrderItem>();
                Log.Error(ex, ex.Message);
            }

            return orderItems;
        }

        /// <summary>
        /// Ends one of four ways: no response, success, an error code, or a non-success with no
        /// error code. Every way except success invokes the cancel callback and closes.
        /// </summary>
        private void CreatePayment()
        {
            var orderItems = GetItemsFromOrder(Order);
            var createResp = PluginContext.PaymentClient.Create(Price, orderItems);

            // A null response is treated as the service being unreachable; the cashier sees a
            // 15-second error.
            if (createResp == null)
            {
                Log.Information("Нет доступа к сервису NewPay");
                Operation.AddErrorMessage("Не удалось получить доступ к NewPay. Попробуйте повторить оплату или предложите другой способ",
                    "FpsPlugin", TimeSpan.FromSeconds(15));
                _onCancel?.Invoke();
                OnClose();
                return;
            }

            if (createResp.Code == ResponseCode.Success)
            {
                IsCreated = true;
                // Starts the one-shot timer that cancels the payment once PayLifetimeInSecond has
                // elapsed.
                StartTimerPaymentCancel();
                _saleToken = createResp.SaleToken;
                _paymentQrCodeLink = createResp.QrKey;
                CheckPaymentPreloaderVisibility = Visibility.Collapsed;
                CancelPaymentPreloaderVisibility = Visibility.Collapsed;

                var osVersion = Environment.OSVersion.Version;
                Log.Information("[OS version] minor: {minor}, major: {major}", osVersion.Minor, osVersion.Major);

                // Windows versions below 6.2 (Windows 8) get no callback subscription, only the
                // manual status check. For example, 6.1 matches here, while 6.2 and 10.0 do not.
                if (osVersion.Major < 6 || osVersion.Major == 6 && osVersion.Minor < 2)
                {
                    PopupText = "Автоматическая проверка платежа недоступна, используйте\n кнопку \"Проверить статус оплаты\"";
                }
                else
                {
                    PopupText = "Если ожидание статуса оплаты происходит длительное время, пожалуйста, нажмите на\nкнопку \"Проверить статус оплаты\".";
                    // The subscription runs on a thread-pool task that Dispose later signals
                    // through _exitEvent and waits on. A false result from the callback cancels
                    // the payment.
                    _subscribeOnPayCallbackTask = Task.Run(() =>
                    {
                        PluginContext.PaymentClient.SubscribeOnPayCallback(createResp.DataSocket.WebSocketServer, _saleToken,
                            callbackResp =>
                            {
                                if (callbackResp.Result)
                                {
                                    OnPaymentCompleted();
                                    return;
                                }

                                OnPaymentCancel();
                            }, _exitEvent);
                    });
                }

                // The guest window is opened in both OS branches.
                ShowGuestPaymentView();
                return;
            }

            if (createResp.CodeError != ResponseCodeError.None)
            {
                // A failure with an error code shows that numeric code and the error text to the
                // cashier.
                Log.Information("Ошибка NewPay: [{RespCodeError}] {RespError}", (int)createResp.CodeError, createResp.Error);
                Operation.AddErrorMessage(string.Format("Ошибка NewPay: [{0}] {1}", (int)createResp.CodeError, createResp.Error),
                    "FpsPlugin");
                _onCancel?.Invoke();
                OnClose();
                return;
            }

            // Neither success nor an error code: cancels and closes without any message.
            _onCancel?.Invoke();
            OnClose();
        }

        public void OnPaymentCompleted()
        {
            // The first finisher wins, so a repeat call, or a call after cancel or manual
            // confirmation, returns at once.
            if (Interlocked.Exchange(ref _paymentFinished, 1) == 1)
                return;

            IsPaid = true;
            // Stops the lifetime timer so it cannot cancel a payment that is already paid.
            _timerPaymentCancel?.Stop();

            // The guest window is updated on its own dispatcher, because this may run on the
            // callback task.
            GuestPaymentView?.Dispatcher.Invoke(() =>
            {
                GuestPaymentView?.DataContext.Model.ShowGratitude();
            });

            Log.Information("Платеж успешно проведен для заказа №{OrderNumber}", Order.Number);
            Operation.AddNotificationMessage("Оплата через NewPay завершена успешно",
                "FpsPlugin", TimeSpan.FromSeconds(15));
            // The caller receives the paid sum and the sale token.
            _onOnline?.Invoke(Price, _saleToken);
            OnClose();
        }

        public void OnOfflinePaymentCompleted()
        {
            // The waiting window is minimized while the confirmation popup is shown and is
            // restored to maximized afterwards, whatever the answer.
            WaitPaymentPopupView.WindowState = WindowState.Minimized;

            // Short-circuit evaluation claims the flag only after a yes. A no leaves the payment
            // open, and a yes after another outcome does nothing. The lifetime timer keeps
            // running, but its later cancel stops at the closing or finished check.
            if (ViewManager.ShowYesNoPopup(
                string.Empty,
                "Вы уверены\nчто хотите подтвердить оплату в ручном режиме?") && Interlocked.Exchange(ref _paymentFinished, 1) == 0)
            {
                GuestPaymentView?.Dispatcher.Invoke(() =>
                {
                    GuestPaymentView?.DataContext.Model.ShowGratitude();
                });

                Log.Information($"Платеж успешно проведен в офлайн режиме для заказа №{Order.Number}");
                Operation.AddNotificationMessage("Оплата через NewPay завершена в офлайн режиме", 
                    "FpsPlugin", TimeSpan.FromSeconds(15));
                _onOffline?.Invoke(Price, _saleToken);
                OnClose();
            }
            WaitPaymentPopupView.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Called by the callback task and the lifetime timer, so it may run off the UI thread.
        /// </summary>
        public void OnPaymentCancel()
        {
            try
            {
                if (IsClosing)
                    return;

                // Without a sale token the cancel is refused before the flag is claimed, so the
                // window stays open and no cancel callback runs.
                if (string.IsNullOrWhiteSpace(_saleToken))
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось получить идентификатор оплаты",
                        "FpsPlugin", TimeSpan.FromSeconds(10));
                    Log.Error("Не удалось получить SaleToken");
                    return;
                }

                if (Interlocked.Exchange(ref _paymentFinished, 1) == 1)
                    return;

                CancelPaymentPreloaderVisibility = Visibility.Visible;

                GuestPaymentView?.Dispatcher.Invoke(() =>
                {
                    GuestPaymentView?.DataContext?.Model?.ShowCancel();
                });

                // A refund is sent only for a created payment. Cancel and Return run on a
                // background task so closing does not wait for them, and their failures are only
                // logged.
                if (IsCreated)
                {
                    Log.Information("Платеж отменен для заказа №{OrderNumber}", Order?.Number);
                    Operation?.AddNotificationMessage("Оплата через NewPay была отменена",
                        "FpsPlugin", TimeSpan.FromSeconds(15));

                    Task.Run(() =>
                    {
                        var saleToken = _saleToken;

                        try
                        {
                            PluginContext.PaymentClient.Cancel();
                            PluginContext.PaymentClient.Return(saleToken);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, ex.Message);
                        }
                    });
                }

                _onCancel?.Invoke();
                OnClose();
            }
            catch (Exception ex)
            {
                // On failure the closing flag, the finished flag and the preloader are reset, so
                // the cancel can be attempted again.
                Log.Error(ex, ex.Message);
                IsClosing = false;
                _paymentFinished = 0;
                CancelPaymentPreloaderVisibility = Visibility.Collapsed;
            }
        }

        public void OnClose()
        {
            // Only the first call schedules closing; later calls return here.
            if (IsClosing)
                return;

            IsClosing = true;

            Task.Run(() =>
            {
                try
                {
                    // After a one-second pause on a thread-pool thread, closes the second view
                    // controller and then the view model's window on that window's dispatcher. The
                    // model itself is not disposed here.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                    PluginContext.ViewControllerSecond.Close();

                    ViewModel?.Window?.Dispatcher?.Invoke(() =>
                    {
                        ViewModel?.Window?.Close();
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            });

        }

        /// <summary>
        /// This is async void, so callers cannot await it; exceptions are logged in the catch.
        /// </summary>
        public async void OnCheckPayment()
        {
            try
            {
                Log.Information("Вызвана проверка статуса оплаты");
                // The preloader is shown before the guards, so even an early return leaves it
                // visible until the finally block hides it five seconds later.
                CheckPaymentPreloaderVisibility = Visibility.Visible;

                if (IsClosing || IsPaid)
                    return;

                if (string.IsNullOrWhiteSpace(_saleToken))
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось получить идентификатор оплаты",
                        "FpsPlugin", TimeSpan.FromSeconds(10));
                    Log.Error("Не удалось получить SaleToken");
                    return;
                }

                // The status request runs on the thread pool so the calling thread is not blocked
                // while waiting.
                var checkResp = await Task.Run(() => PluginContext.PaymentClient.CheckPayment(_saleToken));

                if (checkResp != null && checkResp.Code == ResponseCode.Error)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось получить статус оплаты по заказу. Пожалуйста, нажмите на кнопку “Отмена и возврат средств“ и предложите гостю другой способ оплаты.",
                        "FpsPlugin", TimeSpan.FromSeconds(10));
                    Log.Error("Не удалось получить статус оплаты по заказу {@CheckPaymentResponse}", checkResp);
                    return;
                }

                // Result true completes the payment, and Status 0 means not yet paid. Anything
                // else shows the connectivity error, including a null response, where
                // checkResp?.Status is null and so not equal to 0.
                if (checkResp != null && checkResp.Result == true)
                    OnPaymentCompleted();
                else if (checkResp?.Status == 0)
                    PluginContext.Operations.AddNotificationMessage("Оплата еще не произведена.",
                        "FpsPlugin", TimeSpan.FromSeconds(10));
                else
                    PluginContext.Operations.AddErrorMessage("Не удалось проверить статус оплаты. Проверьте подключение к интернету.",
                        "FpsPlugin", TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            finally
            {
                // Hides the preloader five seconds later from a thread-pool thread, whatever the
                // outcome.
                Task.Run(() =>
                {
                    try
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                        CheckPaymentPreloaderVisibility = Visibility.Collapsed;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, ex.Message);
                    }
                });
            }
        }

        private void ShowGuestPaymentView()
        {
            // Captures the dispatcher of the thread running the constructor, then creates and
            // shows the guest window on it from a background task.
            var dispatcher = Dispatcher.CurrentDispatcher;
            Task.Run(() =>
            {
                try
                {
                    dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var screen = ScreenHelper.GetScreen(item => !item.Primary);

                            // The window is shown only when GetScreen finds a non-primary screen;
                            // with a single monitor, only a log entry is written.
                            if (screen != null)
                            {
                                // Shows the company name, order number, open time, sum and the QR
                                // link received at creation.
                                _guestPaymentPopupView = GuestPaymentPopupView.Generator(Operation.GetHostRestaurant().CompanyName, 
                                    Order.Number, Order.OpenTime, Price, _paymentQrCodeLink);
                                _guestPaymentPopupView.Show();
                            }
                            else
                                Log.Information("There is no guest screen, a second monitor is required to display the QR-code");
                        }
                        catch (Exception ex)
                        {
                            Log.Information("Гостевое окно не удалось вывести: {ErrorMessage}", ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Information("Гостевое окно не удалось вывести: {ErrorMessage}", ex.Message);
                }
            });

        }

        private void StartTimerPaymentCancel()
        {
            // The timer is one-shot. With a PayLifetimeInSecond of 300 it fires once after 300000
            // ms and calls OnPaymentCancel on a thread-pool thread. A value of 0 or less makes the
            // Timer constructor throw.
            int interval = PluginContext.NewPayConfig.PayLifetimeInSecond;
            _timerPaymentCancel = new Timer(TimeSpan.FromSeconds(interval).TotalMilliseconds);
            _timerPaymentCancel.Elapsed += (object sender, ElapsedEventArgs arg) =>
            {
                OnPaymentCancel();
            };

            _timerPaymentCancel.AutoReset = false;
            _timerPaymentCancel.Start();
        }

        /// <summary>
        /// Drops references and callbacks and disposes the lifetime timer. It then sets _exitEvent
        /// and waits up to four seconds for the subscription task. Exceptions are logged, and base
        /// disposal runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Log.Information("Выгрузка окна ожидания.");
                if (disposing)
                {
                    _saleToken = null;
                    _paymentQrCodeLink = null;
                    Order = null;
                    PaymentItem = null;
                    PointOfSale = null;
                    Operation = null;
                    ViewManager = null;
                    _onCancel = null;
                    _onOnline = null;
                    _onOffline = null;

                    if (_timerPaymentCancel != null)
                    {
                        _timerPaymentCancel?.Dispose();
                        _timerPaymentCancel = null;
                    }

                    if (_subscribeOnPayCallbackTask != null)
                    {
                        _exitEvent?.Set();
                        bool completed = _subscribeOnPayCallbackTask.Wait(TimeSpan.FromSeconds(4));
                        // A task still running after four seconds is left undisposed, and only a
                        // log entry is written.
                        if (completed)
                        {
                            _subscribeOnPayCallbackTask.Dispose();
                            _subscribeOnPayCallbackTask = null;
                        }
                        else
                            Log.Information("Не удалось закрыть _subscribeOnPayCallbackTask за отведенное время.");
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                Log.Error(ex, ex.Message);
            }
            catch (AggregateException aex)
            {
                Log.Error(aex, aex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            base.Dispose(disposing);
        }
    }
}
