using System;
using System.Collections.Generic;
using System.Net.Http;

using Resto.Front.Api;
using Newtonsoft.Json.Linq;

namespace RenviNo.SyrvePOS.SmartGuardPlugin {
  public class SmartLicenseClient {

    // True once the SmartGuard licence server has said yes
    public bool licenseValid = false;

    public SmartLicenseClient(SmartGuardPlugin plugin) {
      var restaurant = PluginContext.Operations.GetHostRestaurant();
      String url = $"{SmartGuardClient.SMARTGUARD_API_URL}/license/{SmartGuardPlugin.PLUGIN_UUID}";

      Dictionary<string, string> values = new Dictionary<string, string> {
        { "ocid", restaurant.CrmId + "," + restaurant.IikoUid }
      };

      // The answer is awaited here, so the licence is known once the plug-in has started.
      try {
        using(HttpClient httpClient = new HttpClient()) {
          var response = httpClient.PostAsync(url, new FormUrlEncodedContent(values)).Result;
          licenseValid = JObject.Parse(response.Content.ReadAsStringAsync().Result).Value<bool>("Result");
        }
      } catch(Exception) {
        PluginContext.Log.Error("Невозможно проверить лицензию на сервере SmartGuard");
      }
    }
  }
}
