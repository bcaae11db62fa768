// Stand-in for Resto.Front.Api, the POS host's plug-in API, which can't be had here: only the interfaces and the
// attribute that the plug-in uses, written from its callers. stubs/FrontHost implements them, as the real host does.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api {
  public interface IFrontPlugin: IDisposable {
  }

  // Set by the host before it creates the plug-in.
  public static class PluginContext {
    public static IOperationService Operations { get; set; }
    public static INotificationService Notifications { get; set; }
    public static ILog Log { get; set; }
  }

  public interface ILog {
    void Info(string message);
    void Warn(string message);
    void Error(string message);
  }

  public interface IOperationService {
    IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager>> callback);
    IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager viewManager, IOrder order)> callback, string iconGeometry);
    // The credentials of the user with this PIN; null where no user has it.
    ICredentials AuthenticateByPin(string pin);
    void StornoOrder(IOrder order, ICredentials credentials);
    IRestaurant GetHostRestaurant();
    ITerminal GetHostTerminal();
    ITerminalsGroup GetHostTerminalsGroup();
    ITerminalSettings GetHostTerminalSettings();
    void AddWarningMessage(string message, string title);
    void AddErrorMessage(string message, string title);
  }

  public interface INotificationService {
    IObservable<(IOrder order, IReadOnlyCollection<IOrderRootItem> items, IReadOnlyCollection<IOrderModifierItem> modifiers,
      IDeletionMethod deletionMethod, IUser user, IViewManager viewManager)> BeforeDeletePrintedItems { get; }
    IObservable<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder { get; }
    IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
    IObservable<(IOrder order, Guid stornoId, IUser user)> OrderStorned { get; }
  }
}

namespace Resto.Front.Api.Attributes {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class PluginLicenseModuleIdAttribute: Attribute {
    public PluginLicenseModuleIdAttribute(int moduleId) {
    }
  }
}

namespace Resto.Front.Api.Attributes.JetBrains {
  // The plug-in only imports this namespace; a namespace needs a type to exist.
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute: Attribute {
  }
}

namespace Resto.Front.Api.Data.Orders {
  public interface IOrder {
    int Number { get; }
    IReadOnlyList<ITable> Tables { get; }
    decimal FullSum { get; }
    decimal ResultSum { get; }
  }

  public interface ITable {
    int Number { get; }
  }

  public interface IOrderRootItem {
  }

  public interface IOrderModifierItem {
  }

  public interface IOrderProductItem: IOrderRootItem {
    IProduct Product { get; }
    decimal Amount { get; }
    decimal ResultSum { get; }
  }

  public interface IProduct {
    string Name { get; }
  }

  public interface IDeletionMethod {
    string Comment { get; }
    IRemovalType RemovalType { get; }
  }

  public interface IRemovalType {
    string Name { get; }
  }
}

namespace Resto.Front.Api.Data.Organization {
  public interface IRestaurant {
    string IikoUid { get; }
    int CrmId { get; }
  }

  public interface ITerminal {
    Guid Id { get; }
    string Name { get; }
  }

  public interface ITerminalsGroup {
    Guid Id { get; }
    string Name { get; }
  }

  public interface ITerminalSettings {
    CultureInfo Culture { get; }
  }
}

namespace Resto.Front.Api.Data.Security {
  public interface IUser {
    string Name { get; }
  }

  public interface ICredentials {
  }
}

namespace Resto.Front.Api.UI {
  public interface IViewManager {
    void ShowOkPopup(string title, string message);
    // The PIN that the user enters.
    string ShowPinPopup(string title, string message);
  }
}
