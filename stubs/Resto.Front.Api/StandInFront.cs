// Stand-in for the POS front that hosts the plug-in (a host program that can't be had here): an
// in-memory catalogue, stop list, menus, error messages and log behind the plug-in API. The host
// program (the example, the tests) creates it, hands it to PluginContext and plays the front's part.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class StandInFront : IOperationService, INotificationService, ILog, IIntegrationService, IHostTerminalSettings
    {
        private readonly object sync = new object();
        private readonly List<IProduct> products = new List<IProduct>();
        private readonly Dictionary<ProductAndSize, decimal> stopList = new Dictionary<ProductAndSize, decimal>();
        private readonly Subject<EventArgs> stopListChanged = new Subject<EventArgs>();
        private readonly Subject<IProduct> productChanged = new Subject<IProduct>();
        private readonly string dataStorageDirectoryPath;

        public StandInFront(string dataStorageDirectoryPath)
        {
            this.dataStorageDirectoryPath = dataStorageDirectoryPath;
        }

        public bool IsMainTerminal { get; set; } = true;
        public List<MenuButton> PluginsMenu { get; } = new List<MenuButton>();
        public List<MenuButton> WindowsServiceMenu { get; } = new List<MenuButton>();
        public ConcurrentQueue<string> ErrorMessages { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> LogLines { get; } = new ConcurrentQueue<string>();
        public string ShutdownReason { get; private set; }

        /// <summary>
        /// Raised when the plug-in asks the front to stop it.
        /// </summary>
        public event Action<string> ShutdownRequested;

        public IObservable<EventArgs> StopListProductsRemainingAmountsChanged => stopListChanged;
        public IObservable<IProduct> ProductChanged => productChanged;

        public IProduct AddProduct(string name)
        {
            var product = new Product { Id = Guid.NewGuid(), Name = name };
            lock (sync)
                products.Add(product);
            return product;
        }

        public IProduct FindProduct(string name) => GetAllProducts().FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// Gives the product the tag group's value, as the back office does, and tells the plug-ins.
        /// </summary>
        public void SetTag(IProduct product, string group, string value)
        {
            var tags = ((Product)product).Tags;
            lock (tags)
            {
                tags.RemoveAll(x => x.Group.Name == group);
                tags.Add(new ProductTag { Group = new ProductTagGroup { Name = group }, Value = value });
            }
            productChanged.OnNext(product);
        }

        public void RemoveTag(IProduct product, string group)
        {
            var tags = ((Product)product).Tags;
            lock (tags)
                tags.RemoveAll(x => x.Group.Name == group);
            productChanged.OnNext(product);
        }

        public IHostTerminalSettings GetHostTerminalSettings() => this;

        public IReadOnlyList<IProduct> GetAllProducts()
        {
            lock (sync)
                return products.ToList();
        }

        public IReadOnlyDictionary<ProductAndSize, Tuple<decimal>> GetStopListProductsRemainingAmounts()
        {
            lock (sync)
                return stopList.ToDictionary(x => x.Key, x => Tuple.Create(x.Value));
        }

        /// <summary>
        /// The callback gets null for the view manager and the receipt printer here (and null for
        /// the view manager at the Windows service menu below), where the real front passes its own
        /// objects.
        /// </summary>
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback) =>
            AddButton(PluginsMenu, caption, () => callback((null, null)));

        public IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback) =>
            AddButton(WindowsServiceMenu, caption, () => callback(null));

        private IDisposable AddButton(List<MenuButton> menu, string caption, Action click)
        {
            var button = new MenuButton(caption, click);
            menu.Add(button);
            return Disposable.Create(() => menu.Remove(button));
        }

        /// <summary>
        /// Puts the dish on the stop list with nothing left, then tells the plug-ins.
        /// </summary>
        public void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials)
        {
            lock (sync)
                stopList[new ProductAndSize(product, size?.Id)] = 0;
            stopListChanged.OnNext(EventArgs.Empty);
        }

        public void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials)
        {
            lock (sync)
                stopList.Remove(new ProductAndSize(product, size?.Id));
            stopListChanged.OnNext(EventArgs.Empty);
        }

        /// <summary>
        /// A sign-in stand-in: any pin is taken.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public void AddErrorMessage(string message, string source)
        {
            ErrorMessages.Enqueue(message);
            Console.WriteLine($"ERROR MESSAGE from {source}: {message}");
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

        private void Write(string level, string message)
        {
            LogLines.Enqueue($"{level} {message}");
            Console.WriteLine($"[{level}] {message}");
        }

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(dataStorageDirectoryPath);
            return dataStorageDirectoryPath;
        }

        public void Shutdown(string reason)
        {
            Console.WriteLine($"The plug-in asks to shut down: {reason}");
            ShutdownReason = reason;
            ShutdownRequested?.Invoke(reason);
        }

        private sealed class Product : IProduct
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public List<IProductTag> Tags { get; } = new List<IProductTag>();

            public IReadOnlyList<IProductTag> ProductTags
            {
                get { lock (Tags) return Tags.ToList(); }
            }
        }

        private sealed class ProductTag : IProductTag
        {
            public IProductTagGroup Group { get; set; }
            public string Value { get; set; }
        }

        private sealed class ProductTagGroup : IProductTagGroup
        {
            public string Name { get; set; }
        }

        private sealed class Credentials : ICredentials
        {
        }
    }

    public sealed class MenuButton
    {
        public MenuButton(string caption, Action click)
        {
            Caption = caption;
            Click = click;
        }

        public string Caption { get; }
        /// <summary>
        /// What the front does when the button is pressed.
        /// </summary>
        public Action Click { get; }
    }
}
