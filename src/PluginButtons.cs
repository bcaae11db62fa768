/*
 * Adds a plugins-menu entry that shows the pairing state of the plugin's configuration client in a
 * popup. The state is one of three: not paired, a pairing code still to be entered, or paired. The
 * state is read from the latest configuration reply at the moment of the click. The registration
 * is kept in a disposable set that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace RenviNo.SyrvePOS.SmartGuardPlugin {
  class PluginButtons: IDisposable {
    readonly CompositeDisposable subscriptions;
    SmartGuardPlugin plugin;

    public PluginButtons(SmartGuardPlugin plugin) {

      this.plugin = plugin;

      subscriptions = new CompositeDisposable();

      // Подключение плагина смарт-гард

      subscriptions.Add(
        PluginContext.Operations.AddButtonToPluginsMenu(
          plugin.l10n.GetString("btn-pairing-code", TranslationService.Args("plugin", SmartGuardPlugin.PLUGIN_NAME)),
          (x) => {

            // Each branch guards the next dereference. A missing client, a missing configuration
            // or a missing code all give the same not-paired message, so a code is only ever shown
            // when one exists.
            String message = null;
            if(plugin.smartGuardClient == null) {
              message = plugin.l10n.GetString("alert-pairing-none");
            } else if(plugin.smartGuardClient.companyConfiguration == null) {
              message = plugin.l10n.GetString("alert-pairing-none");
            } else if(plugin.smartGuardClient.companyConfiguration.Code == null) {
              message = plugin.l10n.GetString("alert-pairing-none");
            } else if(plugin.smartGuardClient.companyConfiguration.Peered == false) {
              // A code exists but Peered is false, so pairing is pending. The code is passed under
              // the argument name "code" so the translated text can include it.
              message = plugin.l10n.GetString("alert-pairing-code",
                TranslationService.Args("code", plugin.smartGuardClient.companyConfiguration.Code)
              );
            } else {
              // Reached only when a code exists and Peered is true.
              message = plugin.l10n.GetString("alert-pairing-well");
            }

            // Item1 of the handler argument supplies the popup, titled with the plugin name.
            x.Item1.ShowOkPopup(
              SmartGuardPlugin.PLUGIN_NAME,
              message
            );
          }
        )
      );
    }

    public void Dispose() {
      subscriptions.Dispose();
    }
  }
}
