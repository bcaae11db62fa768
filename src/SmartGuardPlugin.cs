/*
 * Implements a Syrve POS front plugin that reports four order events (deleting printed items,
 * deleting an order, cancelling a bill, storno) to a NATS server and can hold two of them until a
 * remote approve or cancel reply arrives. Each event is turned into a NATSEventMessage carrying an
 * object of details and a localized Telegram text, then published as JSON to the shared subject
 * "smartguard.syrveEvents". A background thread keeps a connection subscribed to
 * "smartguard.<terminal id>" and writes each "approve" or "cancel" reply into one shared status
 * field. Meanwhile the event thread polls that field for up to 60 seconds. The constructor needs
 * its order: terminal data and locale first, then localization, clients, buttons, the NATS thread
 * and event subscriptions. Dispose undoes this and wakes the NATS thread so it closes the
 * connection and exits.
 */
using Fluent.Net;
using NATS.Client;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UIEventArgs = System.ValueTuple<
    Resto.Front.Api.Data.Orders.IOrder,
    Resto.Front.Api.Data.Security.IUser,
    Resto.Front.Api.UI.IViewManager
>;
using OrderBillCancelledArgs = System.ValueTuple<
    Resto.Front.Api.Data.Orders.IOrder,
    Resto.Front.Api.Data.Security.IUser
>;
using OrderStornoArgs = System.ValueTuple<
    Resto.Front.Api.Data.Orders.IOrder,
    System.Guid,
    Resto.Front.Api.Data.Security.IUser
>;
using OrderDeletePrintedItemsArgs = System.ValueTuple<
    Resto.Front.Api.Data.Orders.IOrder,
    System.Collections.Generic.IReadOnlyCollection<Resto.Front.Api.Data.Orders.IOrderRootItem>,
    System.Collections.Generic.IReadOnlyCollection<Resto.Front.Api.Data.Orders.IOrderModifierItem>,
    Resto.Front.Api.Data.Orders.IDeletionMethod,
    Resto.Front.Api.Data.Security.IUser,
    Resto.Front.Api.UI.IViewManager
>;

namespace RenviNo.SyrvePOS.SmartGuardPlugin
{
    /// <summary>
    /// Plugin entry type created by the host, with the licensing module id the host reads from this
    /// attribute; all event handling, the NATS link and localization live in one instance.
    /// </summary>
    [Resto.Front.Api.Attributes.PluginLicenseModuleIdAttribute(19011701)]
    /// <summary>
    /// SmartGuard Plugin class.
    /// </summary>
    public class SmartGuardPlugin : Resto.Front.Api.IFrontPlugin, IDisposable
    {
        public const string PLUGIN_NAME = "SmartGuard";
        public const string PLUGIN_UUID = "PLUGIN-UUID-PLACEHOLDER";
        /// <summary>
        /// Read from the application settings on every access, so the NATS thread picks up whatever
        /// value is configured when it builds its options.
        /// </summary>
        public static string NATS_SERVER_URL => Properties.Settings.Default.NATS_SERVER_URL;
        /// <summary>
        /// Prefix for both subjects: outgoing messages go to "smartguard.syrveEvents", and replies
        /// are read from "smartguard.&lt;terminal id&gt;".
        /// </summary>
        public const string NATS_TOPIC_PREFIX = "smartguard";
        public const string NATS_COMMON_TOPIC = "syrveEvents";
        /// <summary>
        /// With the 100 ms check interval this gives 60 * 1000 / 100 = 600 polls of the shared
        /// status before a managed event counts as timed out.
        /// </summary>
        public const int OPERATION_CONFIRM_TIMEOUT_SECONDS = 60;
        public const int OPERATION_CONFIRM_CHECK_INTERVAL_MS = 100;

        /// <summary>
        /// Host terminal; its Id names the reply subject and is sent as terminalId, so replies
        /// reach only the terminal that raised the event.
        /// </summary>
        private ITerminal TERMINAL;
        public ITerminalsGroup TERMINALS_GROUP;

        /// <summary>
        /// Names ProcessEvent accepts; any other name is logged as a warning and ignored.
        /// </summary>
        public static readonly string[] SyrveEvents = new string[]
        {
            "BeforeDeletePrintedItems",
            "BeforeDeleteOrder",
            "OrderBillCancelled",
            "OrderStorned"
        };

