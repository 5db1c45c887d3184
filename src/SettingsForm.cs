/*
 * Settings dialog that edits a SelvarenConfiguration in place. The constructor builds every
 * control by absolute positioning in InitializeUI and then fills them from the configuration in
 * LoadSettings. The OK handler checks all fields at once and, only if all pass, writes them back
 * into the same configuration object and closes with DialogResult.OK; callers read the result
 * through GetConfiguration. Two test buttons probe the adapter over TCP and the server over REST
 * using the values currently typed, not the saved ones. In first-run mode the dialog can only be
 * left by saving or by exiting the whole application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Selvaren.Clients;
using Selvaren.Configuration;

namespace Selvaren
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Input controls are created in InitializeUI and are null before it runs, so LoadSettings
        /// and every handler depend on InitializeUI having run first.
        /// </summary>
        private TextBox txtAdapterPort;
        private TextBox txtServerBaseUrl;
        private TextBox txtPollingInterval;
        private TextBox txtResultIdleTimeoutMinutes;
        private TextBox txtAnalyzerListenPort;
        private CheckBox chkPushOrdersEnabled;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private CheckBox chkNotificationsEnabled;
        private TextBox txtNotificationsPollingInterval;
        private Button btnTestConnection;
        private Button btnTestServerConnection;
        private Label lblConnectionStatus;
        private Label lblServerConnectionStatus;
        private Button btnOK;
        private Button btnCancel;
        /// <summary>
        /// Holds the caller's configuration object, or a new default one when null was passed;
        /// BtnOK_Click writes into this same instance, so a successful save changes the caller's
        /// object as well.
        /// </summary>
        private SelvarenConfiguration _config;
        private bool _isFirstRun; // При первом запуске нельзя закрыть форму без сохранения
        private EasyAnalyzerGateway.Core.Data.IAnalysisResultRepository _analysisResultRepository;

        /// <summary>
        /// isFirstRun changes the title, removes the close box, renames both buttons and makes the
        /// second button exit the application instead of cancelling.
        /// </summary>
        public SettingsForm(
            SelvarenConfiguration config,
            bool isFirstRun = false,
            EasyAnalyzerGateway.Core.Data.IAnalysisResultRepository analysisResultRepository = null)
        {
            _config = config ?? new SelvarenConfiguration();
            _isFirstRun = isFirstRun;
            _analysisResultRepository = analysisResultRepository;
            // InitializeUI reads _isFirstRun, so the fields must be assigned before it, and
            // LoadSettings writes into controls that only exist after InitializeUI.
            InitializeUI();
            LoadSettings();
        }

        private void InitializeUI()
        {
            this.Text = _isFirstRun ? "Настройка BrariTec 200 (первый запуск)" : "Настройки BrariTec 200";
            this.Size = new System.Drawing.Size(600, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            // A fixed dialog border with no maximize or minimize box keeps the hand-placed layout
            // at its designed size.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            // При первом запуске нельзя закрыть форму без сохранения
            if (_isFirstRun)
            {
                this.ControlBox = false; // Убираем кнопку закрытия
            }
            
            // yPos is the running top of the current row: labels sit at x=20, inputs at x=190, and
            // most rows move yPos down by 35 px.
            int yPos = 20;
            int labelWidth = 160;
            int controlX = 190;
            int controlWidth = 350;
            int spacing = 35;

            if (_isFirstRun)
            {
                // The first-run hint takes 40 px of height and pushes every following row down by
                // 50 px.
                Label lblInfo = new Label
                {
                    Text = "Настройте параметры подключения к BrariTec 200 и серверу lis_adapter.",
                    Location = new System.Drawing.Point(20, yPos),
                    Size = new System.Drawing.Size(540, 40),
                    ForeColor = System.Drawing.Color.DarkBlue
                };
                this.Controls.Add(lblInfo);
                yPos += 50;
            }

            // Порт адаптера (HL7)
            Label lblAdapterPort = new Label { Text = "Порт адаптера (HL7):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // Only the port is entered here; the adapter host is taken from the server URL when
            // saving and when testing the TCP connection.
            txtAdapterPort = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20) };
            // The note starts at x=280, just right of the 80 px box that begins at x=190.
            Label lblAdapterNote = new Label
            {
                Text = "(host — из URL сервера, отправка результатов на тот же адрес)",
                Location = new System.Drawing.Point(280, yPos),
                Size = new System.Drawing.Size(340, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font(this.Font.FontFamily, 8F)
            };
            this.Controls.Add(lblAdapterPort);
            this.Controls.Add(txtAdapterPort);
            this.Controls.Add(lblAdapterNote);
            yPos += spacing;

            // URL сервера (REST) — адрес сервера отправки; host адаптера берётся из него
            Label lblServerBaseUrl = new Label { Text = "URL сервера (REST):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            txtServerBaseUrl = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(controlWidth, 20) };
            this.Controls.Add(lblServerBaseUrl);
            this.Controls.Add(txtServerBaseUrl);
            yPos += spacing;

            // Интервал опроса
            Label lblPollingInterval = new Label { Text = "Интервал опроса (сек):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            txtPollingInterval = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20) };
            this.Controls.Add(lblPollingInterval);
            this.Controls.Add(txtPollingInterval);
            yPos += spacing;

            // Тишина перед отправкой (мин) — макс. время без новых RESULT/ROW, после которого отправляем накопленное
            Label lblResultIdleTimeout = new Label { Text = "Тишина перед отправкой (мин):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // Two characters are enough for the accepted range of 8 to 30 minutes checked in
            // BtnOK_Click.
            txtResultIdleTimeoutMinutes = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20), MaxLength = 2 };
            Label lblResultIdleNote = new Label
            {
                Text = "(8-30, если заказ не закрыт)",
                Location = new System.Drawing.Point(280, yPos),
                Size = new System.Drawing.Size(280, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font(this.Font.FontFamily, 8F)
            };
            this.Controls.Add(lblResultIdleTimeout);
            this.Controls.Add(txtResultIdleTimeoutMinutes);
            this.Controls.Add(lblResultIdleNote);
            yPos += spacing;

            // TCP-порт для связи с анализатором (прибор подключается к этому порту)
            Label lblAnalyzerListenPort = new Label { Text = "TCP-порт анализатора:", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // Five characters fit the largest port number, 65535.
            txtAnalyzerListenPort = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20), MaxLength = 5 };
            Label lblAnalyzerPortNote = new Label
            {
                Text = "(прибор подключается к этому порту; указать его в Host Setting прибора)",
                Location = new System.Drawing.Point(280, yPos),
                Size = new System.Drawing.Size(340, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font(this.Font.FontFamily, 8F)
            };
            this.Controls.Add(lblAnalyzerListenPort);
            this.Controls.Add(txtAnalyzerListenPort);
            this.Controls.Add(lblAnalyzerPortNote);
            yPos += spacing;

            // Отправка заказов в анализатор без Q-запроса (push-режим)
            chkPushOrdersEnabled = new CheckBox
            {
                Text = "Отправлять заказы в прибор без Q-запроса (push-режим)",
                Location = new System.Drawing.Point(20, yPos),
                Size = new System.Drawing.Size(520, 22),
                AutoSize = false
            };
            this.Controls.Add(chkPushOrdersEnabled);
            yPos += spacing;

            // Код оборудования
            Label lblEquipmentId = new Label { Text = "Код оборудования:", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // MaxLength 128 matches the upper length limit checked in TxtEquipmentId_TextChanged
            // and BtnOK_Click.
            txtEquipmentId = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(controlWidth, 20), MaxLength = 128 };
            // Валидация формата
            txtEquipmentId.TextChanged += TxtEquipmentId_TextChanged;
            this.Controls.Add(lblEquipmentId);
            this.Controls.Add(txtEquipmentId);
            // The hint sits 22 px below the box, inside the extra 15 px that this row adds to the
            // usual spacing.
            Label lblEquipmentIdHint = new Label { Text = "(5-128 символов: A-Z, a-z, 0-9, -, _)", Location = new System.Drawing.Point(controlX, yPos + 22), Size = new System.Drawing.Size(controlWidth, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8F) };
            this.Controls.Add(lblEquipmentIdHint);
            yPos += spacing + 15;

            // Хранение логов (дни)
            Label lblLogRetentionDays = new Label { Text = "Хранение логов (дни):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // Three digits cover the accepted range of 0 to 365 days.
            txtLogRetentionDays = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20), MaxLength = 3 };
            this.Controls.Add(lblLogRetentionDays);
            this.Controls.Add(txtLogRetentionDays);
            yPos += spacing;

            // Уведомления от сервера (REST)
            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера (REST)",
                Location = new System.Drawing.Point(20, yPos),
                Size = new System.Drawing.Size(520, 22),
                AutoSize = false
            };
            this.Controls.Add(chkNotificationsEnabled);
            // Only 28 px are added so the interval row sits close under the checkbox it belongs
            // to.
            yPos += 28;

            Label lblNotificationsInterval = new Label { Text = "Интервал опроса уведомл. (сек):", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(labelWidth, 20) };
            // Four digits cover the accepted maximum of 3600 seconds.
            txtNotificationsPollingInterval = new TextBox { Location = new System.Drawing.Point(controlX, yPos), Size = new System.Drawing.Size(80, 20), MaxLength = 4 };
            Label lblNotificationsIntervalNote = new Label
            {
                Text = "(15-3600)",
                Location = new System.Drawing.Point(280, yPos),
                Size = new System.Drawing.Size(200, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font(this.Font.FontFamily, 8F)
            };
            this.Controls.Add(lblNotificationsInterval);
            this.Controls.Add(txtNotificationsPollingInterval);
            this.Controls.Add(lblNotificationsIntervalNote);
            yPos += spacing;

            // Кнопка тестирования подключения
            btnTestConnection = new Button { Text = "Проверить адаптер (TCP)", Location = new System.Drawing.Point(190, yPos), Size = new System.Drawing.Size(160, 24) };
            btnTestConnection.Click += new EventHandler(BtnTestConnection_Click);
            this.Controls.Add(btnTestConnection);
            yPos += 35;

            // Статус подключения
            lblConnectionStatus = new Label { Text = "Адаптер: не проверено", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(560, 20), ForeColor = System.Drawing.Color.Gray };
            this.Controls.Add(lblConnectionStatus);
            yPos += 30;

            // Кнопка проверки соединения с сервером
            btnTestServerConnection = new Button { Text = "Проверить соединение с сервером (REST)", Location = new System.Drawing.Point(190, yPos), Size = new System.Drawing.Size(260, 24) };
            btnTestServerConnection.Click += new EventHandler(BtnTestServerConnection_Click);
            this.Controls.Add(btnTestServerConnection);
            yPos += 35;

            // Статус проверки соединения с сервером
            lblServerConnectionStatus = new Label { Text = "Сервер: не проверено", Location = new System.Drawing.Point(20, yPos), Size = new System.Drawing.Size(560, 20), ForeColor = System.Drawing.Color.Gray };
            this.Controls.Add(lblServerConnectionStatus);
            yPos += 35;

            // Кнопки (ширина по тексту, чтобы подпись помещалась)
            const int minButtonWidth = 90;
            int okButtonWidth = minButtonWidth;
            if (_isFirstRun)
            {
                // The first-run caption is longer, so the OK width becomes the measured text width
                // plus 20 px of padding, but never less than 90 px.
                var textSize = TextRenderer.MeasureText("Сохранить и продолжить", this.Font);
                okButtonWidth = Math.Max(minButtonWidth, textSize.Width + 20);
            }
            btnOK = new Button
            {
                Text = _isFirstRun ? "Сохранить и продолжить" : "Сохранить",
                Location = new System.Drawing.Point(400, yPos),
                Size = new System.Drawing.Size(okButtonWidth, 30)
            };
            btnOK.Click += BtnOK_Click;
            this.Controls.Add(btnOK);

            // In first-run mode DialogResult.None keeps a click from closing the dialog by itself;
            // the Application.Exit handler below ends the program instead.
            btnCancel = new Button { Text = _isFirstRun ? "Выход" : "Отмена", Location = new System.Drawing.Point(500, yPos), Size = new System.Drawing.Size(90, 30), DialogResult = _isFirstRun ? DialogResult.None : DialogResult.Cancel };
            if (_isFirstRun)
            {
                // При первом запуске "Выход" закрывает приложение
                btnCancel.Click += (s, e) => Application.Exit();
            }
            this.Controls.Add(btnCancel);

            // Enter runs the same validation and save as clicking OK.
            this.AcceptButton = btnOK;
            // Escape is mapped to Cancel only outside first run, so in first-run mode Escape does
            // not dismiss the dialog.
            if (!_isFirstRun) this.CancelButton = btnCancel;

            // Высота формы по содержимому: новые блоки в конце не клипуются
            int requiredHeight = btnCancel.Bottom + 24;
            // Grows the client area when the last buttons would be clipped; it never shrinks. In
            // normal mode the rows bring yPos to 513, so the buttons end at 543 and 567 px are
            // required; first run adds 50 px, giving 617.
            if (this.ClientSize.Height < requiredHeight)
            this.ClientSize = new System.Drawing.Size(this.ClientSize.Width, requiredHeight);
            int buttonMargin = 20;
            int spaceBetweenButtons = 10;
            // Right-aligns the buttons, replacing the x=400 and x=500 set above: Cancel ends 20 px
            // from the right edge and OK ends 10 px left of Cancel, so a wider first-run OK button
            // grows leftwards.
            btnCancel.Left = this.ClientSize.Width - buttonMargin - btnCancel.Width;
            btnOK.Left = btnCancel.Left - spaceBetweenButtons - btnOK.Width;
        }

        /// <summary>
        /// Copies configuration values into the controls, putting built-in defaults where a stored
        /// value is missing or out of range.
        /// </summary>
        private void LoadSettings()
        {
            // A port of zero or less counts as unset and shows the default 5067.
            txtAdapterPort.Text = _config.AdapterPort > 0 ? _config.AdapterPort.ToString() : "5067";
            // A null URL is shown as a built-in default address; an empty string is shown as is.
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? "http://203.0.113.10:2233";
            txtPollingInterval.Text = _config.PollingIntervalSeconds > 0 ? _config.PollingIntervalSeconds.ToString() : "30";
            // The idle timeout comes from a configuration method rather than the raw property, so
            // the shown value may differ from the stored one.
            txtResultIdleTimeoutMinutes.Text = _config.GetResultIdleTimeoutMinutes().ToString();
            txtAnalyzerListenPort.Text = (_config.AnalyzerListenPort > 0 ? _config.AnalyzerListenPort : 5068).ToString();
            if (chkPushOrdersEnabled != null) chkPushOrdersEnabled.Checked = _config.PushOrdersEnabled;
            txtEquipmentId.Text = _config.EquipmentId ?? string.Empty;
            // The retention days are shown without any range check, so a stored value outside 0 to
            // 365 only fails when OK is pressed.
            txtLogRetentionDays.Text = _config.LogRetentionDays.ToString();
            if (chkNotificationsEnabled != null) chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            int notifInterval = _config.NotificationsPollingIntervalSeconds;
            // A stored interval outside 15 to 3600 seconds is shown as 60; for example, a stored 5
            // appears as 60.
            if (notifInterval < 15 || notifInterval > 3600) notifInterval = 60;
            if (txtNotificationsPollingInterval != null) txtNotificationsPollingInterval.Text = notifInterval.ToString();
        }

        /// <summary>
        /// Collects every failed field into one list so the user sees all problems in one message,
        /// and only writes to _config when the list stays empty.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            var validationErrors = new List<string>();

            // The URL must parse as an absolute URI whose scheme starts with "http", which lets
            // both http and https through, and it must have a host, because the adapter host is
            // taken from it.
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || !Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out var serverUri) || !serverUri.Scheme.StartsWith("http") || string.IsNullOrWhiteSpace(serverUri.Host))
                validationErrors.Add("URL сервера обязателен и должен быть валидным HTTP/HTTPS адресом (host адаптера берётся из него)");
            // The port must be an integer from 1 to 65535; 0, negative numbers and non-numeric
            // text fail.
            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text) || !int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
                validationErrors.Add("Порт адаптера: число от 1 до 65535");
            if (string.IsNullOrWhiteSpace(txtAnalyzerListenPort.Text) || !int.TryParse(txtAnalyzerListenPort.Text.Trim(), out int analyzerPort) || analyzerPort <= 0 || analyzerPort > 65535)
                validationErrors.Add("TCP-порт анализатора: число от 1 до 65535");
            // An empty code is reported on its own; otherwise the length is checked before the
            // characters, so at most one message is added for this field.
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text)) validationErrors.Add("Код оборудования");
            else
            {
                var equipmentId = txtEquipmentId.Text.Trim();
                if (equipmentId.Length < 5 || equipmentId.Length > 128)
                {
                    validationErrors.Add("Код оборудования (должен быть от 5 до 128 символов)");
                }
                else if (!IsValidEquipmentId(equipmentId))
                {
                    validationErrors.Add("Код оборудования (разрешены только A-Z, a-z, 0-9, -, _)");
                }
            }
            // Zero days is accepted here.
            if (string.IsNullOrWhiteSpace(txtLogRetentionDays.Text) || !int.TryParse(txtLogRetentionDays.Text.Trim(), out int days) || days < 0 || days > 365)
                validationErrors.Add("Хранение логов: число от 0 до 365");
            // The polling interval is checked only when the URL parses as an http address;
            // otherwise only the URL error is reported.
            if (!string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
            {
                if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
                    validationErrors.Add("URL сервера должен быть валидным HTTP/HTTPS адресом");
                else if (!int.TryParse(txtPollingInterval.Text.Trim(), out var pollingSec) || pollingSec < 5 || pollingSec > 300)
                    validationErrors.Add("Интервал опроса: число от 5 до 300 секунд");
            }
            // The null-conditional chain gives TryParse a null when the box or its text is
            // missing, which fails parsing and adds the range error.
            if (!int.TryParse(txtResultIdleTimeoutMinutes?.Text?.Trim(), out int resultIdle) || resultIdle < 8 || resultIdle > 30)
                validationErrors.Add("Тишина перед отправкой: от 8 до 30 минут");
            // The notification interval is checked only while the checkbox is ticked; an unticked
            // box lets any text through to the save below.
            if (chkNotificationsEnabled != null && chkNotificationsEnabled.Checked)
            {
                if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                    validationErrors.Add("Для уведомлений укажите URL сервера (REST)");
                else if (!int.TryParse(txtNotificationsPollingInterval?.Text, out var notifSec) || notifSec < 15 || notifSec > 3600)
                    validationErrors.Add("Интервал опроса уведомлений: от 15 до 3600 секунд");
            }

            if (validationErrors.Count > 0)
            {
                MessageBox.Show("Исправьте поля:\n- " + string.Join("\n- ", validationErrors), "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // On error the fields are refilled from _config, which has not been changed yet,
                // so the values the user typed are replaced by the last saved ones.
                LoadSettings(); // Перезагружаем значения из конфига в поля
            }
            else
            {
                // Saving writes each field into the shared _config in turn, so the caller's object
                // changes only on this path.
                _config.ServerBaseUrl = string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) ? null : txtServerBaseUrl.Text.Trim();
                _config.AdapterHost = Uri.TryCreate(_config.ServerBaseUrl, UriKind.Absolute, out var serverUriOk) && !string.IsNullOrWhiteSpace(serverUriOk.Host) ? serverUriOk.Host : null;
                // The same text already passed int.TryParse during validation, so Parse succeeds
                // here.
                _config.AdapterPort = int.Parse(txtAdapterPort.Text.Trim());
                // The fallback of 30 applies only when parsing or the range check fails; after
                // validation the parsed value is used.
                _config.PollingIntervalSeconds = int.TryParse(txtPollingInterval.Text.Trim(), out int pollSec) && pollSec >= 5 && pollSec <= 300 ? pollSec : 30;
                // Falls back to 10 minutes if the value is unparsable or outside 8 to 30.
                _config.ResultIdleTimeoutMinutes = int.TryParse(txtResultIdleTimeoutMinutes.Text.Trim(), out int idleMin) && idleMin >= 8 && idleMin <= 30 ? idleMin : 10;
                _config.AnalyzerListenPort = int.Parse(txtAnalyzerListenPort.Text.Trim());
                _config.PushOrdersEnabled = chkPushOrdersEnabled != null && chkPushOrdersEnabled.Checked;
                _config.EquipmentId = txtEquipmentId.Text.Trim();
                _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
                _config.NotificationsEnabled = chkNotificationsEnabled != null && chkNotificationsEnabled.Checked;
                // When notifications are off the interval was not validated, so an out-of-range
                // entry such as 5 is saved as 60 instead of failing.
                _config.NotificationsPollingIntervalSeconds = int.TryParse(txtNotificationsPollingInterval?.Text?.Trim(), out int notifPoll) && notifPoll >= 15 && notifPoll <= 3600 ? notifPoll : 60;

                // Setting DialogResult before Close makes ShowDialog return OK to the caller.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Returns the same object the form edited, so it holds the new values only after a
        /// successful save.
        /// </summary>
        public SelvarenConfiguration GetConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// Валидация кода оборудования при вводе: только английские буквы, цифры, дефис и подчёркивание, длина от 5 до 128 символов
        /// </summary>
        private void TxtEquipmentId_TextChanged(object sender, EventArgs e)
        {
            // Checks the sender's type instead of using txtEquipmentId, so the handler returns
            // without effect if raised by any other control.
            var textBox = sender as TextBox;
            if (textBox == null)
                return;

            // The caret position is saved before the text is rewritten, since assigning Text
            // resets it.
            int cursorPos = textBox.SelectionStart;
            string currentText = textBox.Text;
            string filteredText = string.Empty;

            // Keeps only allowed characters, in their original order.
            foreach (var c in currentText)
            {
                if (IsValidEquipmentIdChar(c))
                    filteredText += c;
            }

            // если текст изменился — корректируем курсор
            if (filteredText != currentText)
            {
                // Assigning Text raises TextChanged again; the second pass finds nothing to
                // remove, so the handler does not loop.
                textBox.Text = filteredText;
                // Keeps the caret within the shortened text; for example "abc!!" with the caret at
                // 5 becomes "abc" with the caret at 3.
                textBox.SelectionStart = Math.Min(cursorPos, filteredText.Length);
            }

            // Подсветка ошибки, если длина некорректна
            if (string.IsNullOrEmpty(filteredText))
            {
                textBox.BackColor = System.Drawing.Color.White;
            }
            else if (filteredText.Length >= 5 && filteredText.Length <= 128)
            {
                textBox.BackColor = System.Drawing.Color.LightGreen;
            }
            else
            {
                textBox.BackColor = System.Drawing.Color.LightYellow;
            }
        }

        /// <summary>
        /// Accepts only ASCII letters, digits, hyphen and underscore; letters from other alphabets,
        /// such as Cyrillic, are rejected.
        /// </summary>
        private bool IsValidEquipmentIdChar(char c)
        {
            return (c >= 'A' && c <= 'Z') || 
                   (c >= 'a' && c <= 'z') || 
                   (c >= '0' && c <= '9') || 
                   c == '-' || 
                   c == '_';
        }

        /// <summary>
        /// Applies the same length and character rules as the input filter, so text put into the
        /// box without passing through the filter still gets checked on save.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length < 5 || id.Length > 128)
                return false;
            // Проверяем, что все символы валидные
            foreach (var c in id)
            {
                if (!IsValidEquipmentIdChar(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Тестирование TCP-подключения к адаптеру
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            // The host comes from the server URL in the same way it does on save, so the probe
            // targets the address that would be stored.
            string host = null;
            if (Uri.TryCreate(txtServerBaseUrl.Text?.Trim(), UriKind.Absolute, out var testUri) && !string.IsNullOrWhiteSpace(testUri.Host))
                host = testUri.Host;
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(txtAdapterPort.Text))
            {
                MessageBox.Show("Укажите URL сервера (из него берётся адрес) и порт адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Uses the same 1 to 65535 range as the OK validation.
            if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button keeps a second probe from starting while this one is awaited.
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = System.Drawing.Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Leaving the using block disposes the client on every path: success, timeout or
                // exception.
                using (var tcpClient = new System.Net.Sockets.TcpClient())
                {
                    // Устанавливаем таймаут подключения
                    var connectTask = tcpClient.ConnectAsync(host, port);
                    // Races the connect against a 5-second delay with Task.WhenAny, because the
                    // connect call here has no timeout parameter.
                    var timeoutTask = Task.Delay(5000); // 5 секунд таймаут

                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                    if (completedTask == connectTask)
                    {
                        // Awaiting the finished task rethrows a connection failure, which the
                        // catch below shows as an error.
                        await connectTask; // Проверяем, что подключение успешно
                        lblConnectionStatus.Text = $"✓ Соединение с {host}:{port} установлено";
                        lblConnectionStatus.ForeColor = System.Drawing.Color.Green;
                    }
                    else
                    {
                        // On timeout only the status label changes; the pending connect is not
                        // awaited.
                        lblConnectionStatus.Text = "✗ Таймаут подключения (5 сек)";
                        lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message, such as a refused connection or an unresolved host.
                lblConnectionStatus.Text = "✗ Ошибка: " + ex.Message;
                lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
            }
            finally
            {
                // Runs on every path, so the button and cursor are restored even after an error.
                btnTestConnection.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Тестирование соединения с сервером (REST API)
        /// </summary>
        private async void BtnTestServerConnection_Click(object sender, EventArgs e)
        {
            // Both the URL and the equipment code are required, since the test client is built
            // from exactly these two values.
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Заполните URL сервера и код оборудования для проверки REST API", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Applies the same "http" scheme prefix check as the OK validation.
            if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
            {
                MessageBox.Show("URL сервера должен быть валидным HTTP/HTTPS адресом", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnTestServerConnection.Enabled = false;
            lblServerConnectionStatus.Text = "Проверка соединения с сервером...";
            lblServerConnectionStatus.ForeColor = System.Drawing.Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Создаём временный конфиг с текущими настройками формы
                var testConfig = new SelvarenConfiguration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(),
                    TimeoutMs = 5000 // 5 секунд таймаут для теста
                };

                // The client gets a temporary configuration with only the URL, the equipment code
                // and a 5000 ms timeout, so unsaved values are tested and _config is left
                // untouched.
                using (var serverClient = new ServerApiClient(testConfig))
                {
                    var response = await serverClient.TestConnectionAsync();

                    // Success needs both the client's success flag and a 2xx status code.
                    if (response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                    {
                        lblServerConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblServerConnectionStatus.ForeColor = System.Drawing.Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // For 4xx responses the server's message is shown when present, otherwise
                        // the bare code.
                        var errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка {response.StatusCode}";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        // Covers every other outcome, including 5xx, 3xx, codes below 200 and a
                        // 2xx response without the success flag.
                        var errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка сервера (код {response.StatusCode})";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = System.Drawing.Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the client or from the request end up here and are
                // shown in the status label instead of a dialog.
                lblServerConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblServerConnectionStatus.ForeColor = System.Drawing.Color.Red;
            }
            finally
            {
                // Runs on every path, so the button is enabled and the cursor restored whatever
                // the outcome.
                btnTestServerConnection.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }
    }
}
