// Stand-in for the POS host program, which can't be had here: it implements the stubs/Resto.Front.Api services in
// memory with a fixed restaurant, terminal, terminals group and user (PIN 1234), sets PluginContext, loads the plug-in as the
// real host does and drives it with the commands of Execute, one a line of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace FrontHost {
  public class Host: IOperationService, INotificationService, ILog, IViewManager, IRestaurant, ITerminalSettings {
    const string Usage = "order <table> <number> | add <product> <amount> <price> | modifier <product>"
      + " | delete-item <n> <removal type> [comment] | delete-modifiers <n> <removal type> [comment]"
      + " | delete-order | cancel-bill | storno | menu [n] | closed-order [n] | quit";

    // One named thing of the host: the terminal, its group, the user, a product or modifier, a removal type.
    class Named: ITerminal, ITerminalsGroup, IUser, ICredentials, IProduct, IRemovalType, IOrderModifierItem {
      public Guid Id { get; set; }
      public string Name { get; set; }
    }

    class Table: ITable {
      public int Number { get; set; }
    }

    class Item: IOrderProductItem {
      public IProduct Product { get; set; }
      public decimal Amount { get; set; }
      public decimal Price { get; set; }
      public decimal ResultSum => Amount * Price;
      public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
    }

    class Order: IOrder {
      public int Number { get; set; }
      public IReadOnlyList<ITable> Tables { get; set; }
      public List<Item> Items { get; } = new List<Item>();
      public decimal FullSum => Items.Sum(item => item.ResultSum);
      public decimal ResultSum => FullSum;
    }

    class DeletionMethod: IDeletionMethod {
      public string Comment { get; set; }
      public IRemovalType RemovalType { get; set; }
    }

    readonly Named terminal = new Named { Id = new Guid("6f1c2a7e-3b1d-4c55-9a0e-2d7f4b8e9c01"), Name = "Terminal 1" };
    readonly Named terminalsGroup = new Named { Id = new Guid("0d9e8f7a-6b5c-4d3e-8f21-a0b1c2d3e4f5"), Name = "Main hall" };
    readonly Named user = new Named { Id = Guid.NewGuid(), Name = "Cashier" };
    const string UserPin = "1234";
    readonly List<(string caption, Action<ValueTuple<IViewManager>> callback)> menuButtons = new List<(string, Action<ValueTuple<IViewManager>>)>();
    readonly List<(string caption, Action<(IViewManager, IOrder)> callback)> closedOrderButtons = new List<(string, Action<(IViewManager, IOrder)>)>();
    readonly Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)> beforeDeletePrintedItems
      = new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)>();
    readonly Subject<(IOrder, IUser, IViewManager)> beforeDeleteOrder = new Subject<(IOrder, IUser, IViewManager)>();
    readonly Subject<(IOrder, IUser)> orderBillCancelled = new Subject<(IOrder, IUser)>();
    readonly Subject<(IOrder, Guid, IUser)> orderStorned = new Subject<(IOrder, Guid, IUser)>();
    Order order;
    IFrontPlugin plugin;

    public Host() {
      PluginContext.Operations = this;
      PluginContext.Notifications = this;
      PluginContext.Log = this;
    }

    // Creates the plug-in class of the assembly, as the real host does.
    public IFrontPlugin Load(string path) {
      var type = Assembly.LoadFrom(path).GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
      return plugin = (IFrontPlugin)Activator.CreateInstance(type);
    }

    // Runs one command; false once the host is to end.
    public bool Execute(string line) {
      var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      try {
        switch(words.FirstOrDefault()) {
          case "order":
            order = new Order { Tables = new[] { new Table { Number = int.Parse(words[1]) } }, Number = int.Parse(words[2]) };
            Console.WriteLine($"Order {order.Number} opened at table {words[1]}");
            break;
          case "add":
            order.Items.Add(new Item { Product = new Named { Id = Guid.NewGuid(), Name = words[1] },
              Amount = decimal.Parse(words[2], CultureInfo.InvariantCulture), Price = decimal.Parse(words[3], CultureInfo.InvariantCulture) });
            Console.WriteLine($"Item {order.Items.Count} added: {words[1]}");
            break;
          case "modifier":
            order.Items.Last().Modifiers.Add(new Named { Id = Guid.NewGuid(), Name = words[1] });
            Console.WriteLine($"Modifier added: {words[1]}");
            break;
          case "delete-item":
          case "delete-modifiers":
            var item = order.Items[int.Parse(words[1]) - 1];
            var deletionMethod = new DeletionMethod { RemovalType = new Named { Name = words[2] }, Comment = string.Join(" ", words.Skip(3)) };
            if(words[0] == "delete-modifiers") {
              beforeDeletePrintedItems.OnNext((order, new IOrderRootItem[0], item.Modifiers.ToArray(), deletionMethod, user, this));
              item.Modifiers.Clear();
              Console.WriteLine($"Modifiers of item {words[1]} deleted");
              break;
            }
            beforeDeletePrintedItems.OnNext((order, new[] { item }, new IOrderModifierItem[0], deletionMethod, user, this));
            order.Items.Remove(item);
            Console.WriteLine($"Item {words[1]} deleted: {item.Product.Name}");
            break;
          case "delete-order":
            beforeDeleteOrder.OnNext((order, user, this));
            Console.WriteLine($"Order {order.Number} deleted");
            order = null;
            break;
          case "cancel-bill":
            Console.WriteLine($"Bill of order {order.Number} cancelled");
            orderBillCancelled.OnNext((order, user));
            break;
          case "storno":
            StornoOrder(order, user);
            break;
          case "menu":
            Press(menuButtons.Select(button => button.caption), words, n => menuButtons[n].callback(ValueTuple.Create<IViewManager>(this)));
            break;
          case "closed-order":
            Press(closedOrderButtons.Select(button => button.caption), words, n => closedOrderButtons[n].callback((this, order)));
            break;
          case "quit":
            plugin.Dispose();
            return false;
          default:
            Console.WriteLine(Usage);
            break;
        }
      } catch(OperationCanceledException e) {
        Console.WriteLine("Operation cancelled: " + e.Message);
      } catch(Exception e) {
        Console.WriteLine("Error: " + e.Message);
      }
      return true;
    }

    // Lists the buttons, or presses button n.
    static void Press(IEnumerable<string> captions, string[] words, Action<int> press) {
      if(words.Length > 1) {
        press(int.Parse(words[1]) - 1);
      } else {
        Console.WriteLine(string.Join("\n", captions.Select((caption, i) => $"{i + 1}. {caption}")));
      }
    }

    public IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback) {
      var button = (caption, callback);
      menuButtons.Add(button);
      return Disposable.Create(() => menuButtons.Remove(button));
    }

    public IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager viewManager, IOrder order)> callback, string iconGeometry) {
      var button = (caption, callback);
      closedOrderButtons.Add(button);
      return Disposable.Create(() => closedOrderButtons.Remove(button));
    }

    public ICredentials AuthenticateByPin(string pin) => pin == UserPin ? user : null;

    public void StornoOrder(IOrder order, ICredentials credentials) {
      if(credentials == null) throw new UnauthorizedAccessException("wrong PIN");
      Console.WriteLine($"Order {order.Number} stornoed");
      orderStorned.OnNext((order, Guid.NewGuid(), user));
    }

    public IRestaurant GetHostRestaurant() => this;
    public ITerminal GetHostTerminal() => terminal;
    public ITerminalsGroup GetHostTerminalsGroup() => terminalsGroup;
    public ITerminalSettings GetHostTerminalSettings() => this;
    public void AddWarningMessage(string message, string title) => Console.WriteLine($"[warning] {title}: {message}");
    public void AddErrorMessage(string message, string title) => Console.WriteLine($"[error] {title}: {message}");

    public IObservable<(IOrder order, IReadOnlyCollection<IOrderRootItem> items, IReadOnlyCollection<IOrderModifierItem> modifiers,
      IDeletionMethod deletionMethod, IUser user, IViewManager viewManager)> BeforeDeletePrintedItems => beforeDeletePrintedItems;
    public IObservable<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder => beforeDeleteOrder;
    public IObservable<(IOrder order, IUser user)> OrderBillCancelled => orderBillCancelled;
    public IObservable<(IOrder order, Guid stornoId, IUser user)> OrderStorned => orderStorned;

    public void Info(string message) => Console.WriteLine("[log] " + message);
    public void Warn(string message) => Console.WriteLine("[log warn] " + message);
    public void Error(string message) => Console.WriteLine("[log error] " + message);

    public void ShowOkPopup(string title, string message) => Console.WriteLine($"[popup] {title}: {message}");

    // The PIN is the next line of standard input.
    public string ShowPinPopup(string title, string message) {
      Console.WriteLine($"[pin] {title}: {message}");
      return Console.ReadLine();
    }

    /// <summary>
    /// Fixed ids in this stub, where the real host reports the restaurant's own; joined with a
    /// comma, CrmId then IikoUid, they form the Ocid the tests pair.
    /// </summary>
    public string IikoUid => "a3f5c2d1-7b8e-4f60-9c1d-2e3f4a5b6c7d";
    public int CrmId => 1001;
    /// <summary>
    /// The terminal locale here is the process's current UI culture, which the tests set, where the
    /// real host reports the terminal's configured culture.
    /// </summary>
    public CultureInfo Culture => CultureInfo.CurrentUICulture;

    static void Main(string[] args) {
      Console.OutputEncoding = new System.Text.UTF8Encoding(false);
      var host = new Host();
      host.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviNo.SyrvePOS.SmartGuardPlugin.dll"));
      // The terminal's screen comes up after the plug-ins' first requests, as a user would see it.
      Thread.Sleep(2000);
      Console.WriteLine(Usage);
      string line;
      while((line = Console.ReadLine()) != null && host.Execute(line)) {
      }
      // The host program ends its process, with whatever a plug-in still runs, as at the end of input without quit.
      Environment.Exit(0);
    }
  }
}
