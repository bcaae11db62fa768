using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using FrontHost;
using NATS.Client;
using Newtonsoft.Json.Linq;
using RenviNo.SyrvePOS.SmartGuardPlugin.Properties;
using Xunit;

// The host's PluginContext and the console are the process's own: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviNo.SyrvePOS.SmartGuardPlugin.Tests {
  // The plug-in in the POS host stand-in, with the SmartGuard server stand-in in this process and the
  // nats-server that test.sh starts on 127.0.0.1:4223.
  public class PluginTests: IDisposable {
    const string Ocid = "1001,a3f5c2d1-7b8e-4f60-9c1d-2e3f4a5b6c7d";
    const string ApiUrl = "http://127.0.0.1:8191/api";
    /// <summary>
    /// The server reads this file anew on each request, so Start can re-pair the terminal for every
    /// test without restarting the server.
    /// </summary>
    static readonly string companiesPath = Path.GetTempFileName();

    readonly StringWriter output = new StringWriter();
    readonly TextWriter console;
    readonly List<JObject> published = new List<JObject>();
    readonly IConnection nats = new ConnectionFactory().CreateConnection("nats://test-token@127.0.0.1:4223");
    /// <summary>
    /// What the subscriber publishes back to a managed event; null leaves the plug-in without an
    /// answer.
    /// </summary>
    string reply;
    Host host;
    SmartGuardPlugin plugin;

    static PluginTests() {
      new SmartGuardServer.Server("http://127.0.0.1:8191/", companiesPath).Start();
      Settings.Default["SMARTGUARD_API_URL"] = ApiUrl;
      Settings.Default["NATS_SERVER_URL"] = "nats://test-token@127.0.0.1:4223";
    }

    // The administrator: reads the events and answers a managed one with `reply`, if any.
    public PluginTests() {
      // The host, the server thread and the NATS callback all write to the console, and the
      // synchronized writer serialises those writes into one buffer.
      console = TextWriter.Synchronized(output);
      Console.SetOut(console);
      nats.SubscribeAsync("smartguard.syrveEvents", (sender, args) => {
        var message = JObject.Parse(Encoding.UTF8.GetString(args.Message.Data));
        lock(published) published.Add(message);
        // Journal-only and unmanaged events get no reply; the bool? cast lets a message without
        // isManaged count as unmanaged instead of throwing.
        if(reply != null && (bool?)message["isManaged"] == true && !(bool)message["writeToJournalOnly"]) {
          nats.Publish("smartguard." + message["terminalId"], Encoding.UTF8.GetBytes(reply));
        }
      });
    }

    public void Dispose() {
      plugin?.Dispose();
      nats.Close();
    }

    string Output {
      // TextWriter.Synchronized locks the writer itself in each call, so holding that lock keeps a
      // write from landing while the buffer is read or cleared.
      get { lock(console) return output.ToString(); }
    }

    // Starts the plug-in in a new host, once the server pairs pairedOcid with a company of these events.
    void Start(string events = "{}", string culture = "en-US", string pairedOcid = Ocid) {
      // The previous plug-in is disposed first, so its buttons and subscriptions are gone before
      // the new host loads another.
      plugin?.Dispose();
      var company = JObject.Parse("{ id: 7, title: 'Test Cafe', TgChatId: 42, Events: { BeforeDeletePrintedItems: {},"
        + " BeforeDeleteOrder: {}, OrderStorned: {}, OrderBillCancelled: {} } }");
      ((JObject)company["Events"]).Merge(JObject.Parse(events));
      File.WriteAllText(companiesPath, new JObject { [pairedOcid] = company }.ToString());
      lock(console) output.GetStringBuilder().Clear();
      // Host.Culture returns the current UI culture, so this is the terminal locale the plug-in
      // picks its messages by.
      CultureInfo.CurrentUICulture = new CultureInfo(culture);
      host = new Host();
      plugin = (SmartGuardPlugin)host.Load(typeof(SmartGuardPlugin).Assembly.Location);
      // Waits for the plug-in's startup log and for either a pairing code from the server or its
      // cannot-connect log, which the unreachable URL gives. Without this wait, later commands
      // would race the startup requests.
      Wait(() => Output.Contains("подписка активна")
        && (plugin.smartGuardClient.companyConfiguration.Code != null || Output.Contains("Невозможно соединиться")));
    }

    void Run(params string[] commands) {
      foreach(var command in commands) host.Execute(command);
    }

    List<JObject> Published(int count) {
      Wait(() => { lock(published) return published.Count >= count; });
      // The extra half second lets messages beyond count arrive, so tests can check the exact
      // number, such as the second, timeout message of an unanswered managed event.
      Thread.Sleep(500);
      lock(published) return new List<JObject>(published);
    }

    static void Wait(Func<bool> condition) {
      // Polls every 50 ms and fails the test after 10 seconds.
      for(var until = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50)) {
        Assert.True(DateTime.Now < until, "timed out");
      }
    }

    [Fact]
    public void Start_AsksWithItsOcidAndTakesTheTerminalLocale() {
      // uk-UA has its own messages, so the menu caption and popup come out in Ukrainian.
      Start(culture: "uk-UA");
      Run("menu", "menu 1");
      Assert.Contains("1. SmartGuard: код підключення", Output);
      Assert.Contains("[popup] SmartGuard: Цей термінал підключено до SmartGuard.", Output);

      // No file for German: DEFAULT_LOCALE. The server pairs only the ocid with the terminals group.
      Settings.Default["USE_TERMINAL_GROUP_ID"] = true;
      // Settings.Default is process-wide, so the finally block restores it even when Start times
      // out.
      try {
        // The terminals group Id is a constant of Host, so a throwaway Host gives the Id the
        // loaded plug-in sees. The server pairs only this longer ocid, so the popup says paired
        // only if the plug-in appends the group Id.
        Start(culture: "de-DE", pairedOcid: $"{Ocid},{new Host().GetHostTerminalsGroup().Id}");
        Run("menu", "menu 1");
      } finally {
        Settings.Default["USE_TERMINAL_GROUP_ID"] = false;
      }
      Assert.Contains("1. SmartGuard: pairing code", Output);
      Assert.Contains("[popup] SmartGuard: This terminal is paired with SmartGuard.", Output);
    }

    [Fact]
    public void PairingButton_ShowsTheCodeOfAnUnpairedTerminalOrThatTheServerDoesNotAnswer() {
      // Pairing a different ocid leaves this terminal unpaired; the server's code comes from
      // random.Next(100000, 1000000), always six digits, which \d{6} matches.
      Start(pairedOcid: "another terminal");
      Run("menu 1");
      Assert.Matches(@"\[popup\] SmartGuard: This terminal is not paired yet. Enter the pairing code \d{6} in SmartGuard.", Output);

      // Nothing listens at this URL, so the configuration request fails and Start waits for the
      // cannot-connect log instead of a code.
      Settings.Default["SMARTGUARD_API_URL"] = "http://127.0.0.1:9/api";
      try {
        Start();
        Run("menu 1");
      } finally {
        Settings.Default["SMARTGUARD_API_URL"] = ApiUrl;
      }
      Assert.Contains("[popup] SmartGuard: No answer from the SmartGuard server yet.", Output);
    }

    [Fact]
    public void ClosedOrderButton_StornoesTheOrder() {
      Start();
      // The host's PIN popup reads the next input line; 1234 is Host's UserPin, so
      // AuthenticateByPin gives credentials and StornoOrder goes through.
      Console.SetIn(new StringReader("1234\n"));
      // "closed-order" lists the closed-order buttons, and "closed-order 1" presses the first.
      Run("order 5 42", "add Soup 2 150", "closed-order", "closed-order 1");
      Assert.Contains("1. Smart Guard", Output);
      Assert.Contains("[pin] SmartGuard: Enter your PIN to storno the order.", Output);
      Assert.Contains("Order 42 stornoed", Output);
    }

    [Fact]
    public void Quit_ReleasesTheButtonsTheEventsThePollingAndNats() {
      Start();
      // The server refuses every licence, so the flag is set by hand to let events reach the
      // publishing path.
      plugin.smartLicenseClient.licenseValid = true;
      Run("order 5 42", "quit");
      lock(console) output.GetStringBuilder().Clear();
      // After quit, six seconds leave time for any timer or polling still running to write output
      // or publish.
      Thread.Sleep(6000);
      // A new Host gives the same fixed terminal Id, so this message goes to the subject a
      // still-listening plug-in would read.
      nats.Publish("smartguard." + new Host().GetHostTerminal().Id, Encoding.UTF8.GetBytes("approve"));
      // These commands still run on the old host: the storno goes through but, with no subscriber,
      // publishes nothing.
      Run("menu", "closed-order", "storno");
      Thread.Sleep(500);
      Assert.Empty(published);
      Assert.Contains("Order 42 stornoed", Output);
      // No button, no request to the SmartGuard server, no message from NATS nor a new connection.
      Assert.DoesNotContain("Smart", Output);
      Assert.DoesNotContain("POST", Output);
      Assert.DoesNotContain("[log", Output);
    }

    [Theory]
    [InlineData("delete-item 1 Mistake wrong dish", "BeforeDeletePrintedItems", 300, "Deleting a printed item",
      "Item: Soup × 2, sum 300\nRemoval type: Mistake\nComment: wrong dish", "Item 1 deleted")]
    [InlineData("delete-modifiers 2 Mistake wrong dish", "BeforeDeletePrintedItems", 0, "Deleting a printed item",
      "Removal type: Mistake\nComment: wrong dish", "Modifiers of item 2 deleted")]
    [InlineData("delete-order", "BeforeDeleteOrder", 340, "Deleting an order", "Sum: 340 (full: 340)", "Order 42 deleted")]
    [InlineData("cancel-bill", "OrderBillCancelled", 340, "Cancelling a bill", "Sum: 340 (full: 340)", "Bill of order 42 cancelled")]
    [InlineData("storno", "OrderStorned", 340, "Storno of an order", "Sum: 340 (full: 340)", "Order 42 stornoed")]
    public void EachEvent_PublishesOneMessage(string command, string eventType, int sum, string title, string end, string done) {
      Start();
      plugin.smartLicenseClient.licenseValid = true;
      reply = "approve";
      // Soup is 2 × 150 = 300 and Tea is 1 × 40 = 40 with the Lemon modifier. So an order event
      // sums 340, deleting item 1 sums 300, and deleting item 2's modifiers sums 0, as no root
      // item goes with them.
      Run("order 5 42", "add Soup 2 150", "add Tea 1 40", "modifier Lemon", command);
      // Assert.Single after Published's extra half second checks that one event gives exactly one
      // message.
      var message = Assert.Single(Published(1));
      Assert.Equal(eventType, (string)message["eventType"]);
      Assert.Equal(sum, (int)message["sum"]);
      Assert.Equal("Cashier", (string)message["details"]["user"]);
      Assert.Equal(42, (int)message["details"]["order"]);
      Assert.StartsWith(title + "\nTest Cafe, Main hall, Terminal 1\nUser: Cashier\nTable 5, order 42\n", (string)message["telegramMessage"]);
      Assert.EndsWith(end, (string)message["telegramMessage"]);
      // done shows that the approved operation went on in the host.
      Assert.Contains(done, Output);
    }

    [Theory]
    [InlineData("cancel", false, "Operation cancelled: The operation is cancelled by the administrator.")]
    [InlineData(null, true, "Item 1 deleted")]
    [InlineData(null, false, "Operation cancelled: The operation is cancelled: the administrator did not answer in time.")]
    public void ManagedEvent_WithoutApproval(string answer, bool approveTimeout, string outcome) {
      // Doubled braces leave single ones in the JSON, and bool.ToString gives True or False,
      // lowered here, e.g. "{ BeforeDeletePrintedItems: { approve_timeout: true } }".
      Start($"{{ BeforeDeletePrintedItems: {{ approve_timeout: {approveTimeout.ToString().ToLower()} }} }}");
      plugin.smartLicenseClient.licenseValid = true;
      reply = answer;
      Run("order 5 42", "add Soup 2 150", "delete-item 1 Mistake");
      Assert.Contains(outcome, Output);
      var messages = Published(1);
      // Without an answer the plug-in publishes a second message of type timeout carrying the
      // approveTimeout flag; with "cancel", only the event itself is published.
      Assert.Equal(answer == null ? 2 : 1, messages.Count);
      if(answer == null) {
        Assert.Equal("timeout", (string)messages[1]["type"]);
        Assert.Equal(approveTimeout, (bool)messages[1]["approveTimeout"]);
      }
    }

    [Theory]
    [InlineData(false, "{}")]
    [InlineData(true, "{ BeforeDeleteOrder: { Enabled: false }, OrderStorned: { Enabled: false } }")]
    public void UnlicensedPluginOrDisabledEvent_PublishesNothing(bool licensed, string events) {
      Start(events);
      if(licensed) plugin.smartLicenseClient.licenseValid = true;
      // The host carries out both operations in either case; the second case disables exactly the
      // two events these commands raise, and the first relies on the server refusing the licence.
      Run("order 5 42", "storno", "delete-order");
      // A fixed wait, as there is no message to wait for.
      Thread.Sleep(1000);
      Assert.Empty(published);
      Assert.Contains("Order 42 deleted", Output);
    }

    [Fact]
    public void JournalOnlyEvent_PublishesWithoutWaiting() {
      Start("{ BeforeDeleteOrder: { write_to_journal_only: true } }");
      plugin.smartLicenseClient.licenseValid = true;
      Run("order 5 42", "delete-order");
      Assert.Contains("Order 42 deleted", Output);
      // No "[warning]" line means AddWarningMessage was not called, and the subscriber never
      // replies to a journal-only message, so the deletion finished without an answer.
      Assert.DoesNotContain("[warning]", Output);
      Assert.True((bool)Assert.Single(Published(1))["writeToJournalOnly"]);
    }
  }
}
