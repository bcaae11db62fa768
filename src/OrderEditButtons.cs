/*
 * Adds a button to the closed-order screen that asks for a PIN, turns the PIN into a credential
 * and storns the order on that screen. The button registration is kept in a disposable set, and
 * Dispose releases it.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace RenviNo.SyrvePOS.SmartGuardPlugin {
  class OrderEditButtons: IDisposable {
    /// <summary>
    /// Holds the handle returned by the button registration so that Dispose can release it together
    /// with anything else added later.
    /// </summary>
    readonly CompositeDisposable subscriptions;
    SmartGuardPlugin plugin;

    public OrderEditButtons(SmartGuardPlugin plugin) {
      this.plugin = plugin;

      subscriptions = new CompositeDisposable();

      // The handler receives a pair. Item1 supplies the PIN popup and Item2 is the closed order
      // that StornoOrder acts on.
      subscriptions.Add(PluginContext.Operations.AddButtonToClosedOrderScreen("Smart Guard", (x)=> {
        var enteredPin = x.Item1.ShowPinPopup(SmartGuardPlugin.PLUGIN_NAME, plugin.l10n.GetString("prompt-storno-pin"));
        // The storno runs under the credential of whoever owns the entered PIN, not the user
        // currently logged in, so that user's rights decide whether it is allowed.
        var credential = PluginContext.Operations.AuthenticateByPin(enteredPin);
        PluginContext.Operations.StornoOrder(x.Item2, credential);
      }, "M11.182,0.008C11.148,-0.03,9.923,0.023,8.857,1.18C7.791,2.336,7.955,3.662,7.979,3.696c0.024,0.034,1.52,0.087,2.475,-1.258C11.409,1.093,11.545,-0.234,11.182,0.008M14.496,11.741c-0.048,-0.096,-2.325,-1.234,-2.113,-3.422c0.212,-2.188,1.675,-2.789,1.698,-2.854c0.023,-0.065,-0.597,-0.79,-1.254,-1.157a3.7,3.7,0,0,0,-1.563,-0.434c-0.108,-0.003,-0.483,-0.095,-1.254,0.116c-0.508,0.139,-1.653,0.589,-1.968,0.607c-0.316,0.018,-1.256,-0.522,-2.267,-0.665c-0.647,-0.125,-1.333,0.131,-1.824,0.328c-0.49,0.196,-1.422,0.754,-2.074,2.237c-0.652,1.482,-0.311,3.83,-0.067,4.56c0.244,0.73,0.625,1.924,1.273,2.796c0.576,0.984,1.34,1.667,1.659,1.899c0.319,0.232,1.219,0.386,1.843,0.067c0.502,-0.308,1.408,-0.485,1.766,-0.472c0.357,0.013,1.061,0.154,1.782,0.539c0.571,0.197,1.111,0.115,1.652,-0.105c0.541,-0.221,1.324,-1.059,2.238,-2.758Q15.489,10.556,14.496,11.741Z"));

    }

    public void Dispose() {
      subscriptions.Dispose();
    }
  }
}
