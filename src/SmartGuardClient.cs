/*
 * Keeps a copy of the company's configuration from a remote service up to date. The constructor
 * reads the host restaurant's identifiers, sends one request at once and starts a background
 * thread. That thread repeats the request every SMARTGUARD_CHECK_INTERVAL seconds until Dispose
 * sets the stop event. Each request posts the identifiers as a form field and replaces
 * companyConfiguration with the parsed JSON reply. Other code reads that object for pairing state
 * and event settings. Connection and parse failures are only logged and leave the previous
 * configuration in place.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Resto.Front.Api;
using Newtonsoft.Json;
using RenviNo.SyrvePOS.SmartGuardPlugin.Properties;

namespace RenviNo.SyrvePOS.SmartGuardPlugin {
  public class SmartGuardClient: IDisposable {

    // URL SmartGuard
    public static String SMARTGUARD_API_URL => Settings.Default.SMARTGUARD_API_URL;

    // Токен авторизации в SmartGuard
    public static String SMARTGUARD_API_TOKEN = "YOUR_SMARTGUARD_API_TOKEN";

    // Интервал запросов конфигурации
    public const int SMARTGUARD_CHECK_INTERVAL = 5;

    /*
     *  SmartGuard API response for company request
     */
    public class CompanyConfigurationResponse {
      public bool Result {
        get;
        set;
      }
      public bool Peered {
        get;
        set;
      }
      public String Code {
        get;
        set;
      }
      public CompanyConfiguration Company {
        get;
        set;
      } = null;
    }

    /// <summary>
    /// The lowercase id and title match the same JSON keys because Json.NET matches property names
    /// case-insensitively by default. For the same reason, TgChatId and Events need no attribute.
    /// </summary>
    public class CompanyConfiguration {
      public int id {
        get;
        set;
      } 
      public string title {
        get;
        set;
      } 
      public long TgChatId {
        get;
        set;
      } 
      public EventsConfiguration Events {
        get;
        set;
      } 
    }

    public class EventsConfiguration {
      public ManagedEventConfiguration BeforeDeletePrintedItems {
        get;
        set;
      }
      public ManagedEventConfiguration BeforeDeleteOrder {
        get;
        set;
      }
      public UnmanagedEventConfiguration OrderStorned {
        get;
        set;
      }
      public UnmanagedEventConfiguration OrderBillCancelled {
        get;
        set;
      }
    }

    /// <summary>
    /// Enabled defaults to true and the other flags default to false, so a JSON object that omits a
    /// key keeps these values. The snake_case keys are mapped by JsonProperty.
    /// </summary>
    public class ManagedEventConfiguration {
      public Boolean Enabled {
        get;
        set;
      } = true;
      [JsonProperty("approve_timeout")]
      public Boolean ApproveTimeout {
        get;
        set;
      } = false;
      [JsonProperty("write_to_journal_only")]
      public Boolean WriteToJournalOnly {
        get;
        set;
      } = false;
    }

    public class UnmanagedEventConfiguration {
      public Boolean Enabled {
        get;
        set;
      } = true;
      [JsonProperty("write_to_journal_only")]
      public Boolean WriteToJournalOnly {
        get;
        set;
      } = false;
    }

    // Client ID компании
    private string companyClientId;
    // Org ID компании
    private string companyOrgId;

    private Thread threadInterval;
    /// <summary>
    /// Starts unset. Dispose sets it, which makes the wait in OnThreadInterval return true and ends
    /// the loop.
    /// </summary>
    private readonly ManualResetEvent stopped = new ManualResetEvent(false);

    private SmartGuardPlugin plugin;


    /*
     *  Ответ сервера SmartGuard на запрос информации компании
     */
    public CompanyConfigurationResponse companyConfiguration = new CompanyConfigurationResponse();
    public Boolean peered = false;
    public String peeringCode = null;

    public SmartGuardClient(SmartGuardPlugin plugin) {
      // Sets the process-wide protocol to TLS 1.2 before any request is sent.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      this.plugin = plugin;

      companyClientId = PluginContext.Operations.GetHostRestaurant().IikoUid;
      companyOrgId = PluginContext.Operations.GetHostRestaurant().CrmId.ToString();
      // The discard starts the first request without awaiting it, so construction does not wait
      // for the network. Until the reply arrives, companyConfiguration keeps its empty default,
      // whose null Code reads as not paired.
      _ = companyConfigurationRequest();

      // Сформировать запросы на конфигурацию

      threadInterval = new Thread(OnThreadInterval);
      threadInterval.Start();

    }

    public void OnThreadInterval() {
      // WaitOne returns false on timeout, so a request starts after every 5 × 1000 = 5000 ms. Each
      // request is waited on before the next wait begins, which leaves at least five seconds
      // between requests.
      while(!stopped.WaitOne(SMARTGUARD_CHECK_INTERVAL * 1000)) {
        companyConfigurationRequest().Wait();
      }
    }

    public async Task companyConfigurationRequest() {

      String url = $"{SMARTGUARD_API_URL}/company-configuration/{SMARTGUARD_API_TOKEN}";

      // The ocid value joins org id and client id with a comma; for example, org 12 and client abc
      // give "12,abc". When USE_TERMINAL_GROUP_ID is on, the terminal group id is added as a third
      // part.
      Dictionary<string, string> values = new Dictionary<string, string> {
        { "ocid", companyOrgId + "," + companyClientId + (Settings.Default.USE_TERMINAL_GROUP_ID ? $",{plugin.TERMINALS_GROUP.Id}" : "") }
      };

      try {
        using(HttpClient httpClient = new HttpClient()) {
          FormUrlEncodedContent content = new FormUrlEncodedContent(values);
          var response = await httpClient.PostAsync(url, content);
          var responseString = await response.Content.ReadAsStringAsync();

          // A successful reply replaces the whole object. A reply of JSON null sets
          // companyConfiguration to null, a case the plugins-menu button checks for.
          companyConfiguration = JsonConvert.DeserializeObject<CompanyConfigurationResponse>(responseString);

        }
      } catch(Exception) {
        PluginContext.Log.Error("Невозможно соединиться с сервером конфигураций SmartGuard");
      }
    }

    /// <summary>
    /// Returns the same org and client pair as the request's ocid, without the terminal group part.
    /// </summary>
    public String composeOCID() {
      return companyOrgId + "," + companyClientId;
    }

    public void Dispose() {
      // Only signals the stop event. The loop ends once its current wait or request finishes.
      stopped.Set();
    }
  }
}
