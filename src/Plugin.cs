/*
 * Keeps the stop-list status of tagged cafe products in step with opening hours on the main
 * terminal. Outside working time those products are put on the stop list. When working time
 * starts, the ones recorded in Storage are taken off again. A one-second timer drives CheckTime,
 * which detects the transition and does the bulk add or removal, and FirstCheck applies the same
 * rule once at startup. Storage records which products the plugin itself moved, with a
 * PluginUpdate flag and a time, so StopListChanged can tell its own edits from outside ones and
 * put back tagged products that someone else removed after hours. The updateInProccess flag keeps
 * CheckTime and FirstCheck from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.StopListManagerPlugin.Properties;
using Resto.Front.Api.UI;
using Timer = System.Threading.Timer;

namespace Resto.Front.Api.StopListManagerPlugin
{
    [PluginLicenseModuleId(21067109)]
    public class Plugin : IFrontPlugin , IDisposable
    {
        /// <summary>
        /// Holds the notification subscriptions and plugins-menu buttons; Dispose pops them, so
        /// they are released in reverse order of registration.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        private Timer timer;
        private Timer reloadConfigTimer;
        /// <summary>
        /// Last result of CheckIsWorkingTime; after construction only CheckTime changes it, and
        /// StopListChanged and CheckProductAdded do nothing while it is true.
        /// </summary>
        private Boolean isWorkingTime;
        /// <summary>
        /// Re-entry guard shared by CheckTime and FirstCheck; both reset it in a finally block, so
        /// a thrown exception or an early return never leaves it set.
        /// </summary>
        private Boolean updateInProccess;
        /// <summary>
        /// Matches snapshot entries by product and size while ignoring amounts, so Except and
        /// Intersect can sort entries into added, kept and removed.
        /// </summary>
        private static readonly IEqualityComparer<KeyValuePair<ProductAndSize, decimal>> RemainingsComparer = new ProductsComparer();
        /// <summary>
        /// Ids of tagged products seen so far; CheckProductAdded uses it to spot a newly tagged
        /// product and rebuilds it when one appears.
        /// </summary>
        private Guid[] productsIds;
        /// <summary>
        /// Last seen stop-list snapshot, mapping product and size to Item1 of the remaining-amount
        /// tuple; each change notification is diffed against it and then replaces it.
        /// </summary>
        private Dictionary<ProductAndSize, decimal> remainingAmounts;

        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            timer.Dispose();
            reloadConfigTimer.Dispose();
        }

        /// <summary>
        /// Calls Shutdown and returns early when the plugin is disabled or the terminal is not the
        /// main one, so nothing below runs in either case.
        /// </summary>
        public Plugin()
        {
            if (!Settings.Default.Enable)
            {
                PluginContext.Shutdown("Enable = false");
                return;
            }

            if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                PluginContext.Shutdown("Not main terminal");
                return;
            }

            //Subscribe
            subscriptions = new Stack<IDisposable>();
            productsIds = PluginContext.Operations.GetAllProducts().Where(x => x.CheckTag()).Select(x => x.Id).ToArray();
            // Taken at startup, so the first change notification is diffed against the state at
            // that moment rather than against an empty dictionary.
            remainingAmounts = PluginContext.Operations.GetStopListProductsRemainingAmounts()
                .ToDictionary(x => x.Key, x => x.Value.Item1);

            // Each notification re-reads the whole stop list and classifies it against the
            // previous snapshot. Entries only in the new snapshot are added and entries only in
            // the old one are deleted. Entries in both go into ChangedProducts when their amount
            // differs: 5 left before and 3 now gives AmountDiff -2, while 5 and 5 is dropped. The
            // ToArray calls run before Do replaces remainingAmounts, so they compare with the old
            // snapshot. Do stores the new snapshot even when nothing changed, and only non-empty
            // change lists reach StopListChanged.
            subscriptions.Push(PluginContext.Notifications.StopListProductsRemainingAmountsChanged
                .Select(_ => PluginContext.Operations.GetStopListProductsRemainingAmounts()
                    .ToDictionary(x => x.Key, x => x.Value.Item1))
                .Select(currentAmounts => new ChangeList()
                {
                    AddedProducts = currentAmounts.Except(remainingAmounts, RemainingsComparer).ToArray(),
                    ChangedProducts =
                        currentAmounts.Intersect(remainingAmounts, RemainingsComparer).Select(x =>
                            new ChangedProducts()
                            {
                                Product = x.Key,
                                AmountDiff = x.Value - remainingAmounts[x.Key]
                            }).Where(x => x.AmountDiff != Decimal.Zero).ToArray(),
                    DeletedProducts = remainingAmounts.Except(currentAmounts, RemainingsComparer).ToArray(),
                    RemainingAmounts = currentAmounts
                })
                .Do(changes => remainingAmounts = changes.RemainingAmounts)
                .Where(x => x.DeletedProducts.Any() || x.ChangedProducts.Any() || x.AddedProducts.Any())
                .Subscribe(StopListChanged));

            // Product edits go to CheckProductAdded, which catches newly tagged products outside
            // working time.
            subscriptions.Push(PluginContext.Notifications.ProductChanged.Subscribe(CheckProductAdded));

            // These menu buttons call the manual handlers directly, whatever the time of day.
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Перенести блюда в стоп лист", FillStopList));
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Удалить блюда из стоп листа", ClearStopList));

            // If FirstCheck is still running when the ticks begin after five seconds, the
            // updateInProccess guard makes those ticks return at once.
            timer = new Timer(CheckTime, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
            reloadConfigTimer = new Timer(ReloadConfig, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1)); 
            // Computed before FirstCheck so the startup pass and the ticks agree on the current
            // state; a tick acts only when the result later changes.
            isWorkingTime = CheckIsWorkingTime();
            updateInProccess = false;

            // The service-menu buttons reuse the same handlers by wrapping their argument in a
            // tuple with a null printer.
            PluginContext.Operations.AddButtonToWindowsServiceMenu("Перенести блюда в стоп лист", x => FillStopList((x, null)));
            PluginContext.Operations.AddButtonToWindowsServiceMenu("Удалить блюда из стоп листа", x => ClearStopList((x, null)));

            //First Run
            PluginContext.Log.Info($"Working time: {isWorkingTime}");
            // Storage is refreshed here; FirstCheck does not refresh it itself.
            Storage.Refresh();
            FirstCheck();
        }


        /// <summary>
        /// Takes every tagged product currently on the stop list off it, whether or not Storage
        /// recorded it, and then empties Storage. Stored entries are first marked as plugin updates
        /// with the current time, so StopListChanged can treat removals of those products reported
        /// within five seconds as the plugin's own.
        /// </summary>
        private void ClearStopList((IViewManager, IReceiptPrinter) tuple)
        {
            PluginContext.Log.Info($"Click button ClearStopList");

            var cafeProducts = PluginContext.Operations.GetCafePoducts();
            var currentStopListProductIds = PluginContext.Operations.GetStopListProductsRemainingAmounts()
                .Select(x => x.Key.Product.Id);

            // The id query is lazy over a stop list fetched once, so each Contains call scans that
            // fetched result again.
            var products = cafeProducts.Where(product => currentStopListProductIds.Contains(product.Id)).ToList();
            int counter = 0;
            Storage.GetData().ForEach(x =>
            {
                x.PluginUpdate = true;
                x.PluginUpdateDate = DateTime.Now;
            });
            products.ForEach(product =>
            {
                counter++;
                // Pauses 500 ms before every fifth call: 12 products give pauses before the 5th
                // and the 10th, one second in total.
                if (counter == 5)
                {
                    System.Threading.Thread.Sleep(500);
                    counter = 0;
                }
                // Each call authenticates by PIN again to get the credentials the stop-list
                // operation takes.
                PluginContext.Operations.RemoveProductFromStopList(product,null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                PluginContext.Log.Info($"Completed - RemoveProductFromStopList {product.Id} {product.Name}");
            });
            // Reached only after every removal succeeds; if one throws, the stored entries remain.
            Storage.RemoveAllData();
            PluginContext.Log.Info($"Button ClearStopList completed with results: {products.Count()} products removed");
        }

        /// <summary>
        /// Puts every tagged product not yet on the stop list onto it, then replaces Storage with
        /// exactly those products marked as plugin updates, so the next working-time pass removes
        /// only them.
        /// </summary>
        private void FillStopList((IViewManager, IReceiptPrinter) tuple)
        {
            PluginContext.Log.Info($"Click button FillStopList");

            var cafeProducts = PluginContext.Operations.GetCafePoducts();
            var currentStopListProductIds = PluginContext.Operations.GetStopListProductsRemainingAmounts()
                .Select(x => x.Key.Product.Id);

            var products = cafeProducts.Where(product => !currentStopListProductIds.Contains(product.Id)).ToList();
            int counter = 0;
            products.ForEach(product => {
                counter++;
                // Same five-call throttle as in ClearStopList.
                if (counter == 5)
                {
                    System.Threading.Thread.Sleep(500);
                    counter = 0;
                }
                PluginContext.Operations.AddProductToStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                PluginContext.Log.Info($"Completed - AddProductToStopList {product.Id} {product.Name}");
            });
            // Written only after all adds succeed; products that were already on the stop list are
            // not recorded, so working time leaves them listed.
            Storage.SetData(products.Select(x => new Product { Id = x.Id, PluginUpdate = true, PluginUpdateDate = DateTime.Now }).ToList());
            PluginContext.Log.Info($"Button FillStopList completed with results: {products.Count()} products added");
        }
        /// <summary>
        /// Runs every minute; new opening and closing times take effect on the next tick because
        /// CheckIsWorkingTime reads Settings.Default on every call.
        /// </summary>
        private void ReloadConfig(Object state)
        {
            Settings.Default.Reload();
            if (!Settings.Default.Enable)
            {
                PluginContext.Shutdown("Enable = false");
            }
        }

        /// <summary>
        /// Outside working time, a tagged product missing from productsIds counts as new: the cache
        /// is rebuilt, the product is recorded in Storage as a plugin update and put on the stop
        /// list.
        /// </summary>
        private void CheckProductAdded(IProduct product)
        {
            if (isWorkingTime) return;

            if (!productsIds.Contains(product.Id) && product.CheckTag())
            {
                // Rebuilt before the Storage check, so even when the empty-storage branch returns,
                // the same product is not treated as new again.
                productsIds = PluginContext.Operations.GetAllProducts().Where(x => x.CheckTag()).Select(x => x.Id).ToArray();

                // With Storage empty, only an error message is shown and the product stays off the
                // stop list.
                if (Storage.IsEmpty())
                {
                    PluginContext.Log.Info($"Added new product {product.Id} {product.Name} but storage is empty");
                    PluginContext.Operations.AddErrorMessage(
                        "Блюда Кафе не могут быть перемещены в стоп-лист. в нерабочее время Кафе Переместите блюда Кафе, доступные к заказу, вручную и обратитесь в службу поддержки",
                        "StopListManager");
                    return;
                }

                PluginContext.Log.Info($"Add new product {product.Id} {product.Name} to local list. Add to stop list");
                Storage.AddData(new Product { Id = product.Id, PluginUpdate = true, PluginUpdateDate = DateTime.Now });
                PluginContext.Operations.AddProductToStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
            }
        }

        /// <summary>
        /// Acts only when CheckIsWorkingTime differs from the cached isWorkingTime. Entering
        /// working time removes products that are both on the stop list and in Storage, then clears
        /// Storage. Leaving it puts every tagged product not yet listed onto the stop list and
        /// replaces Storage with them.
        /// </summary>
        private void CheckTime(Object state)
        {
            // Timer callbacks run on pool threads and can arrive while a transition is still
            // sleeping through its throttle; those ticks return here.
            if (updateInProccess) return;

            var newWorkingTime = CheckIsWorkingTime();

            if(isWorkingTime != newWorkingTime)
            {
                //Set new state
                try
                {
                    updateInProccess = true;
                    // Set before the work, so a transition that throws or returns early is not
                    // retried by later ticks; the catch block only reports it.
                    isWorkingTime = newWorkingTime;
                    PluginContext.Log.Info($"Set working time: {isWorkingTime}");

                    //Обновим локальный список, потому что мы его не синхронизировали во время работы
                    Storage.Refresh();
                    var data = Storage.GetData();
                    var cafeProducts = PluginContext.Operations.GetCafePoducts();
                    var currentStopListProductIds = PluginContext.Operations.GetStopListProductsRemainingAmounts()
                        .Select(x => x.Key.Product.Id);

                    if (isWorkingTime)
                    {
                        // With no stored entries the tagged products stay listed and an error
                        // message is shown; the finally block still clears updateInProccess.
                        if (Storage.IsEmpty())
                        {
                            PluginContext.Log.Info("Local stop list is empty. Generate error message");
                            PluginContext.Operations.AddErrorMessage(
                                "Локальный список отсутствует. Блюда Кафе не могут быть удалены из стоп-листа в рабочее время Кафе. Удалите блюда Кафе, доступные к заказу вручную и обратитесь в службу поддержки",
                                "StopListManager");
                            return;
                        }
                            

                        int counter = 0;
                        var data_ids = data.Select(x => x.Id).ToList();
                        var products = cafeProducts
                            .Where(product => currentStopListProductIds.Contains(product.Id))
                            .Where(product => data_ids.Contains(product.Id)).ToList();
                        // Cleared before the removals, so if one throws, Storage is already empty
                        // while the remaining products stay on the stop list.
                        Storage.RemoveAllData();

                        products.ForEach(product => {
                            counter++;
                            if (counter == 5)
                            {
                                System.Threading.Thread.Sleep(500);
                                counter = 0;
                            }
                            PluginContext.Operations.RemoveProductFromStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                            PluginContext.Log.Info($"Completed - RemoveProductFromStopList {product.Id} {product.Name}");
                        });
                        PluginContext.Log.Info($"Removed from stop list {products.Count} products, local stop list count {data_ids.Count}");
                    }
                    else
                    {
                        int counter = 0;
                        var products = cafeProducts.Where(product => !currentStopListProductIds.Contains(product.Id)).ToList();
                        // Replaced before the adds, so the entries already exist, marked as plugin
                        // updates, before any notification the adds produce.
                        Storage.SetData(products.Select(x => new Product { Id = x.Id, PluginUpdate = true, PluginUpdateDate = DateTime.Now }).ToList());
                        products.ForEach(product => {
                            counter++;
                            if (counter == 5)
                            {
                                System.Threading.Thread.Sleep(500);
                                counter = 0;
                            }
                            PluginContext.Operations.AddProductToStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                            PluginContext.Log.Info($"Completed - AddProductToStopList {product.Id} {product.Name}");
                        });
                        PluginContext.Log.Info($"Added to stop list {products.Count} products");
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.Message, ex);
                    // isWorkingTime already holds the new state here, so the message matches the
                    // direction of the failed transition.
                    if (!isWorkingTime)
                    {
                        PluginContext.Operations.AddErrorMessage("Блюда Кафе не могут быть перемещены в стоп-лист в нерабочее время Кафе. Переместите блюда Кафе, доступные к заказу, вручную и обратитесь в службу поддержки", "StopListManager");
                    }
                    else
                    {
                        PluginContext.Operations.AddErrorMessage("Блюда Кафе не могут быть удалены из стоп-листа в рабочее время Кафе. Удалите блюда Кафе, доступные к заказу вручную и обратитесь в службу поддержки", "StopListManager");
                    }
                }
                finally
                {
                    updateInProccess = false;
                }
            }
        }

        /// <summary>
        /// Applies the current state once at startup without waiting for a transition. It differs
        /// from CheckTime in two ways: it returns without a message when Storage is empty during
        /// working time, and it calls AddRangeData rather than SetData for the products it lists.
        /// </summary>
        private void FirstCheck()
        {
            if (updateInProccess) return;
            try
            {
                updateInProccess = true;
                var data = Storage.GetData();
                var cafeProducts = PluginContext.Operations.GetCafePoducts();
                var currentStopListProductIds = PluginContext.Operations.GetStopListProductsRemainingAmounts()
                    .Select(x => x.Key.Product.Id);

                if (isWorkingTime)
                {
                    if (Storage.IsEmpty())
                        return;

                    int counter = 0;
                    var data_ids = data.Select(x => x.Id).ToList();                    
                    var products = cafeProducts
                        .Where(product => currentStopListProductIds.Contains(product.Id))
                        .Where(product => data_ids.Contains(product.Id)).ToList();
                    Storage.RemoveAllData();

                    products.ForEach(product => {
                        counter++;
                        if (counter == 5)
                        {
                            System.Threading.Thread.Sleep(500);
                            counter = 0;
                        }
                        PluginContext.Operations.RemoveProductFromStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                        PluginContext.Log.Info($"Completed - RemoveProductFromStopList {product.Id} {product.Name}");
                    });
                    PluginContext.Log.Info($"Removed from stop list {products.Count} products, local stop list count {data_ids.Count}");
                }
                else
                {
                    int counter = 0;
                    var products = cafeProducts.Where(product => !currentStopListProductIds.Contains(product.Id)).ToList();
                    Storage.AddRangeData(products.Select(x => new Product { Id = x.Id, PluginUpdate = true, PluginUpdateDate = DateTime.Now }).ToList());
                    products.ForEach(product => {
                        counter++;
                        if (counter == 5)
                        {
                            System.Threading.Thread.Sleep(500);
                            counter = 0;
                        }
                        PluginContext.Operations.AddProductToStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                        PluginContext.Log.Info($"Completed - AddProductToStopList {product.Id} {product.Name}");
                    });
                    PluginContext.Log.Info($"Added to stop list {products.Count} products");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
                if (!isWorkingTime)
                {
                    PluginContext.Operations.AddErrorMessage("Блюда Кафе не могут быть перемещены в стоп-лист в нерабочее время Кафе. Переместите блюда Кафе, доступные к заказу, вручную и обратитесь в службу поддержки", "StopListManager");
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage("Блюда Кафе не могут быть удалены из стоп-листа в рабочее время Кафе. Удалите блюда Кафе, доступные к заказу вручную и обратитесь в службу поддержки", "StopListManager");
                }
            }
            finally
            {
                updateInProccess = false;
            }
        }

        /// <summary>
        /// Both bounds are exclusive: with 10:00 and 22:00, 12:00 is working time and 10:00 is not.
        /// When opening is later than closing, the range wraps past midnight: with 20:00 and 02:00,
        /// both 23:00 and 01:00 are working time and 12:00 is not. Equal bounds give no working
        /// time.
        /// </summary>
        private Boolean CheckIsWorkingTime()
        {
            var t = DateTime.Now.TimeOfDay;

            if(Settings.Default.OpeningTime <= Settings.Default.ClosingTime)
            {
                return Settings.Default.OpeningTime < t && t < Settings.Default.ClosingTime;
            }
            else
            {
                return Settings.Default.OpeningTime < t || t < Settings.Default.ClosingTime;
            }
        }
        
        /// <summary>
        /// Acts only outside working time and ignores ChangedProducts. Tagged products that appear
        /// on the stop list are only logged, unless Storage marks them as a plugin update from the
        /// last five seconds. Tagged products that leave it are put back and recorded in Storage
        /// under the same exception. Exceptions are logged and not rethrown.
        /// </summary>
        private void StopListChanged(ChangeList changes)
        {
            try
            {
                if (isWorkingTime) return;

                //Проверим что каких то продуктов не добавилось в стоп лист
                foreach (var productAndSize in changes.AddedProducts)
                {
                    var product = productAndSize.Key.Product;

                    if(product.CheckTag())
                    {
                        var value = Storage.GetData(product.Id);
                        // The first notification that sees a PluginUpdate flag clears it, whether
                        // or not the five-second window has passed; an entry with no date is
                        // skipped outright.
                        if (value != null && value.PluginUpdate)
                        {
                            value.PluginUpdate = false;
                            if (value.PluginUpdateDate == null)
                                continue;
                            // Skips changes within 5 seconds of the plug-in's own update.
                            if (DateTime.Now - value.PluginUpdateDate.Value < new TimeSpan(0, 0, 5))
                                continue;
                        }


                        PluginContext.Log.Warn($"Product {product.Id} {product.Name} in AddedProducts while is not working time");
                    }
                }

                //Проверим что каких то продуктов не удалилось из в стоп лист
                foreach (var productAndSize in changes.DeletedProducts)
                {
                    var product = productAndSize.Key.Product;

                    if (product.CheckTag())
                    {
                        // An empty Storage ends the whole pass with an error message, leaving this
                        // product and any later deleted ones off the stop list.
                        if(Storage.IsEmpty())
                        {
                            PluginContext.Log.Info($"StopListChanged {product.Id} {product.Name} not in stop list. Local list is empty");
                            PluginContext.Operations.AddErrorMessage(
                                "Блюда Кафе не могут быть перемещены в стоп-лист. в нерабочее время Кафе Переместите блюда Кафе, доступные к заказу, вручную и обратитесь в службу поддержки",
                                "StopListManager");
                            return;
                        }

                        var value = Storage.GetData(product.Id);
                        if(value != null && value.PluginUpdate)
                        {
                            value.PluginUpdate = false;
                            if (value.PluginUpdateDate == null)
                                continue;
                            if (DateTime.Now - value.PluginUpdateDate.Value < new TimeSpan(0, 0, 5))
                                continue;
                        }                            

                        PluginContext.Log.Info($"Add {product.Id} {product.Name} to local list because it was removed from stop list. Add to stop list");

                        // In both branches the entry is marked as a plugin update with the current
                        // time, so the notification caused by the re-add is not warned about.
                        if (value == null)
                        {
                            Storage.AddData(new Product { Id = product.Id, PluginUpdate = true, PluginUpdateDate = DateTime.Now });
                        }
                        else
                        {
                            value.PluginUpdate = true;
                            value.PluginUpdateDate = DateTime.Now;
                        }
                        PluginContext.Operations.AddProductToStopList(product, null, PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
            }
        }
    }
}
