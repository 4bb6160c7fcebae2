// Plays the front's part: sets up the stand-in front with the dishes named in the arguments,
// creates the plug-in as the front does, then passes typed commands on to the front.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.StopListManagerPlugin;

static class Program
{
    private const string Help =
        "Commands: tag <dish> <group>=<value> | untag <dish> <group> | stop <dish> | unstop <dish> | click <number> | list | quit";

    private static void Main(string[] args)
    {
        // Both directions use UTF-8 without a byte-order mark, so Cyrillic tag groups in arguments
        // and typed commands come through and no stray bytes come before the first line of output.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        var front = new StandInFront(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"))
        {
            IsMainTerminal = !args.Contains("--not-main")
        };
        // Each dish is a name, optionally with a tag: "Borscht:Кафе=Yes".
        foreach (var dish in args.Where(x => x != "--not-main").Select(x => x.Split(new[] { ':' }, 2)))
        {
            // Split with a limit of two: "Borscht:Кафе=Yes" gives the dish "Borscht" and the text
            // "Кафе=Yes", which the next split turns into group "Кафе" and value "Yes"; an
            // argument with no '=' after the colon, such as "Tea:Кафе", adds the dish untagged.
            var product = front.AddProduct(dish[0]);
            var tag = dish.Length > 1 ? dish[1].Split(new[] { '=' }, 2) : null;
            if (tag?.Length == 2)
                front.SetTag(product, tag[0], tag[1]);
        }

        // Declared before the handler so the handler can dispose the plug-in; if the plug-in asks
        // to stop while its constructor still runs, plugin is still null and only the exit
        // happens.
        Plugin plugin = null;
        front.ShutdownRequested += reason =>
        {
            Console.WriteLine($"The front stops the plug-in: {reason}");
            plugin?.Dispose();
            Environment.Exit(0);
        };
        // Must come before the plug-in is created, since PluginContext forwards every service to
        // this property.
        PluginContext.Front = front;
        plugin = new Plugin();
        PrintButtons(front);
        Console.WriteLine(Help);

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // The dish name is everything between the verb and the last space, so names may hold
            // spaces but tag groups can't: "tag Red soup Кафе=Yes" gives the dish "Red soup" and
            // the tag "Кафе=Yes".
            var verb = line.Trim().Split(' ')[0];
            var rest = line.Trim().Substring(verb.Length).Trim();
            var split = rest.LastIndexOf(' ');
            IProduct dish;
            switch (verb)
            {
                case "tag":
                case "untag":
                    var tag = rest.Substring(split + 1).Split(new[] { '=' }, 2);
                    // Rejects a rest of one word (no last space), a tag without '=' and an untag
                    // with one; the tag split above runs first but is harmless then, because
                    // Substring(0) is the whole rest.
                    if (split < 0 || (verb == "tag") != (tag.Length == 2))
                        Console.WriteLine(Help);
                    else if ((dish = Dish(front, rest.Substring(0, split))) != null && verb == "tag")
                        front.SetTag(dish, tag[0], tag[1]);
                    else if (dish != null)
                        front.RemoveTag(dish, tag[0]);
                    break;
                case "stop":
                    // Acts as a cashier would, with no size, so the plug-in sees a stop list
                    // change it did not make; StandInFront accepts any pin.
                    if ((dish = Dish(front, rest)) != null)
                        front.AddProductToStopList(dish, null, front.AuthenticateByPin("cashier"));
                    break;
                case "unstop":
                    if ((dish = Dish(front, rest)) != null)
                        front.RemoveProductFromStopList(dish, null, front.AuthenticateByPin("cashier"));
                    break;
                case "click":
                    // Numbers count from 1 in the order PrintButtons shows. The list is rebuilt
                    // for each click, so buttons the plug-in has removed are gone, and a bad
                    // number reprints the list.
                    var buttons = Buttons(front);
                    if (int.TryParse(rest, out var number) && number >= 1 && number <= buttons.Count)
                        buttons[number - 1].Item2.Click();
                    else
                        PrintButtons(front);
                    break;
                case "list":
                    Console.WriteLine("Stop list:");
                    foreach (var entry in front.GetStopListProductsRemainingAmounts())
                        Console.WriteLine($"  {entry.Key.Product.Name}: {entry.Value.Item1} left");
                    Console.WriteLine("Local list (StopListData.json):");
                    // Each entry shows the name of the catalogue product with the same id, or the
                    // id when no current product has it.
                    foreach (var item in Storage.GetData())
                        Console.WriteLine($"  {front.GetAllProducts().FirstOrDefault(x => x.Id == item.Id)?.Name ?? item.Id.ToString()}");
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }
        // The front disposes the plug-in when it closes.
        plugin.Dispose();
    }

    private static IProduct Dish(StandInFront front, string name)
    {
        var dish = front.FindProduct(name);
        if (dish == null)
            Console.WriteLine($"No dish named \"{name}\".");
        return dish;
    }

    /// <summary>
    /// Plug-ins menu first, then the Windows service menu; this order is what both printing and
    /// clicking number by.
    /// </summary>
    private static List<(string, MenuButton)> Buttons(StandInFront front) =>
        front.PluginsMenu.Select(x => ("plug-ins menu", x))
            .Concat(front.WindowsServiceMenu.Select(x => ("Windows service menu", x))).ToList();

    private static void PrintButtons(StandInFront front)
    {
        var buttons = Buttons(front);
        for (var i = 0; i < buttons.Count; i++)
            Console.WriteLine($"{i + 1}. {buttons[i].Item1}: {buttons[i].Item2.Caption}");
    }
}
