/*
 * Drives the plug-in through StandInFront with xUnit and checks the front's stop list and the
 * local list file StopListData.json. Each test makes a fresh front, hands it to PluginContext and
 * sets the working hours through Settings.Default relative to the current time. It then starts the
 * plug-in, acts as cashier or back office on the front, and reads back the stop list, menus, error
 * messages, log and file. Dispose disposes the last plug-in started and reloads the settings, so
 * changed hours and Enable stay out of the next test. One test instead runs the example program
 * under Mono and edits its config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.StopListManagerPlugin.Properties;
using Xunit;

// PluginContext and Storage are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.StopListManagerPlugin.Tests
{
    public sealed class PluginTests : IDisposable
    {
        private const string Fill = "Перенести блюда в стоп лист";
        private const string Clear = "Удалить блюда из стоп листа";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and starts
        /// with no local list; every front made within one test shares it.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "StopListManagerTests", Guid.NewGuid().ToString());
        private StandInFront front;
        private Plugin plugin;

        /// <summary>
        /// Reload throws away the in-memory setting changes the tests make (Enable and the hours)
        /// by reading the stored values again.
        /// </summary>
        public void Dispose()
        {
            plugin?.Dispose();
            Settings.Default.Reload();
        }

        [Fact]
        public void StartAfterHoursPutsTaggedDishesOnTheStopListAndIntoTheLocalList()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var tea = Dish("Tea", false);
            var stoppedBefore = Dish("Soup", true);
            // Soup is tagged but was stopped before the start, so the plug-in is expected to leave
            // it out of its local list.
            front.AddProductToStopList(stoppedBefore, null, null);
            AfterHours();
            Start();

            Assert.True(Stopped(dish));
            Assert.False(Stopped(tea));
            Assert.Equal(new[] { dish.Id }, LocalList());

            // A restart after hours keeps the dishes that the plug-in stopped before it.
            plugin.Dispose();
            // The second plug-in starts with the file the first one wrote and must still not claim
            // Soup.
            Start();
            Assert.Equal(new[] { dish.Id }, LocalList());
        }

        [Fact]
        public void RestartInWorkingHoursTakesOffOnlyTheDishesOfTheLocalList()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var stoppedByCashier = Dish("Soup", true);
            front.AddProductToStopList(stoppedByCashier, null, null);
            AfterHours();
            // The first start, after hours, writes the local list and is disposed at once; the
            // second, in working hours, must take off Borscht and leave the cashier's Soup.
            Start().Dispose();
            WorkingHours();
            Start();

            Assert.False(Stopped(dish));
            Assert.True(Stopped(stoppedByCashier));
            Assert.Empty(LocalList());
        }

        [Fact]
        public void StartDisabledOrOnAnotherTerminalShutsDown()
        {
            NewFront();
            // Changed in memory only; the plug-ins made here aren't stored in the plugin field,
            // and the test reads only the shutdown reason and the menu.
            Settings.Default["Enable"] = false;
            new Plugin();
            Assert.Equal("Enable = false", front.ShutdownReason);
            Assert.Empty(front.PluginsMenu);

            Settings.Default["Enable"] = true;
            // A new front starts with no ShutdownReason, so the assertion below sees only the
            // second plug-in's reason.
            NewFront().IsMainTerminal = false;
            new Plugin();
            Assert.Equal("Not main terminal", front.ShutdownReason);
            Assert.Empty(front.PluginsMenu);
        }

        [Fact]
        public void FillButtonStopsTheTaggedDishesNotYetStopped()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var tea = Dish("Tea", false);
            var stoppedBefore = Dish("Soup", true);
            front.AddProductToStopList(stoppedBefore, null, null);
            WorkingHours();
            Start();
            Click(front.PluginsMenu, Fill);

            Assert.True(Stopped(dish));
            Assert.False(Stopped(tea));
            Assert.Equal(new[] { dish.Id }, LocalList());

            front.RemoveProductFromStopList(dish, null, null);
            // The fill caption in the Windows service menu must stop the dish again after the test
            // took it off.
            Click(front.WindowsServiceMenu, Fill);
            Assert.True(Stopped(dish));
        }

        [Fact]
        public void ClearButtonTakesOffTheTaggedDishesAndEmptiesTheLocalList()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var tea = Dish("Tea", false);
            AfterHours();
            Start();
            // Tea is untagged and stopped by hand after the start; Clear must leave it on.
            front.AddProductToStopList(tea, null, null);
            Click(front.PluginsMenu, Clear);

            // After hours too: the plug-in's own removals are not taken for a cashier's and put back.
            Assert.False(Stopped(dish));
            Assert.True(Stopped(tea));
            Assert.Empty(LocalList());
        }

        [Fact]
        public void ClosingStopsTheTaggedDishesAndOpeningTakesOffTheLocalList()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            WorkingHours();
            Start();

            AfterHours();
            // Nothing here tells the plug-in that the hours changed, so it has to notice by
            // itself; the test polls for up to 10 s.
            Assert.True(WaitFor(() => Stopped(dish), 10));
            Assert.Equal(new[] { dish.Id }, LocalList());
            WorkingHours();
            Assert.True(WaitFor(() => !Stopped(dish), 5));
            Assert.Empty(LocalList());

            // Closed with the dish stopped by a cashier, then opened with an empty local list.
            front.AddProductToStopList(dish, null, null);
            AfterHours();
            // Waits until the plug-in has logged that line three times, so this closing has been
            // taken up before the hours change again.
            Assert.True(WaitFor(() => front.LogLines.Count(x => x.StartsWith("INFO Set working time")) == 3, 5));
            WorkingHours();
            // This opening finds an empty local list: one error message is expected and the
            // cashier's stop stays.
            Assert.True(WaitFor(() => front.ErrorMessages.Any(), 5));
            Assert.StartsWith("Локальный список отсутствует.", front.ErrorMessages.Single());
            Assert.True(Stopped(dish));
        }

        [Fact]
        public void AfterHoursATaggedDishThatACashierTakesOffIsPutBack()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var tea = Dish("Tea", false);
            var stoppedBefore = Dish("Soup", true);
            front.AddProductToStopList(stoppedBefore, null, null);
            AfterHours();
            Start();

            // Tea is untagged, so its add and removal by hand stand; Soup is tagged, so its
            // removal is undone and it joins the local list after Borscht.
            front.AddProductToStopList(tea, null, null);
            front.RemoveProductFromStopList(tea, null, null);
            front.RemoveProductFromStopList(stoppedBefore, null, null);
            // Within 5 s of the plug-in's own add, whose notification used up the one skip.
            front.RemoveProductFromStopList(dish, null, null);
            Assert.False(Stopped(tea));
            Assert.True(Stopped(stoppedBefore));
            Assert.True(Stopped(dish));
            Assert.Equal(new[] { dish.Id, stoppedBefore.Id }, LocalList());

            // After Clear the plug-in is expected not to put Borscht back and to add one error
            // message instead.
            Click(front.PluginsMenu, Clear);
            front.AddProductToStopList(dish, null, null);
            front.RemoveProductFromStopList(dish, null, null);
            Assert.False(Stopped(dish));
            Assert.StartsWith("Блюда Кафе не могут быть перемещены в стоп-лист.", front.ErrorMessages.Single());
        }

        [Fact]
        public void AfterHoursADishNewlyGivenTheTagIsStopped()
        {
            NewFront();
            Dish("Borscht", true);
            var tea = Dish("Tea", false);
            var cake = Dish("Cake", false);
            var pie = Dish("Pie", false);
            AfterHours();
            Start();

            front.SetTag(tea, "Кафе", "Yes");
            Assert.True(Stopped(tea));
            Assert.Contains(tea.Id, LocalList());

            Click(front.PluginsMenu, Clear);
            front.SetTag(cake, "Кафе", "Yes");
            Assert.False(Stopped(cake));
            Assert.StartsWith("Блюда Кафе не могут быть перемещены в стоп-лист.", front.ErrorMessages.Single());

            // ErrorMessages belongs to the front, which outlives the plug-in restart, so Single
            // below means tagging Pie added no second message.
            plugin.Dispose();
            WorkingHours();
            Start();
            front.SetTag(pie, "Кафе", "Yes");
            Assert.False(Stopped(pie));
            Assert.Single(front.ErrorMessages);
        }

        [Fact]
        public void EnableSetToFalseInTheConfigShutsThePluginDownWithinAMinute()
        {
            // Mono reads the settings from the running program's .config, so the example plays the front here.
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var config = Path.Combine(folder, "example.exe.config");
            var original = File.ReadAllText(config);
            // Standard input is redirected but never written, so the example never reads a quit
            // command.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "example.exe")}\" Borscht:Кафе=Yes")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var example = Process.Start(start))
            {
                try
                {
                    string line;
                    // Skips output up to the help line, which the example prints only after
                    // creating the plug-in, so the plug-in has started under the old config.
                    while ((line = example.StandardOutput.ReadLine()) != null && !line.StartsWith("Commands:"))
                    {
                    }
                    // A plain text replace that turns every True value in the config to False,
                    // Enable's among them.
                    File.WriteAllText(config, original.Replace("<value>True</value>", "<value>False</value>"));

                    // Reading on another task lets Wait give up after 75 s, a minute plus slack,
                    // even while ReadLine blocks; the line matched is the one the example's
                    // ShutdownRequested handler prints.
                    var stops = Task.Run(() =>
                    {
                        while ((line = example.StandardOutput.ReadLine()) != null)
                            if (line == "The front stops the plug-in: Enable = false")
                                return true;
                        return false;
                    });
                    Assert.True(stops.Wait(75000) && stops.Result);
                }
                finally
                {
                    // Restores the config whatever the outcome, and kills the example if it hasn't
                    // exited.
                    File.WriteAllText(config, original);
                    if (!example.HasExited)
                        example.Kill();
                }
            }
        }

        [Fact]
        public void DisposedPluginAnswersNothing()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var tea = Dish("Tea", false);
            AfterHours();
            Start().Dispose();

            Assert.Empty(front.PluginsMenu);
            front.SetTag(tea, "Кафе", "Yes");
            Assert.False(Stopped(tea));
            WorkingHours();
            // Seven seconds in working hours with the plug-in disposed: the dish stays stopped,
            // and a removal by hand is not undone.
            Thread.Sleep(7000);
            Assert.True(Stopped(dish));
            front.RemoveProductFromStopList(dish, null, null);
            Assert.False(Stopped(dish));
        }

        [Theory]
        [InlineData(-1, 1, true)]
        [InlineData(1, 2, false)]
        [InlineData(-2, -1, false)]
        [InlineData(-1, -2, true)]
        [InlineData(2, 1, true)]
        [InlineData(1, -1, false)]
        [InlineData(-1, -1, false)]
        public void WorkingHoursExcludeBothBoundsAndWrapMidnight(double opening, double closing, bool working)
        {
            // Offsets are hours from now. (-1, 1): open. (1, 2) and (-2, -1): closed. (-1, -2):
            // closing falls before opening, so the hours run through midnight, open. (2, 1): now
            // is before the closing, open. (1, -1): now lies between closing and opening, closed.
            // (-1, -1): equal bounds leave no open time.
            NewFront();
            var dish = Dish("Borscht", true);
            Hours(opening, closing);
            Start();

            Assert.Equal(!working, Stopped(dish));
        }

        [Fact]
        public void ComparerMatchesEntriesByProductAndSize()
        {
            NewFront();
            var dish = front.AddProduct("Borscht");
            var size = Guid.NewGuid();
            // Entries whose amounts differ, to show the comparer matches on product id and size
            // only, with a null size equal only to a null size.
            KeyValuePair<ProductAndSize, decimal> Entry(IProduct product, Guid? guidSize, decimal amount) =>
                new KeyValuePair<ProductAndSize, decimal>(new ProductAndSize(product, guidSize), amount);
            var comparer = new ProductsComparer();

            Assert.True(comparer.Equals(Entry(dish, size, 1), Entry(dish, size, 2)));
            Assert.Equal(comparer.GetHashCode(Entry(dish, size, 1)), comparer.GetHashCode(Entry(dish, size, 2)));
            Assert.True(comparer.Equals(Entry(dish, null, 1), Entry(dish, null, 0)));
            Assert.False(comparer.Equals(Entry(dish, size, 0), Entry(dish, Guid.NewGuid(), 0)));
            Assert.False(comparer.Equals(Entry(dish, size, 0), Entry(dish, null, 0)));
            Assert.False(comparer.Equals(Entry(dish, null, 0), Entry(dish, size, 0)));
            Assert.False(comparer.Equals(Entry(dish, null, 0), Entry(front.AddProduct("Tea"), null, 0)));
        }

        [Fact]
        public void CheckTagWantsTheGroupAndTheValueOnOneTag()
        {
            NewFront();
            var dish = Dish("Borscht", true);
            var otherValue = front.AddProduct("Tea");
            front.SetTag(otherValue, "Кафе", "No");
            var otherGroup = front.AddProduct("Cake");
            front.SetTag(otherGroup, "Бар", "Yes");
            var apart = front.AddProduct("Pie");
            front.SetTag(apart, "Кафе", "No");
            front.SetTag(apart, "Бар", "Yes");

            // CheckTag is expected to be true only when one tag carries both group Кафе and value
            // Yes; Pie has them on two separate tags.
            Assert.True(dish.CheckTag());
            Assert.False(otherValue.CheckTag());
            Assert.False(otherGroup.CheckTag());
            Assert.False(apart.CheckTag());
        }

        /// <summary>
        /// Each front is handed to PluginContext at once, before any plug-in made afterwards looks
        /// it up.
        /// </summary>
        private StandInFront NewFront()
        {
            front = new StandInFront(dataFolder);
            PluginContext.Front = front;
            return front;
        }

        private IProduct Dish(string name, bool tagged)
        {
            var dish = front.AddProduct(name);
            if (tagged)
                front.SetTag(dish, "Кафе", "Yes");
            return dish;
        }

        /// <summary>
        /// Keeps only the latest plug-in for Dispose; earlier ones are disposed by the test itself
        /// or not at all.
        /// </summary>
        private Plugin Start() => plugin = new Plugin();

        /// <summary>
        /// Opening in 1 h and closing in 2 h puts now outside the hours; WorkingHours, opened 1 h
        /// ago and closing in 1 h, puts it inside.
        /// </summary>
        private static void AfterHours() => Hours(1, 2);

        private static void WorkingHours() => Hours(-1, 1);

        /// <summary>
        /// Opening and closing this many hours from now, as times of day.
        /// </summary>
        private static void Hours(double opening, double closing)
        {
            var now = DateTime.Now.TimeOfDay;
            // The double remainder keeps the time of day in [0, 24 h): at 00:30 with -1 h, the
            // ticks of -00:30 keep their sign under %, adding a day gives 23:30, and the last %
            // leaves it; at 23:30 with +1 h, 24:30 becomes 00:30.
            TimeSpan FromNow(double hours) => TimeSpan.FromTicks(
                ((now + TimeSpan.FromHours(hours)).Ticks % TimeSpan.TicksPerDay + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
            Settings.Default["OpeningTime"] = FromNow(opening);
            Settings.Default["ClosingTime"] = FromNow(closing);
        }

        /// <summary>
        /// Counts an entry of any size for the dish.
        /// </summary>
        private bool Stopped(IProduct dish) =>
            front.GetStopListProductsRemainingAmounts().Keys.Any(x => x.Product.Id == dish.Id);

        /// <summary>
        /// Ids in file order; the file must exist, since File.ReadAllText throws otherwise.
        /// </summary>
        private Guid[] LocalList() =>
            JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(Path.Combine(dataFolder, "StopListData.json")))
                .Select(x => x.Id).ToArray();

        /// <summary>
        /// Single fails the test when the caption is missing or appears twice in the menu.
        /// </summary>
        private static void Click(List<MenuButton> menu, string caption) => menu.Single(x => x.Caption == caption).Click();

        /// <summary>
        /// Polls every 100 ms and checks once more at the end, so a condition met right at the
        /// deadline still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            return condition();
        }
    }
}
