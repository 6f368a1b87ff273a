// Stand-in of iikoFront's plug-in API (Resto.Front.Api): only what FpsPlugin uses; iikoFront hands in the real one.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
    }

    public interface ILog
    {
        void Error(string message);
        void Error(string message, Exception exception);
        void Info(string message);
        void Warn(string message);
    }

    public interface IOperationService
    {
        void AddErrorMessage(string message, string title, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string title, TimeSpan? timeout = null);
        IRestaurant GetHostRestaurant();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, IPointOfSale pointOfSale,
            IOperationService operations, IViewManager viewManager);
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        int Number { get; }
        DateTime OpenTime { get; }
        IEnumerable<IOrderItem> Items { get; }
    }

    public interface IOrderItem
    {
    }

    public interface IOrderServiceItem : IOrderItem
    {
        decimal Price { get; }
        IService Service { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        decimal Amount { get; }
        decimal Price { get; }
        IProduct Product { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IEnumerable<IOrderModifierItem> CommonModifiers { get; }
        IEnumerable<IGroupModifier> AvailableCommonGroupModifiers { get; }
        IEnumerable<ISimpleModifier> AvailableCommonSimpleModifiers { get; }
        IEnumerable<IGroupModifier> AvailableComponentGroupModifiers { get; }
        IEnumerable<ISimpleModifier> AvailableComponentSimpleModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        decimal Price { get; }
        IProduct Product { get; }
    }

    public interface IOrderModifierItem
    {
        decimal ResultSum { get; }
    }

    public interface IGroupModifier
    {
        IEnumerable<ISimpleModifier> Items { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        decimal Price { get; }
    }

    public interface IService
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IRestaurant
    {
        string CompanyName { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
    }
}