        /// <summary>
        /// Subset that waits for a remote decision; both are before-notifications, where throwing
        /// OperationCanceledException stops the host operation.
        /// </summary>
        public static readonly string[] SyrveManagedEvents = new string[]
        {
            "BeforeDeletePrintedItems",
            "BeforeDeleteOrder",
        };

        /// <summary>
        /// Wait is set before a managed event is published, and the NATS message handler moves it
        /// to Approved or Canceled.
        /// </summary>
        enum EventStatus
        {
            Wait,
            Approved,
            Canceled,
        }

        private Thread natsThread;
        private IConnection natsConnection;
        /// <summary>
        /// One field shared by every event and written from the NATS callback thread, so at any
        /// moment it only reflects the most recent managed event.
        /// </summary>
        private EventStatus managedEventStatus;
        public TranslationService l10n;
        public SmartGuardClient smartGuardClient;
        public SmartLicenseClient smartLicenseClient;

        /// <summary>
        /// Buttons and notification subscriptions are pushed here, and Dispose pops them, so they
        /// are released in reverse order of creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private ConnectionFactory natsConnectionFactory = new ConnectionFactory();
        /// <summary>
        /// Neutral culture names with translation resources; the host culture's parent (for example
        /// "uk" from "uk-UA") must match one of them, or the configured default is kept.
        /// </summary>
        private string[] LOCALES = new string[] { "en", "uk", "ru" };
        private string locale = Properties.Settings.Default.DEFAULT_LOCALE;
        /// <summary>
        /// Blocks the NATS thread after a successful subscribe; only Dispose sets it.
        /// </summary>
        private readonly AutoResetEvent keepAliveEvent = new AutoResetEvent(false);
        /// <summary>
        /// Volatile so the NATS thread's loop sees the flag that Dispose sets on another thread.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Everything here runs once when the host loads the plugin; the event subscriptions come
        /// last, because handlers use the clients, localization and terminal fields set above.
        /// </summary>
        public SmartGuardPlugin()
        {
            PluginContext.Log.Info("Initializing SmartGuard");

            TERMINAL = PluginContext.Operations.GetHostTerminal();
            TERMINALS_GROUP = PluginContext.Operations.GetHostTerminalsGroup();

            // Parent gives the neutral culture, so "ru-RU" becomes "ru" before the lookup in
            // LOCALES.
            string hostTerminalCulture = PluginContext.Operations.GetHostTerminalSettings().Culture.Parent.ToString();
            if (Array.IndexOf(LOCALES, hostTerminalCulture) != -1)
            {
                locale = hostTerminalCulture;
            }
            // A single-locale translation service; all message texts and alerts are taken from
            // this one context.
            this.l10n = new TranslationService(new MessageContext[] { GetMessages(this.locale) });

            smartLicenseClient = new SmartLicenseClient(this);
            smartGuardClient = new SmartGuardClient(this);

            // Button objects are IDisposable and are kept with the subscriptions so Dispose
            // removes them too.
            subscriptions.Push(new PluginButtons(this));
            subscriptions.Push(new OrderEditButtons(this));
            // The connection is made on its own thread, so the constructor does not wait on a
            // connect or retry.
            StartThreadNATS();
            SubscribeOnSyrveEvents();
        }

        /// <summary>
        /// Runs OnThreadNATS on a new single-threaded-apartment thread; calling it again would
        /// start a second loop writing the same connection field.
        /// </summary>
        public void StartThreadNATS()
        {
            natsThread = new Thread(OnThreadNATS);
            natsThread.SetApartmentState(ApartmentState.STA);
            natsThread.Start();
        }

