/*
 * Builds the adapter's whole object graph from one configuration. The database is created and
 * initialized before anything that reads it, and the repository, queue, TCP transport, sender,
 * workflow, result buffer and exchange are layered on top. Nothing runs until Start, and Dispose
 * stops the active parts in the reverse of their start order. MainForm creates one instance per
 * configuration and discards it when settings change.
 */
using System;
using EasyAnalyzerGateway.ClientNotifications;
using EasyAnalyzerGateway.Core.Logging;
using Selvaren.Clients;
using Selvaren.Communication;
using Selvaren.Configuration;
using Selvaren.Data;
using Selvaren.Parsers;

namespace Selvaren.Services
{
    /// <summary>
    /// Службы адаптера, связанные по одной конфигурации: БД, очередь заказов, TCP-порт
    /// анализатора, опрос сервера, приём и отправка результатов, уведомления.
    /// </summary>
    public class SelvarenAdapterServices : IDisposable
    {
        public SelvarenConfiguration Config { get; }
        public ErrorLogger ErrorLogger { get; }
        public SelvarenDatabaseManager Database { get; }
        public OrderRepository Orders { get; }
        public OrderQueueManager OrderQueue { get; }
        public TcpServerTransport Transport { get; }
        public AstmOrderSender AstmSender { get; }
        public SelvarenWorkflowService Workflow { get; }
        public SelvarenResultBufferRepository ResultBuffer { get; }
        public SelvarenAnalyzerExchangeService Exchange { get; }
        public ClientNotificationPoller Notifications { get; }

        public SelvarenAdapterServices(SelvarenConfiguration config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            ErrorLogger = new ErrorLogger(config.LogRetentionDays);
            Database = new SelvarenDatabaseManager(config.DatabasePath);
            // Initialization happens here, before the repositories and the notification poller
            // that receive this database are created.
            Database.InitializeDatabase();
            Orders = new OrderRepository(Database);
            OrderQueue = new OrderQueueManager(Orders);
            Transport = new TcpServerTransport(config.AnalyzerListenPort);
            AstmSender = new AstmOrderSender(Transport);
            // Workflow and Exchange receive the same OrderQueue, AstmSender and transport, so
            // orders sent by the workflow and frames read by the exchange share one analyzer link.
            Workflow = new SelvarenWorkflowService(config, new ServerApiClient(config), OrderQueue, AstmSender, Orders, ErrorLogger);
            ResultBuffer = new SelvarenResultBufferRepository(Database);
            Exchange = new SelvarenAnalyzerExchangeService(config, Transport, AstmSender, new SelvarenAstmParser(),
                new SelvarenResultAccumulator(ResultBuffer, Orders), OrderQueue, Workflow, ErrorLogger);
            Notifications = new ClientNotificationPoller(config, Database, "selvaren");
        }

        /// <summary>
        /// Порт анализатора открывается первым; исключение (порт занят) уходит вызывающему.
        /// </summary>
        public void Start()
        {
            // If Transport.Start throws, Exchange, Workflow and Notifications are never started,
            // yet Dispose still calls all four.
            Transport.Start();
            Exchange.Start();
            Workflow.Start();
            Notifications.Start();
        }

        public void Dispose()
        {
            // Reverse of Start: the poller and the services that use the transport stop before the
            // transport itself is released.
            Notifications.Dispose();
            Exchange.Dispose();
            Workflow.Dispose();
            Transport.Dispose();
        }
    }
}
