/*
 * Hosts the adapter's window. At construction it makes sure a valid configuration exists, asking
 * for settings when the file is missing or invalid, and only on Load does it build
 * SelvarenAdapterServices and wire their events into the log. Service events arrive on background
 * threads and reach the controls through OnUi, which marshals them with BeginInvoke. The order
 * list is paged from the repository, with the page count taken from the queue statistics, and is
 * refreshed after statistics changes and manual sends. Saving settings disposes the running
 * services and starts a fresh set with the new configuration.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Selvaren.Configuration;
using Selvaren.Models;
using Selvaren.Services;

namespace Selvaren
{
    /// <summary>
    /// Главное окно: создаёт и связывает службы адаптера, показывает журнал, статистику очереди
    /// и заказы постранично.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Orders per list page; RefreshOrdersAsync also divides the statistics total by it to get
        /// the page count.
        /// </summary>
        private const int PageSize = 20;

        private ListBox lstLog;
        private Label lblStatistics;
        private ListView lvOrders;
        private Label lblPage;
        private Button btnPrevPage;
        private Button btnNextPage;
        private Button btnRequestOrders;
        private Button btnSendOrder;
        private Button btnSettings;

        /// <summary>
        /// Null until EnsureConfiguration loads a file or a settings dialog returns one; on a first
        /// run SettingsForm receives null.
        /// </summary>
        private SelvarenConfiguration _config;
        /// <summary>
        /// Created in StartServices; disposed when the form closes and replaced as a whole after
        /// settings are saved.
        /// </summary>
        private SelvarenAdapterServices _services;
        /// <summary>
        /// Decided once in the constructor; false makes Load close the form without starting any
        /// services.
        /// </summary>
        private readonly bool _configured;
        /// <summary>
        /// One-based; the arrow buttons change it freely and RefreshOrdersAsync clamps it to the
        /// valid range.
        /// </summary>
        private int _page = 1;

        public MainForm()
        {
            InitializeUI();
            // Настройка до запуска цикла сообщений: «Выход» первого запуска вызывает
            // Application.Exit, который во вложенном модальном цикле не завершает Mono.
            _configured = EnsureConfiguration();
            // Services start only once the window exists, so the BeginInvoke in OnUi has a handle
            // to post to. An unconfigured start closes the form as soon as it loads.
            Load += (s, e) => { if (_configured) StartServices(); else Close(); };
            // The null check covers the path where Load closed the form before any services were
            // created.
            FormClosed += (s, e) => _services?.Dispose();
        }

        private void InitializeUI()
        {
            this.Text = "Адаптер BrariTec 200";
            this.Size = new Size(900, 640);
            this.StartPosition = FormStartPosition.CenterScreen;

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6) };
            btnRequestOrders = new Button { Text = "Запросить заказы", AutoSize = true };
            btnRequestOrders.Click += BtnRequestOrders_Click;
            btnSendOrder = new Button { Text = "Отправить заказ в анализатор", AutoSize = true };
            btnSendOrder.Click += BtnSendOrder_Click;
            btnSettings = new Button { Text = "Настройки", AutoSize = true };
            btnSettings.Click += BtnSettings_Click;
            toolbar.Controls.AddRange(new Control[] { btnRequestOrders, btnSendOrder, btnSettings });

            lblStatistics = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 0, 0) };

            lvOrders = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            lvOrders.Columns.Add("Номер", 80);
            lvOrders.Columns.Add("UUID", 220);
            lvOrders.Columns.Add("Животное", 120);
            lvOrders.Columns.Add("Владелец", 140);
            lvOrders.Columns.Add("Исследования", 200);
            lvOrders.Columns.Add("Статус", 80);

            var pager = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(6, 2, 0, 0) };
            btnPrevPage = new Button { Text = "<", Width = 40 };
            // _page may drop below 1 or pass the last page here; RefreshOrdersAsync clamps it
            // before querying.
            btnPrevPage.Click += async (s, e) => { _page--; await RefreshOrdersAsync(); };
            lblPage = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            btnNextPage = new Button { Text = ">", Width = 40 };
            btnNextPage.Click += async (s, e) => { _page++; await RefreshOrdersAsync(); };
            pager.Controls.AddRange(new Control[] { btnPrevPage, lblPage, btnNextPage });

            lstLog = new ListBox { Dock = DockStyle.Bottom, Height = 200, HorizontalScrollbar = true };

            // Докинг идёт от последнего добавленного: панель сверху, журнал снизу, список заказов — остаток.
            this.Controls.Add(lvOrders);
            this.Controls.Add(pager);
            this.Controls.Add(lstLog);
            this.Controls.Add(lblStatistics);
            this.Controls.Add(toolbar);
        }

        /// <summary>
        /// Нет файла настроек — настройка первого запуска; настройки с ошибками — показать их и
        /// открыть настройки. Возвращает false, если настройка не сохранена.
        /// </summary>
        private bool EnsureConfiguration()
        {
            if (!SelvarenConfigurationManager.ConfigFileExists())
                return EditSettings(true);

            // A null result from LoadConfiguration is treated as an empty configuration, which
            // then goes through the validator like any loaded one.
            _config = SelvarenConfigurationManager.LoadConfiguration() ?? new SelvarenConfiguration();
            var validation = new SelvarenConfigValidator(_config).Validate();
            if (validation.IsValid)
                return true;
            // Each validation error gets its own bullet line under the heading, e.g. two errors
            // become "\n- A\n- B".
            MessageBox.Show("Исправьте настройки:\n- " + string.Join("\n- ", validation.Errors), "Ошибка настроек", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return EditSettings(false);
        }

        private bool EditSettings(bool isFirstRun)
        {
            using (var form = new SettingsForm(_config, isFirstRun))
            {
                // During the constructor the window is not yet visible, so the dialog is shown
                // without an owner; after Load it is owned by this form.
                if ((Visible ? form.ShowDialog(this) : form.ShowDialog()) != DialogResult.OK)
                    return false;
                // _config is replaced and written to disk only on OK, so a cancelled dialog leaves
                // both the file and the running services unchanged.
                _config = form.GetConfiguration();
                SelvarenConfigurationManager.SaveConfiguration(_config);
                return true;
            }
        }

        private void StartServices()
        {
            // Construction sits outside the try, so an exception from the SelvarenAdapterServices
            // constructor leaves this method. Only a failure in Start is caught, and it is logged
            // with the configured port for context.
            _services = new SelvarenAdapterServices(_config);
            _services.Transport.LogMessage += (s, m) => AppendLog(m);
            _services.Transport.ErrorOccurred += (s, m) => AppendLog("Ошибка: " + m);
            _services.Workflow.StatusChanged += (s, m) => AppendLog(m);
            _services.Workflow.ErrorOccurredWithContext += (s, error) => AppendLog($"Ошибка {error.Context.ErrorCode}: {error.Exception.Message}");
            // Any statistics change reloads the visible page; OnUi runs the async lambda on the UI
            // thread.
            _services.Workflow.StatisticsChanged += (s, stats) => OnUi(async () => await RefreshOrdersAsync());
            _services.Exchange.StatusChanged += (s, m) => AppendLog(m);
            _services.Notifications.NotificationReceived += (s, m) => AppendLog("Уведомление сервера: " + m);
            _services.Notifications.ErrorOccurred += (s, m) => AppendLog("Ошибка опроса уведомлений: " + m);
            try
            {
                _services.Start();
            }
            catch (Exception ex)
            {
                AppendLog($"Ошибка запуска служб (TCP-порт {_config.AnalyzerListenPort}): {ex.Message}");
            }
            // Fire-and-forget: RefreshOrdersAsync catches its own exceptions, so the discarded
            // task does not fault. It runs even when Start failed, showing the stored orders.
            _ = RefreshOrdersAsync();
        }

        private async Task RefreshOrdersAsync()
        {
            try
            {
                var stats = await _services.OrderQueue.GetStatisticsAsync();
                var total = stats.Total;
                // Ceiling division with a floor of one page: 0 orders give 1 page, 20 give 1 and
                // 21 give 2. The clamp then keeps _page within 1..pages, so a _page of 5 with 2
                // pages becomes 2.
                var pages = Math.Max(1, (total + PageSize - 1) / PageSize);
                _page = Math.Max(1, Math.Min(_page, pages));
                var orders = await _services.Orders.GetAllOrdersAsync(_page, PageSize);

                lblStatistics.Text = $"Всего: {stats.Total}   Новые: {stats.New}   Отправлены: {stats.Sent}   Подтверждены: {stats.Acked}   Ошибки: {stats.Error}";
                lvOrders.BeginUpdate();
                lvOrders.Items.Clear();
                foreach (var order in orders)
                {
                    // Each row keeps its RequestPost in Tag, which BtnSendOrder_Click reads back
                    // for the selected row. ResearchRequest is joined with commas for display.
                    lvOrders.Items.Add(new ListViewItem(new[]
                    {
                        order.UritId.ToString(), order.Uuid, order.NameOfAnimal, order.NameOfOwner,
                        string.Join(", ", order.ResearchRequest), order.Status
                    }) { Tag = order });
                }
                lvOrders.EndUpdate();
                lblPage.Text = $"Стр. {_page} из {pages} (всего {total})";
                // Each arrow is enabled only when there is a page in its direction, so on page 1
                // of 1 both are disabled.
                btnPrevPage.Enabled = _page > 1;
                btnNextPage.Enabled = _page < pages;
            }
            catch (Exception ex)
            {
                AppendLog("Ошибка чтения заказов: " + ex.Message);
            }
        }

        /// <summary>
        /// No refresh follows here, unlike BtnSendOrder_Click; the list otherwise changes only
        /// through the StatisticsChanged handler wired in StartServices.
        /// </summary>
        private async void BtnRequestOrders_Click(object sender, EventArgs e)
        {
            await _services.Workflow.RequestOrdersAsync();
        }

        private async void BtnSendOrder_Click(object sender, EventArgs e)
        {
            if (lvOrders.SelectedItems.Count == 0)
            {
                MessageBox.Show("Выберите заказ в списке", "Отправка заказа", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The Tag set in RefreshOrdersAsync already holds the order, so no lookup is needed.
            // The list is reloaded afterwards to show the new status.
            await _services.Workflow.SendOrderToAnalyzerAsync((RequestPost)lvOrders.SelectedItems[0].Tag);
            await RefreshOrdersAsync();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog keeps the current services running. On OK the old set is
            // disposed before StartServices builds a new one from the saved configuration.
            if (!EditSettings(false)) return;
            _services?.Dispose();
            StartServices();
            AppendLog("Настройки сохранены, службы перезапущены");
        }

        private void AppendLog(string message)
        {
            OnUi(() =>
            {
                // Each entry is stamped with local time, and the list scrolls to keep the newest
                // line visible.
                lstLog.Items.Add($"{DateTime.Now:HH:mm:ss} {message}");
                lstLog.TopIndex = lstLog.Items.Count - 1;
            });
        }

        /// <summary>
        /// События служб приходят из фоновых потоков; в окно — через BeginInvoke.
        /// </summary>
        private void OnUi(Action action)
        {
            // Before the handle exists, or after disposal, the action is dropped silently, because
            // BeginInvoke would throw in those states.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }
    }
}
