// Stand-in for the front's plug-in API (the POS front is a host program that can't be had here):
// only the members that the plug-in calls, answered by StandInFront.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        /// <summary>
        /// Set by the host before it creates the plug-in.
        /// </summary>
        public static StandInFront Front { get; set; }

        public static IOperationService Operations => Front;
        public static INotificationService Notifications => Front;
        public static ILog Log => Front;
        public static IIntegrationService Integration => Front;

        public static void Shutdown(string reason) => Front.Shutdown(reason);
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IProduct> GetAllProducts();
        /// <summary>
        /// Product and size to a tuple whose Item1 is the remaining amount.
        /// </summary>
        IReadOnlyDictionary<ProductAndSize, Tuple<decimal>> GetStopListProductsRemainingAmounts();
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);
        void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials);
        void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        void AddErrorMessage(string message, string source);
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface ICredentials
    {
    }

    public interface INotificationService
    {
        IObservable<EventArgs> StopListProductsRemainingAmountsChanged { get; }
        IObservable<IProduct> ProductChanged { get; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module the front checks before it loads the plug-in; the stand-in checks
    /// no licence and grants none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}