        /// <summary>
        /// Loops until disposed: it connects, subscribes to this terminal's reply subject and then
        /// parks on keepAliveEvent. After any failure it waits 2 seconds and tries again.
        /// </summary>
        public void OnThreadNATS()
        {
            // These options give the client's own reconnects every 2 s without limit after the
            // first connect, a ping every 5 s and a 2 s connect timeout.
            Options opts = ConnectionFactory.GetDefaultOptions();
            opts.Url = NATS_SERVER_URL;
            opts.AllowReconnect = true;
            opts.MaxReconnect = Options.ReconnectForever; // Повтор навсегда
            opts.ReconnectWait = 2000;  // Ждать 2 сек перед повтором
            opts.PingInterval = 5000;   // Ping сервер каждые 5 сек
            opts.Timeout = 2000;        // Таймаут на подключение

            // After a normal wake, Dispose has already set disposed before signalling, so the loop
            // closes the connection and ends instead of reconnecting.
            while (!disposed)
            {
                try
                {
                    PluginContext.Log.Info("Подключаюсь к NATS...");
                    // Replaces the shared connection used by ProcessEvent for publishing; until
                    // the first success it is not yet assigned.
                    natsConnection = natsConnectionFactory.CreateConnection(opts);
                    // For example terminal id 1f2e… gives the subject "smartguard.1f2e…".
                    string askTopic = $"{NATS_TOPIC_PREFIX}.{TERMINAL.Id}";
                    IAsyncSubscription sub = natsConnection.SubscribeAsync(askTopic);

                    // Обработка входящих сообщений
                    sub.MessageHandler += (sender, msgArgs) =>
                    {
                        try
                        {
                            // The whole UTF-8 payload is compared, so only the exact texts
                            // "approve" and "cancel" change the status; anything else is logged
                            // and leaves it unchanged.
                            string msgData = Encoding.UTF8.GetString(msgArgs.Message.Data);
                            PluginContext.Log.Info($"Получено сообщение: {msgData}");
                            switch (msgData)
                            {
                                case "approve":
                                    managedEventStatus = EventStatus.Approved;
                                    break;
                                case "cancel":
                                    managedEventStatus = EventStatus.Canceled;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error("Ошибка обработки сообщения NATS: " + ex.Message);
                        }
                    };

                    // Delivery starts only after the handler is attached, so no reply is dropped
                    // in between.
                    sub.Start();
                    PluginContext.Log.Info("NATS подключён и подписка активна.");

                    // Holds the connection open; the thread stays here until Dispose sets the
                    // event.
                    this.keepAliveEvent.WaitOne();
                    natsConnection.Close();
                }
                catch (NATSConnectionException ex)
                {
                    // Connection failures while creating the connection or subscribing land here
                    // and are retried after the pause.
                    PluginContext.Log.Error("Ошибка NATS соединения: " + ex.Message);
                    Thread.Sleep(2000); // Подождать перед повтором
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Неожиданная ошибка NATS: " + ex.Message);
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Подписка на события Syrve POS
        /// </summary>
        public void SubscribeOnSyrveEvents()
        {
            // Each notification passes its argument tuple unchanged as an object, and the event
            // name chooses how ProcessEvent unpacks it.
            subscriptions.Push(PluginContext.Notifications.BeforeDeletePrintedItems.Subscribe(x => { ProcessEvent("BeforeDeletePrintedItems", x); }));
            subscriptions.Push(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(x => { ProcessEvent("BeforeDeleteOrder", x); }));
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(x => { ProcessEvent("OrderBillCancelled", x); }));
            subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(x => { ProcessEvent("OrderStorned", x); }));
        }

        /// <summary>
        /// Builds and publishes the event message, then for managed events waits for a decision.
        /// Returning normally lets the host carry on, and throwing OperationCanceledException
        /// aborts the operation.
        /// </summary>
        public void ProcessEvent(string eventType, Object x)
        {
            bool isSyrveEvent = SyrveEvents.Contains(eventType);
            bool isManagedEvent = SyrveManagedEvents.Contains(eventType);
            // The license and the per-event Enabled flag from the company configuration are both
            // checked before any work, so disabled events publish nothing.
            if (!smartLicenseClient.licenseValid || !this.isEventEnabled(eventType)) return;
            bool writeToJournalOnly = this.isEventWriteToJournalOnly(eventType);

            if (isSyrveEvent)
            {
                // Common fields; details, telegramMessage and sum are filled per event below, and
                // type stays "event" from the class default.
                var message = new NATSEventMessage
                {
                    locale = this.locale,
                    companyId = smartGuardClient.companyConfiguration.Company.id,
                    companyOcid = smartGuardClient.composeOCID(),
                    terminalId = TERMINAL.Id.ToString(),
                    eventType = eventType,
                    isManaged = isManagedEvent,
                    telegramChatId = smartGuardClient.companyConfiguration.Company.TgChatId,
                    writeToJournalOnly = writeToJournalOnly
                };
                // Each case unpacks x with its own tuple alias; if x has another shape the helpers
                // give null texts and a zero sum instead of throwing.
                switch (eventType)
                {
                    case "BeforeDeletePrintedItems":
                        (message.details, message.telegramMessage) = ComposeTgData_BeforeDeletePrintedItems(x);
                        message.sum = GetEventSum_BeforeDeletePrintedItems(x);
                        break;
                    case "BeforeDeleteOrder":
                        (message.details, message.telegramMessage) = ComposeTgData_BeforeDeleteOrder(x);
                        message.sum = GetEventSum_BeforeDeleteOrder(x);
                        break;
                    case "OrderStorned":
                        (message.details, message.telegramMessage) = ComposeTgData_OrderStorned(x);
                        message.sum = GetEventSum_OrderStorned(x);
                        break;
                    case "OrderBillCancelled":
                        (message.details, message.telegramMessage) = ComposeTgData_OrderBillCancelled(x);
                        message.sum = GetEventSum_OrderBillCancelled(x);
                        break;
                    // Reached only if a name is added to SyrveEvents without a case here.
                    default:
                        message.telegramMessage = "Unknown event :-(";
                        break;
                }

                // Публикация события в NATS

                string json;
                byte[] bytes;
                // Reset before publishing, so a reply that arrives right after publication is not
                // wiped out by a later reset.
                if (isManagedEvent) managedEventStatus = EventStatus.Wait;
                // A failed publish is only logged; a managed event still goes on to wait and will
                // time out if no reply comes.
                try
                {
                    json = JsonConvert.SerializeObject(message);
                    bytes = Encoding.UTF8.GetBytes(json);
                    natsConnection.Publish($"{NATS_TOPIC_PREFIX}.{NATS_COMMON_TOPIC}", bytes);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Не вдалося відправити подію в NATS: " + ex.Message);
                }

                // Если событие в SmartGuard+ отмечено как управляемое и отправка уведомлений в TG не выключена
                if (isManagedEvent && !writeToJournalOnly)
                {
                    // Tells the cashier that the operation is waiting for approval before the host
                    // thread blocks in the loop below.
                    PluginContext.Operations.AddWarningMessage(l10n.GetString("notification-wait-approve", TranslationService.Args("plugin", PLUGIN_NAME)), PLUGIN_NAME);
                    
                    // ждём в цикле подтверждения от NATS-клиента
                    for (int i = 0; i < OPERATION_CONFIRM_TIMEOUT_SECONDS * 1000 / OPERATION_CONFIRM_CHECK_INTERVAL_MS; i++)
                    {
                        Thread.Sleep(OPERATION_CONFIRM_CHECK_INTERVAL_MS);
                        if (managedEventStatus == EventStatus.Approved || managedEventStatus == EventStatus.Canceled) break;
                    }
                    // Status still Wait means no reply arrived within the window.
                    switch (managedEventStatus)
                    {
                        case EventStatus.Approved:
                            // On approval the plugin authenticates with a PIN through the host API
                            // and returns, so the operation continues.
                            PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                            return;
                        case EventStatus.Wait:
                            try
                            {
                                // Reports the timeout on the common subject and carries the
                                // event's ApproveTimeout setting, so the receiver knows whether
                                // the operation went ahead.
                                var messageTimeout = new NATSTimeoutMessage(
                                    locale,
                                    TERMINAL.Id.ToString(),
                                    this.isEventApproveTimeout(eventType)
                                );
                                string jsonTimeout = JsonConvert.SerializeObject(messageTimeout);
                                byte[] bytesTimeout = Encoding.UTF8.GetBytes(jsonTimeout);
                                natsConnection.Publish($"{NATS_TOPIC_PREFIX}.{NATS_COMMON_TOPIC}", bytesTimeout);
                            }
                            catch (Exception)
                            {
                                PluginContext.Log.Error("Не вдалося відправити таймаут в NATS");
                            }
                            if (eventType == "OrderBillCancelled")
                            {
                                if (x is OrderBillCancelledArgs)
                                {
                                    PluginContext.Operations.AddErrorMessage(l10n.GetString("alert-operation-cancelled-by-timeout", TranslationService.Args("plugin", PLUGIN_NAME)), PLUGIN_NAME);
                                }
                                return;
                            }
                            // With ApproveTimeout enabled a timeout counts as approval; otherwise
                            // the localized timeout alert is thrown and the operation is
                            // cancelled.
                            if (this.isEventApproveTimeout(eventType)) return;
                            throw new OperationCanceledException(l10n.GetString("alert-operation-cancelled-by-timeout"));
                        // A "cancel" reply aborts the operation with the localized
                        // cancelled-by-admin text.
                        case EventStatus.Canceled:
                            if (eventType == "OrderBillCancelled")
                            {
                                if (x is OrderBillCancelledArgs)
                                {
                                    PluginContext.Operations.AddErrorMessage(
                                        l10n.GetString("alert-operation-cancelled-by-admin", TranslationService.Args("plugin", PLUGIN_NAME)),
                                        PLUGIN_NAME
                                    );
                                }
                                return;
                            }
                            throw new OperationCanceledException(l10n.GetString("alert-operation-cancelled-by-admin"));
                    }
                }
            }
            else
            {
                // Names outside SyrveEvents never reach publishing.
                PluginContext.Log.Warn("Спроба опрацювати невідому подію " + eventType + ". Проігноровано.");
                return;
            }
        }

        /// <summary>
        /// Reads the Enabled flag from the company configuration for the four known events; unknown
        /// names count as disabled.
        /// </summary>
        public bool isEventEnabled(string eventType)
        {
            switch (eventType)
            {
                case "BeforeDeletePrintedItems":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeletePrintedItems.Enabled;
                case "BeforeDeleteOrder":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeleteOrder.Enabled;
                case "OrderStorned":
                    return smartGuardClient.companyConfiguration.Company.Events.OrderStorned.Enabled;
                case "OrderBillCancelled":
                    return smartGuardClient.companyConfiguration.Company.Events.OrderBillCancelled.Enabled;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True means the event is published for the journal only, with no approval wait and no
        /// cashier warning.
        /// </summary>
        public bool isEventWriteToJournalOnly(string eventType)
        {
            switch (eventType)
            {
                case "BeforeDeletePrintedItems":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeletePrintedItems.WriteToJournalOnly;
                case "BeforeDeleteOrder":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeleteOrder.WriteToJournalOnly;
                case "OrderStorned":
                    return smartGuardClient.companyConfiguration.Company.Events.OrderStorned.WriteToJournalOnly;
                case "OrderBillCancelled":
                    return smartGuardClient.companyConfiguration.Company.Events.OrderBillCancelled.WriteToJournalOnly;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the two managed events have this setting; for the others it is false, which only
        /// matters inside the timeout branch.
        /// </summary>
        public bool isEventApproveTimeout(string eventType)
        {
            switch (eventType)
            {
                case "BeforeDeletePrintedItems":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeletePrintedItems.ApproveTimeout;
                case "BeforeDeleteOrder":
                    return smartGuardClient.companyConfiguration.Company.Events.BeforeDeleteOrder.ApproveTimeout;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tuple parts used: Item1 order, Item2 deleted root items, Item4 deletion method, Item5
        /// user. The same values go both into the details object and into the Fluent arguments of
        /// the message text.
        /// </summary>
        public (Object details, string message) ComposeTgData_BeforeDeletePrintedItems(Object x)
        {
            if (x is OrderDeletePrintedItemsArgs eventArgs)
            {
                var orderItems = eventArgs.Item2;
                var user = eventArgs.Item5;
                // Only the first product item among the deleted items is reported; if none is a
                // product, the item name, amount and sum are null.
                var item = orderItems.OfType<IOrderProductItem>().FirstOrDefault();
                var deletionMethod = eventArgs.Item4;
                var order = eventArgs.Item1;
                var details = new
                {
                    companyTitle = smartGuardClient.companyConfiguration.Company.title,
                    terminalsGroup = TERMINALS_GROUP.Name,
                    terminal = TERMINAL.Name,
                    user = user.Name,
                    table = order.Tables[0].Number,
                    order = order.Number,
                    comment = deletionMethod.Comment,
                    removalType = deletionMethod.RemovalType.Name,
                    itemName = item?.Product.Name,
                    itemAmount = item?.Amount,
                    itemSum = item?.ResultSum
                };
                return (details, this.l10n.GetString("tg-message-BeforeDeletePrintedItems"
                        , TranslationService.Args(
                        "companyTitle", smartGuardClient.companyConfiguration.Company.title,
                        "terminalsGroup", TERMINALS_GROUP.Name,
                        "terminal", TERMINAL.Name,
                        "user", user.Name,
                        "table", order.Tables[0].Number,
                        "order", order.Number,
                        "comment", deletionMethod.Comment,
                        "removalType", deletionMethod.RemovalType.Name,
                        "itemName", item?.Product.Name,
                        "itemAmount", item?.Amount,
                        "itemSum", item?.ResultSum
                    )
                ));
            }
            // A mismatched argument is written to the console, not the plugin log, and gives empty
            // details and text.
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return (null, null);
        }
        /// <summary>
        /// Uses the UIEventArgs shape (order, user, view manager) and reports the order's full and
        /// result sums.
        /// </summary>
        public (Object details, string message) ComposeTgData_BeforeDeleteOrder(Object x)
        {
            if (x is UIEventArgs eventArgs)
            {
                var order = eventArgs.Item1;
                var user = eventArgs.Item2;
                var details = new
                {
                    companyTitle = smartGuardClient.companyConfiguration.Company.title,
                    terminalsGroup = TERMINALS_GROUP.Name,
                    terminal = TERMINAL.Name,
                    user = user.Name,
                    table = order.Tables[0].Number,
                    order = order.Number,
                    fullSum = order.FullSum,
                    resultSum = order.ResultSum
                };
                return (details, this.l10n.GetString("tg-message-BeforeDeleteOrder"
                        , TranslationService.Args(
                        "companyTitle", smartGuardClient.companyConfiguration.Company.title,
                        "terminalsGroup", TERMINALS_GROUP.Name,
                        "terminal", TERMINAL.Name,
                        "user", user.Name,
                        "table", order.Tables[0].Number,
                        "order", order.Number,
                        "fullSum", order.FullSum,
                        "resultSum", order.ResultSum)));
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return (null, null);
        }
        /// <summary>
        /// The storno tuple holds the user in Item3; the Guid in Item2 is not used here.
        /// </summary>
        public (Object details, string message) ComposeTgData_OrderStorned(Object x)
        {
            if (x is OrderStornoArgs eventArgs)
            {
                var order = eventArgs.Item1;
                var user = eventArgs.Item3;
                var details = new
                {
                    companyTitle = smartGuardClient.companyConfiguration.Company.title,
                    terminalsGroup = TERMINALS_GROUP.Name,
                    terminal = TERMINAL.Name,
                    user = user.Name,
                    table = order.Tables[0].Number,
                    order = order.Number,
                    fullSum = order.FullSum,
                    resultSum = order.ResultSum
                };
                return (details, this.l10n.GetString("tg-message-OrderStorned"
                        , TranslationService.Args(
                        "companyTitle", smartGuardClient.companyConfiguration.Company.title,
                        "terminalsGroup", TERMINALS_GROUP.Name,
                        "terminal", TERMINAL.Name,
                        "user", user.Name,
                        "table", order.Tables[0].Number,
                        "order", order.Number,
                        "fullSum", order.FullSum,
                        "resultSum", order.ResultSum)));
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return (null, null);
        }
        /// <summary>
        /// The bill-cancel tuple holds just the order and the user.
        /// </summary>
        public (Object details, string message) ComposeTgData_OrderBillCancelled(Object x)
        {
            if (x is OrderBillCancelledArgs eventArgs)
            {
                var order = eventArgs.Item1;
                var user = eventArgs.Item2;
                var details = new
                {
                    companyTitle = smartGuardClient.companyConfiguration.Company.title,
                    terminalsGroup = TERMINALS_GROUP.Name,
                    terminal = TERMINAL.Name,
                    user = user.Name,
                    table = order.Tables[0].Number,
                    order = order.Number,
                    fullSum = order.FullSum,
                    resultSum = order.ResultSum,
                };
                return (details, this.l10n.GetString("tg-message-OrderBillCancelled"
                        , TranslationService.Args(
                        "companyTitle", smartGuardClient.companyConfiguration.Company.title,
                        "terminalsGroup", TERMINALS_GROUP.Name,
                        "terminal", TERMINAL.Name,
                        "user", user.Name,
                        "table", order.Tables[0].Number,
                        "order", order.Number,
                        "fullSum", order.FullSum,
                        "resultSum", order.ResultSum)));
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return (null, null);
        }
        
        /// <summary>
        /// Sum is the first product item's ResultSum, or 0 if none; for example, deleting products
        /// of 120 and 80 reports 120.
        /// </summary>
        public decimal GetEventSum_BeforeDeletePrintedItems(Object x)
        {
            if (x is OrderDeletePrintedItemsArgs eventArgs)
            {
                var item = eventArgs.Item2.OfType<IOrderProductItem>().FirstOrDefault();
                return item?.ResultSum ?? 0;
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return 0;
        }
        /// <summary>
        /// Reports the order's ResultSum, the amount after discounts, not FullSum.
        /// </summary>
        public decimal GetEventSum_BeforeDeleteOrder(Object x)
        {
            if (x is UIEventArgs eventArgs)
            {
                var order = eventArgs.Item1;
                return order.ResultSum;
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return 0;
        }
        public decimal GetEventSum_OrderStorned(Object x)
        {
            if (x is OrderStornoArgs eventArgs)
            {
                var order = eventArgs.Item1;
                return order.ResultSum;
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return 0;
        }
        public decimal GetEventSum_OrderBillCancelled(Object x)
        {
            if (x is OrderBillCancelledArgs eventArgs)
            {
                var order = eventArgs.Item1;
                return order.ResultSum;
            }
            Console.WriteLine("Аргумент x не соответствует ожидаемому типу.");
            return 0;
        }

        /// <summary>
        /// Finds the resource property named "&lt;lang&gt;_ftl" (for example "uk_ftl") by
        /// reflection on the non-public static Properties.Resources and parses its bytes as Fluent
        /// FTL. It returns null when the property is missing or not a byte array.
        /// </summary>
        private static MessageContext GetMessages(string lang)
        {
            var resName = lang + "_ftl";
            PropertyInfo pInfo = typeof(Properties.Resources).GetProperty(resName, BindingFlags.NonPublic | BindingFlags.Static);
            if (pInfo != null)
            {
                var res = pInfo.GetValue(null, null) as byte[];
                if (res != null)
                {
                    using (System.IO.Stream stream = new System.IO.MemoryStream(res))
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    {
                        // With UseIsolating off, Fluent adds no bidirectional isolation marks
                        // around placeables, so the texts stay plain for chat messages.
                        MessageContextOptions options = new MessageContextOptions
                        {
                            UseIsolating = false
                        };
                        var ctx = new MessageContext(lang, options);
                        var pex = ctx.AddMessages(reader);
                        // Parse errors are only logged; the context is still returned with
                        // whatever messages parsed.
                        foreach (var ex in pex) { PluginContext.Log.Error(ex.Message); }
                        return ctx;
                    }
                }
                else PluginContext.Log.Error("Ресурс " + resName + " не является файлом.");
            }
            else PluginContext.Log.Error("Ресурс " + resName + " не найден.");
            return null;
        }

        /// <summary>
        /// Releases buttons and notifications first so no new events start, then disposes the guard
        /// client, and only then sets disposed and wakes the NATS thread so its loop exits.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
            smartGuardClient.Dispose();
            disposed = true;
            keepAliveEvent.Set();
        }
    }

    /// <summary>
    /// Serialized by Newtonsoft.Json with these property names as written; type stays "event" so
    /// receivers can tell it from a timeout message.
    /// </summary>
    internal class NATSEventMessage
    {
        public string locale { get; set; }
        public int companyId { get; set; }
        public string companyOcid { get; set; }
        public string terminalId { get; set; }
        /// <summary>
        /// Fixed discriminator; ProcessEvent never changes it.
        /// </summary>
        public string type { get; set; } = "event";
        public string eventType { get; set; }
        public decimal sum { get; set; }
        public bool isManaged { get; set; }
        public Int64 telegramChatId { get; set; }
        public string telegramMessage { get; set; }
        /// <summary>
        /// Holds the anonymous details object of the event, serialized as a nested JSON object.
        /// </summary>
        public object details { get; set; }
        public bool writeToJournalOnly { get; set; }
    }

    /// <summary>
    /// Published on the common subject when a managed event got no reply within the wait, with type
    /// "timeout".
    /// </summary>
    internal class NATSTimeoutMessage
    {
        public NATSTimeoutMessage(string locale, string terminalId, bool approveTimeout)
        {
            this.locale = locale;
            this.terminalId = terminalId;
            this.approveTimeout = approveTimeout;
        }

        public string locale { get; set; }
        public string terminalId { get; set; }
        public string type { get; set; } = "timeout";
        /// <summary>
        /// Copy of the event's ApproveTimeout setting, telling whether the plugin let the operation
        /// go ahead after the timeout.
        /// </summary>
        public bool approveTimeout { get; set; }
    }
}
