namespace HartLevelMonitor
{
    partial class MainForm
    {
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            comboBoxComPorts = new System.Windows.Forms.ComboBox();
            buttonRefreshPorts = new System.Windows.Forms.Button();
            buttonConnect = new System.Windows.Forms.Button();
            textBoxLog = new System.Windows.Forms.TextBox();
            textBoxCommand = new System.Windows.Forms.TextBox();
            buttonSendCommand = new System.Windows.Forms.Button();
            statusStrip1 = new System.Windows.Forms.StatusStrip();
            toolStripStatusLabelInterface = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelPort = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelSpeed = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelConnection = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelTest = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelSpacer = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelDate = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelTime = new System.Windows.Forms.ToolStripStatusLabel();
            toolStripStatusLabelVersion = new System.Windows.Forms.ToolStripStatusLabel();
            timerDataSimulator = new System.Windows.Forms.Timer(components);
            labelComPort = new System.Windows.Forms.Label();
            labelCommand = new System.Windows.Forms.Label();
            labelLog = new System.Windows.Forms.Label();
            panelLeft = new System.Windows.Forms.Panel();
            groupBoxDate = new System.Windows.Forms.GroupBox();
            tableLayoutPanelDate = new System.Windows.Forms.TableLayoutPanel();
            flowLayoutPanelDateButtons = new System.Windows.Forms.FlowLayoutPanel();
            btnDateWrite = new System.Windows.Forms.Button();
            btnDateRead = new System.Windows.Forms.Button();
            textBoxYear = new System.Windows.Forms.TextBox();
            textBoxMonth = new System.Windows.Forms.TextBox();
            textBoxDay = new System.Windows.Forms.TextBox();
            labelYear = new System.Windows.Forms.Label();
            labelMonth = new System.Windows.Forms.Label();
            labelDay = new System.Windows.Forms.Label();
            groupBoxUser = new System.Windows.Forms.GroupBox();
            tableLayoutPanelUser = new System.Windows.Forms.TableLayoutPanel();
            flowLayoutPanelUserButtons = new System.Windows.Forms.FlowLayoutPanel();
            btnUserCancel = new System.Windows.Forms.Button();
            btnUserOk = new System.Windows.Forms.Button();
            btnTogglePassword = new System.Windows.Forms.Button();
            textBoxPassword = new System.Windows.Forms.TextBox();
            comboBoxUser = new System.Windows.Forms.ComboBox();
            groupBoxGraphInfo = new System.Windows.Forms.GroupBox();
            btnMonitor = new System.Windows.Forms.Button();
            btnOscillogram = new System.Windows.Forms.Button();
            groupBoxConfigParams = new System.Windows.Forms.GroupBox();
            btnLoadConfig = new System.Windows.Forms.Button();
            btnSaveConfig = new System.Windows.Forms.Button();
            btnWriteConfig = new System.Windows.Forms.Button();
            btnReadConfig = new System.Windows.Forms.Button();
            panelMain = new System.Windows.Forms.Panel();
            tabControlMain = new System.Windows.Forms.TabControl();
            tabPageConnection = new System.Windows.Forms.TabPage();
            tabPageBasicSettings = new System.Windows.Forms.TabPage();
            tabPageAdditionalSettings = new System.Windows.Forms.TabPage();
            tabControlAdditionalSettings = new System.Windows.Forms.TabControl();
            tabPageAdditionalApplication = new System.Windows.Forms.TabPage();
            tabPageCalibration = new System.Windows.Forms.TabPage();
            tabPageGraph = new System.Windows.Forms.TabPage();
            tabControlDiagnostics = new System.Windows.Forms.TabControl();
            tabPageDiagnosticsEcho = new System.Windows.Forms.TabPage();
            tabPageMonitor = new System.Windows.Forms.TabPage();
            tabPageTrend = new System.Windows.Forms.TabPage();
            tabPageVolume = new System.Windows.Forms.TabPage();
            tabPageDisplay = new System.Windows.Forms.TabPage();
            tabPageAdvancedSettings = new System.Windows.Forms.TabPage();
            tabPageService = new System.Windows.Forms.TabPage();
            tabControlService = new System.Windows.Forms.TabControl();
            tabPageServiceConfiguration = new System.Windows.Forms.TabPage();
            tabPageServiceCurrentCalibration = new System.Windows.Forms.TabPage();
            tabPageServiceNearZoneSettings = new System.Windows.Forms.TabPage();
            panelRight = new System.Windows.Forms.Panel();
            groupBoxStatusLog = new System.Windows.Forms.GroupBox();
            textBoxStatusLog = new System.Windows.Forms.TextBox();
            btnReadStatusLog = new System.Windows.Forms.Button();
            groupBoxMeasurements = new System.Windows.Forms.GroupBox();
            btnStartMeasurements = new System.Windows.Forms.Button();
            labelQVUnit = new System.Windows.Forms.Label();
            labelTVUnit = new System.Windows.Forms.Label();
            labelSVUnit = new System.Windows.Forms.Label();
            labelPVUnit = new System.Windows.Forms.Label();
            labelCurrentUnit = new System.Windows.Forms.Label();
            textBoxQV = new System.Windows.Forms.TextBox();
            textBoxTV = new System.Windows.Forms.TextBox();
            textBoxSV = new System.Windows.Forms.TextBox();
            textBoxPV = new System.Windows.Forms.TextBox();
            textBoxCurrentOutput = new System.Windows.Forms.TextBox();
            labelQV = new System.Windows.Forms.Label();
            labelTV = new System.Windows.Forms.Label();
            labelSV = new System.Windows.Forms.Label();
            labelPV = new System.Windows.Forms.Label();
            labelCurrentOutput = new System.Windows.Forms.Label();
            groupBoxDeviceInfo = new System.Windows.Forms.GroupBox();
            textBoxHardwareVersion = new System.Windows.Forms.TextBox();
            textBoxFirmwareVersion = new System.Windows.Forms.TextBox();
            textBoxSerialNumber = new System.Windows.Forms.TextBox();
            textBoxDeviceType = new System.Windows.Forms.TextBox();
            textBoxManufacturer = new System.Windows.Forms.TextBox();
            labelHardwareVersion = new System.Windows.Forms.Label();
            labelFirmwareVersion = new System.Windows.Forms.Label();
            labelSerialNumber = new System.Windows.Forms.Label();
            labelDeviceType = new System.Windows.Forms.Label();
            labelManufacturer = new System.Windows.Forms.Label();
            menuStripMain = new System.Windows.Forms.MenuStrip();
            fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            changeDeviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            referenceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            requestTabParametersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            languageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            languageRussianToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            languageEnglishToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            statusStrip1.SuspendLayout();
            panelLeft.SuspendLayout();
            groupBoxDate.SuspendLayout();
            tableLayoutPanelDate.SuspendLayout();
            flowLayoutPanelDateButtons.SuspendLayout();
            groupBoxUser.SuspendLayout();
            tableLayoutPanelUser.SuspendLayout();
            flowLayoutPanelUserButtons.SuspendLayout();
            groupBoxGraphInfo.SuspendLayout();
            groupBoxConfigParams.SuspendLayout();
            panelMain.SuspendLayout();
            tabControlMain.SuspendLayout();
            tabControlAdditionalSettings.SuspendLayout();
            tabControlDiagnostics.SuspendLayout();
            tabControlService.SuspendLayout();
            panelRight.SuspendLayout();
            groupBoxStatusLog.SuspendLayout();
            groupBoxMeasurements.SuspendLayout();
            groupBoxDeviceInfo.SuspendLayout();
            menuStripMain.SuspendLayout();
            SuspendLayout();
            // 
            // comboBoxComPorts
            // 
            comboBoxComPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBoxComPorts.FormattingEnabled = true;
            comboBoxComPorts.Location = new System.Drawing.Point(78, 14);
            comboBoxComPorts.Name = "comboBoxComPorts";
            comboBoxComPorts.Size = new System.Drawing.Size(121, 23);
            comboBoxComPorts.TabIndex = 1;
            // 
            // buttonRefreshPorts
            // 
            buttonRefreshPorts.Location = new System.Drawing.Point(205, 13);
            buttonRefreshPorts.Name = "buttonRefreshPorts";
            buttonRefreshPorts.Size = new System.Drawing.Size(75, 23);
            buttonRefreshPorts.TabIndex = 2;
            buttonRefreshPorts.Text = "Обновить";
            buttonRefreshPorts.UseVisualStyleBackColor = true;
            // 
            // buttonConnect
            // 
            buttonConnect.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            buttonConnect.Location = new System.Drawing.Point(286, 13);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Size = new System.Drawing.Size(96, 23);
            buttonConnect.TabIndex = 3;
            buttonConnect.Text = "Подключиться";
            buttonConnect.UseVisualStyleBackColor = true;
            // 
            // textBoxLog
            // 
            textBoxLog.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxLog.Location = new System.Drawing.Point(9, 105);
            textBoxLog.Multiline = true;
            textBoxLog.Name = "textBoxLog";
            textBoxLog.ReadOnly = true;
            textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxLog.Size = new System.Drawing.Size(531, 461);
            textBoxLog.TabIndex = 7;
            // 
            // textBoxCommand
            // 
            textBoxCommand.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxCommand.Location = new System.Drawing.Point(78, 53);
            textBoxCommand.Name = "textBoxCommand";
            textBoxCommand.Size = new System.Drawing.Size(380, 23);
            textBoxCommand.TabIndex = 5;
            // 
            // buttonSendCommand
            // 
            buttonSendCommand.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            buttonSendCommand.Location = new System.Drawing.Point(306, 52);
            buttonSendCommand.Name = "buttonSendCommand";
            buttonSendCommand.Size = new System.Drawing.Size(75, 23);
            buttonSendCommand.TabIndex = 6;
            buttonSendCommand.Text = "Отправить";
            buttonSendCommand.UseVisualStyleBackColor = true;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            toolStripStatusLabelInterface,
            toolStripStatusLabelPort,
            toolStripStatusLabelSpeed,
            toolStripStatusLabelConnection,
            toolStripStatusLabelTest,
            toolStripStatusLabelSpacer,
            toolStripStatusLabelDate,
            toolStripStatusLabelTime,
            toolStripStatusLabelVersion});
            statusStrip1.Location = new System.Drawing.Point(0, 786);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            statusStrip1.Size = new System.Drawing.Size(1750, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabelInterface
            // 
            toolStripStatusLabelInterface.Name = "toolStripStatusLabelInterface";
            toolStripStatusLabelInterface.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelInterface.Size = new System.Drawing.Size(99, 17);
            toolStripStatusLabelInterface.Text = "Интерфейс: -";
            // 
            // toolStripStatusLabelPort
            // 
            toolStripStatusLabelPort.Name = "toolStripStatusLabelPort";
            toolStripStatusLabelPort.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelPort.Size = new System.Drawing.Size(72, 17);
            toolStripStatusLabelPort.Text = "Порт: -";
            // 
            // toolStripStatusLabelSpeed
            // 
            toolStripStatusLabelSpeed.Name = "toolStripStatusLabelSpeed";
            toolStripStatusLabelSpeed.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelSpeed.Size = new System.Drawing.Size(100, 17);
            toolStripStatusLabelSpeed.Text = "Скорость: -";
            // 
            // toolStripStatusLabelConnection
            // 
            toolStripStatusLabelConnection.Name = "toolStripStatusLabelConnection";
            toolStripStatusLabelConnection.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelConnection.Size = new System.Drawing.Size(126, 17);
            toolStripStatusLabelConnection.Text = "Статус связи: Нет";
            // 
            // toolStripStatusLabelTest
            // 
            toolStripStatusLabelTest.Name = "toolStripStatusLabelTest";
            toolStripStatusLabelTest.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelTest.Size = new System.Drawing.Size(0, 17);
            toolStripStatusLabelTest.Visible = false;
            // 
            // toolStripStatusLabelSpacer
            // 
            toolStripStatusLabelSpacer.Name = "toolStripStatusLabelSpacer";
            toolStripStatusLabelSpacer.Size = new System.Drawing.Size(0, 17);
            toolStripStatusLabelSpacer.Spring = true;
            // 
            // toolStripStatusLabelDate
            // 
            toolStripStatusLabelDate.Name = "toolStripStatusLabelDate";
            toolStripStatusLabelDate.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelDate.Size = new System.Drawing.Size(106, 17);
            toolStripStatusLabelDate.Text = "Дата: --.--.----";
            // 
            // toolStripStatusLabelTime
            // 
            toolStripStatusLabelTime.Name = "toolStripStatusLabelTime";
            toolStripStatusLabelTime.Padding = new System.Windows.Forms.Padding(0, 0, 8, 0);
            toolStripStatusLabelTime.Size = new System.Drawing.Size(86, 17);
            toolStripStatusLabelTime.Text = "Время: --:--";
            // 
            // toolStripStatusLabelVersion
            // 
            toolStripStatusLabelVersion.Name = "toolStripStatusLabelVersion";
            toolStripStatusLabelVersion.Size = new System.Drawing.Size(0, 17);
            toolStripStatusLabelVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // labelComPort
            // 
            labelComPort.AutoSize = true;
            labelComPort.Location = new System.Drawing.Point(9, 18);
            labelComPort.Name = "labelComPort";
            labelComPort.Size = new System.Drawing.Size(58, 13);
            labelComPort.TabIndex = 0;
            labelComPort.Text = "COM-порт:";
            // 
            // labelCommand
            // 
            labelCommand.AutoSize = true;
            labelCommand.Location = new System.Drawing.Point(9, 56);
            labelCommand.Name = "labelCommand";
            labelCommand.Size = new System.Drawing.Size(55, 13);
            labelCommand.TabIndex = 4;
            labelCommand.Text = "Команда:";
            // 
            // labelLog
            // 
            labelLog.AutoSize = true;
            labelLog.Location = new System.Drawing.Point(9, 89);
            labelLog.Name = "labelLog";
            labelLog.Size = new System.Drawing.Size(29, 13);
            labelLog.TabIndex = 8;
            labelLog.Text = "Лог:";
            // 
            // panelLeft
            // 
            panelLeft.BackColor = SidePanelColor;
            panelLeft.Controls.Add(groupBoxDate);
            panelLeft.Controls.Add(groupBoxUser);
            panelLeft.Controls.Add(groupBoxGraphInfo);
            panelLeft.Controls.Add(groupBoxConfigParams);
            panelLeft.Dock = System.Windows.Forms.DockStyle.Left;
            panelLeft.Location = new System.Drawing.Point(0, 24);
            panelLeft.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelLeft.Name = "panelLeft";
            panelLeft.Size = new System.Drawing.Size(350, 762);
            panelLeft.TabIndex = 0;
            // 
            // groupBoxDate
            // 
            groupBoxDate.Controls.Add(tableLayoutPanelDate);
            groupBoxDate.ForeColor = System.Drawing.Color.White;
            groupBoxDate.Location = new System.Drawing.Point(12, 390);
            groupBoxDate.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxDate.Name = "groupBoxDate";
            groupBoxDate.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxDate.Size = new System.Drawing.Size(327, 108);
            groupBoxDate.TabIndex = 3;
            groupBoxDate.TabStop = false;
            groupBoxDate.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxDate.Text = "Установка даты:";
            // 
            // tableLayoutPanelDate
            // 
            tableLayoutPanelDate.ColumnCount = 3;
            tableLayoutPanelDate.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33f));
            tableLayoutPanelDate.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33f));
            tableLayoutPanelDate.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.34f));
            tableLayoutPanelDate.RowCount = 3;
            tableLayoutPanelDate.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanelDate.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanelDate.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36F));
            tableLayoutPanelDate.Controls.Add(labelDay, 0, 0);
            tableLayoutPanelDate.Controls.Add(labelMonth, 1, 0);
            tableLayoutPanelDate.Controls.Add(labelYear, 2, 0);
            tableLayoutPanelDate.Controls.Add(textBoxDay, 0, 1);
            tableLayoutPanelDate.Controls.Add(textBoxMonth, 1, 1);
            tableLayoutPanelDate.Controls.Add(textBoxYear, 2, 1);
            tableLayoutPanelDate.Controls.Add(flowLayoutPanelDateButtons, 0, 2);
            tableLayoutPanelDate.SetColumnSpan(flowLayoutPanelDateButtons, 3);
            tableLayoutPanelDate.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanelDate.Padding = new System.Windows.Forms.Padding(2, 2, 2, 0);
            tableLayoutPanelDate.Name = "tableLayoutPanelDate";
            tableLayoutPanelDate.BackColor = System.Drawing.Color.Transparent;
            // 
            // flowLayoutPanelDateButtons
            // 
            flowLayoutPanelDateButtons.Controls.Add(btnDateRead);
            flowLayoutPanelDateButtons.Controls.Add(btnDateWrite);
            flowLayoutPanelDateButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            flowLayoutPanelDateButtons.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            flowLayoutPanelDateButtons.WrapContents = false;
            flowLayoutPanelDateButtons.Name = "flowLayoutPanelDateButtons";
            flowLayoutPanelDateButtons.BackColor = System.Drawing.Color.Transparent;
            flowLayoutPanelDateButtons.Padding = new System.Windows.Forms.Padding(0);
            flowLayoutPanelDateButtons.Margin = new System.Windows.Forms.Padding(0);
            // 
            // btnDateWrite
            // 
            btnDateWrite.BackColor = MainPanelButtonColor;
            btnDateWrite.ForeColor = System.Drawing.Color.Black;
            btnDateWrite.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnDateWrite.Name = "btnDateWrite";
            btnDateWrite.Size = new System.Drawing.Size(80, 26);
            btnDateWrite.TabIndex = 7;
            btnDateWrite.Text = "Записать";
            btnDateWrite.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnDateWrite.UseVisualStyleBackColor = false;
            // 
            // btnDateRead
            // 
            btnDateRead.BackColor = MainPanelButtonColor;
            btnDateRead.ForeColor = System.Drawing.Color.Black;
            btnDateRead.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnDateRead.Name = "btnDateRead";
            btnDateRead.Size = new System.Drawing.Size(80, 26);
            btnDateRead.TabIndex = 6;
            btnDateRead.Text = "Читать";
            btnDateRead.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnDateRead.UseVisualStyleBackColor = false;
            // 
            // textBoxYear
            // 
            textBoxYear.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxYear.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
            textBoxYear.Name = "textBoxYear";
            textBoxYear.TabIndex = 5;
            textBoxYear.Text = "XX";
            // 
            // textBoxMonth
            // 
            textBoxMonth.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxMonth.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
            textBoxMonth.Name = "textBoxMonth";
            textBoxMonth.TabIndex = 3;
            textBoxMonth.Text = "XX";
            // 
            // textBoxDay
            // 
            textBoxDay.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxDay.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
            textBoxDay.Name = "textBoxDay";
            textBoxDay.TabIndex = 1;
            textBoxDay.Text = "XX";
            // 
            // labelYear
            // 
            labelYear.AutoSize = true;
            labelYear.Margin = new System.Windows.Forms.Padding(4, 4, 4, 0);
            labelYear.Name = "labelYear";
            labelYear.TabIndex = 4;
            labelYear.Text = "Год:";
            // 
            // labelMonth
            // 
            labelMonth.AutoSize = true;
            labelMonth.Margin = new System.Windows.Forms.Padding(4, 4, 4, 0);
            labelMonth.Name = "labelMonth";
            labelMonth.TabIndex = 2;
            labelMonth.Text = "Месяц:";
            // 
            // labelDay
            // 
            labelDay.AutoSize = true;
            labelDay.Margin = new System.Windows.Forms.Padding(4, 4, 4, 0);
            labelDay.Name = "labelDay";
            labelDay.TabIndex = 0;
            labelDay.Text = "День:";
            // 
            // groupBoxUser
            // 
            groupBoxUser.Controls.Add(tableLayoutPanelUser);
            groupBoxUser.ForeColor = System.Drawing.Color.White;
            groupBoxUser.Location = new System.Drawing.Point(12, 291);
            groupBoxUser.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxUser.Name = "groupBoxUser";
            groupBoxUser.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxUser.Size = new System.Drawing.Size(327, 92);
            groupBoxUser.TabIndex = 2;
            groupBoxUser.TabStop = false;
            groupBoxUser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxUser.Text = "Пользователь:";
            // 
            // tableLayoutPanelUser
            // 
            tableLayoutPanelUser.ColumnCount = 3;
            tableLayoutPanelUser.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutPanelUser.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutPanelUser.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            tableLayoutPanelUser.RowCount = 2;
            tableLayoutPanelUser.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tableLayoutPanelUser.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36F));
            tableLayoutPanelUser.Controls.Add(comboBoxUser, 0, 0);
            tableLayoutPanelUser.Controls.Add(textBoxPassword, 1, 0);
            tableLayoutPanelUser.Controls.Add(btnTogglePassword, 2, 0);
            tableLayoutPanelUser.Controls.Add(flowLayoutPanelUserButtons, 0, 1);
            tableLayoutPanelUser.SetColumnSpan(flowLayoutPanelUserButtons, 3);
            tableLayoutPanelUser.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanelUser.Padding = new System.Windows.Forms.Padding(2, 2, 2, 0);
            tableLayoutPanelUser.Name = "tableLayoutPanelUser";
            tableLayoutPanelUser.BackColor = System.Drawing.Color.Transparent;
            // 
            // flowLayoutPanelUserButtons
            // 
            flowLayoutPanelUserButtons.Controls.Add(btnUserOk);
            flowLayoutPanelUserButtons.Controls.Add(btnUserCancel);
            flowLayoutPanelUserButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            flowLayoutPanelUserButtons.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            flowLayoutPanelUserButtons.WrapContents = false;
            flowLayoutPanelUserButtons.Name = "flowLayoutPanelUserButtons";
            flowLayoutPanelUserButtons.BackColor = System.Drawing.Color.Transparent;
            flowLayoutPanelUserButtons.Padding = new System.Windows.Forms.Padding(0);
            flowLayoutPanelUserButtons.Margin = new System.Windows.Forms.Padding(0);
            // 
            // btnUserCancel
            // 
            btnUserCancel.BackColor = MainPanelButtonColor;
            btnUserCancel.ForeColor = System.Drawing.Color.Black;
            btnUserCancel.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnUserCancel.Name = "btnUserCancel";
            btnUserCancel.Size = new System.Drawing.Size(90, 26);
            btnUserCancel.TabIndex = 3;
            btnUserCancel.Text = "Отменить";
            btnUserCancel.UseVisualStyleBackColor = false;
            // 
            // btnUserOk
            // 
            btnUserOk.BackColor = MainPanelButtonColor;
            btnUserOk.ForeColor = System.Drawing.Color.Black;
            btnUserOk.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnUserOk.Name = "btnUserOk";
            btnUserOk.Size = new System.Drawing.Size(80, 26);
            btnUserOk.TabIndex = 2;
            btnUserOk.Text = "Войти";
            btnUserOk.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnUserOk.UseVisualStyleBackColor = false;
            // 
            // btnTogglePassword
            // 
            btnTogglePassword.Dock = System.Windows.Forms.DockStyle.Fill;
            btnTogglePassword.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnTogglePassword.FlatAppearance.BorderSize = 0;
            btnTogglePassword.ForeColor = System.Drawing.Color.White;
            btnTogglePassword.Margin = new System.Windows.Forms.Padding(0, 2, 2, 2);
            btnTogglePassword.Name = "btnTogglePassword";
            btnTogglePassword.TabIndex = 4;
            btnTogglePassword.Text = "";
            btnTogglePassword.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnTogglePassword.UseVisualStyleBackColor = false;
            btnTogglePassword.BackColor = System.Drawing.Color.FromArgb(80, 50, 140);
            btnTogglePassword.Cursor = System.Windows.Forms.Cursors.Hand;
            // 
            // textBoxPassword
            // 
            textBoxPassword.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxPassword.Margin = new System.Windows.Forms.Padding(4, 2, 0, 2);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.PasswordChar = '•';
            textBoxPassword.TabIndex = 1;
            // 
            // comboBoxUser
            // 
            comboBoxUser.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            comboBoxUser.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBoxUser.FormattingEnabled = true;
            comboBoxUser.Items.AddRange(new object[] { "Пользователь", "Сервис" });
            comboBoxUser.Margin = new System.Windows.Forms.Padding(4, 2, 4, 2);
            comboBoxUser.Name = "comboBoxUser";
            comboBoxUser.TabIndex = 0;
            // 
            // groupBoxGraphInfo
            // 
            groupBoxGraphInfo.Controls.Add(btnMonitor);
            groupBoxGraphInfo.Controls.Add(btnOscillogram);
            groupBoxGraphInfo.ForeColor = System.Drawing.Color.White;
            groupBoxGraphInfo.Location = new System.Drawing.Point(12, 180);
            groupBoxGraphInfo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxGraphInfo.Name = "groupBoxGraphInfo";
            groupBoxGraphInfo.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxGraphInfo.Size = new System.Drawing.Size(327, 104);
            groupBoxGraphInfo.TabIndex = 1;
            groupBoxGraphInfo.TabStop = false;
            groupBoxGraphInfo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxGraphInfo.Text = "Графическая информация:";
            // 
            // btnOscillogram
            // 
            btnOscillogram.BackColor = MainPanelButtonColor;
            btnOscillogram.ForeColor = System.Drawing.Color.Black;
            btnOscillogram.Location = new System.Drawing.Point(12, 29);
            btnOscillogram.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnOscillogram.Name = "btnOscillogram";
            btnOscillogram.Size = new System.Drawing.Size(303, 27);
            btnOscillogram.TabIndex = 0;
            btnOscillogram.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnOscillogram.Text = "Эхограмма";
            btnOscillogram.UseVisualStyleBackColor = false;
            // 
            // btnMonitor
            // 
            btnMonitor.BackColor = MainPanelButtonColor;
            btnMonitor.ForeColor = System.Drawing.Color.Black;
            btnMonitor.Location = new System.Drawing.Point(12, 62);
            btnMonitor.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnMonitor.Name = "btnMonitor";
            btnMonitor.Size = new System.Drawing.Size(303, 27);
            btnMonitor.TabIndex = 1;
            btnMonitor.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnMonitor.Text = "Тренд";
            btnMonitor.UseVisualStyleBackColor = false;
            // 
            // groupBoxConfigParams
            // 
            groupBoxConfigParams.Controls.Add(btnLoadConfig);
            groupBoxConfigParams.Controls.Add(btnSaveConfig);
            groupBoxConfigParams.Controls.Add(btnWriteConfig);
            groupBoxConfigParams.Controls.Add(btnReadConfig);
            groupBoxConfigParams.ForeColor = System.Drawing.Color.White;
            groupBoxConfigParams.Location = new System.Drawing.Point(12, 12);
            groupBoxConfigParams.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxConfigParams.Name = "groupBoxConfigParams";
            groupBoxConfigParams.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxConfigParams.Size = new System.Drawing.Size(327, 162);
            groupBoxConfigParams.TabIndex = 0;
            groupBoxConfigParams.TabStop = false;
            groupBoxConfigParams.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxConfigParams.Text = "Параметры конфигурации:";
            // 
            // btnLoadConfig
            // 
            btnLoadConfig.BackColor = MainPanelButtonColor;
            btnLoadConfig.ForeColor = System.Drawing.Color.Black;
            btnLoadConfig.Location = new System.Drawing.Point(12, 129);
            btnLoadConfig.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnLoadConfig.Name = "btnLoadConfig";
            btnLoadConfig.Size = new System.Drawing.Size(303, 27);
            btnLoadConfig.TabIndex = 3;
            btnLoadConfig.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnLoadConfig.Text = "Загрузить с диска";
            btnLoadConfig.UseVisualStyleBackColor = false;
            // 
            // btnSaveConfig
            // 
            btnSaveConfig.BackColor = MainPanelButtonColor;
            btnSaveConfig.ForeColor = System.Drawing.Color.Black;
            btnSaveConfig.Location = new System.Drawing.Point(12, 96);
            btnSaveConfig.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnSaveConfig.Name = "btnSaveConfig";
            btnSaveConfig.Size = new System.Drawing.Size(303, 27);
            btnSaveConfig.TabIndex = 2;
            btnSaveConfig.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnSaveConfig.Text = "Сохранить на диск";
            btnSaveConfig.UseVisualStyleBackColor = false;
            // 
            // btnWriteConfig
            // 
            btnWriteConfig.BackColor = MainPanelButtonColor;
            btnWriteConfig.ForeColor = System.Drawing.Color.Black;
            btnWriteConfig.Location = new System.Drawing.Point(12, 62);
            btnWriteConfig.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnWriteConfig.Name = "btnWriteConfig";
            btnWriteConfig.Size = new System.Drawing.Size(303, 27);
            btnWriteConfig.TabIndex = 1;
            btnWriteConfig.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnWriteConfig.Text = "Записать в устройство";
            btnWriteConfig.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnWriteConfig.UseVisualStyleBackColor = false;
            // 
            // btnReadConfig
            // 
            btnReadConfig.BackColor = MainPanelButtonColor;
            btnReadConfig.ForeColor = System.Drawing.Color.Black;
            btnReadConfig.Location = new System.Drawing.Point(12, 29);
            btnReadConfig.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnReadConfig.Name = "btnReadConfig";
            btnReadConfig.Size = new System.Drawing.Size(303, 27);
            btnReadConfig.TabIndex = 0;
            btnReadConfig.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnReadConfig.Text = "Читать из устройства";
            btnReadConfig.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnReadConfig.UseVisualStyleBackColor = false;
            // 
            // panelMain
            // 
            panelMain.Controls.Add(tabControlMain);
            panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            panelMain.Location = new System.Drawing.Point(350, 24);
            panelMain.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelMain.Name = "panelMain";
            panelMain.Size = new System.Drawing.Size(1050, 762);
            panelMain.TabIndex = 1;
            // 
            // tabControlMain
            // 
            tabControlMain.Controls.Add(tabPageConnection);
            tabControlMain.Controls.Add(tabPageBasicSettings);
            tabControlMain.Controls.Add(tabPageAdditionalSettings);
            tabControlMain.Controls.Add(tabPageGraph);
            tabControlMain.Controls.Add(tabPageService);
            tabControlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControlMain.Location = new System.Drawing.Point(0, 0);
            tabControlMain.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabControlMain.Name = "tabControlMain";
            tabControlMain.SelectedIndex = 0;
            tabControlMain.Size = new System.Drawing.Size(1050, 762);
            tabControlMain.TabIndex = 0;
            tabControlMain.SelectedIndexChanged += tabControlMain_SelectedIndexChanged;
            // 
            // tabPageConnection
            // 
            tabPageConnection.Location = new System.Drawing.Point(4, 24);
            tabPageConnection.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageConnection.Name = "tabPageConnection";
            tabPageConnection.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageConnection.Size = new System.Drawing.Size(1042, 734);
            tabPageConnection.TabIndex = 0;
            tabPageConnection.Text = "Подключение";
            tabPageConnection.BackColor = System.Drawing.SystemColors.Control;
            tabPageConnection.UseVisualStyleBackColor = false;
            // 
            // tabPageBasicSettings
            // 
            tabPageBasicSettings.Location = new System.Drawing.Point(4, 24);
            tabPageBasicSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageBasicSettings.Name = "tabPageBasicSettings";
            tabPageBasicSettings.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageBasicSettings.Size = new System.Drawing.Size(1042, 734);
            tabPageBasicSettings.TabIndex = 1;
            tabPageBasicSettings.Text = "Базовые настройки";
            tabPageBasicSettings.BackColor = System.Drawing.SystemColors.Control;
            tabPageBasicSettings.UseVisualStyleBackColor = false;
            // 
            // tabPageAdditionalSettings
            // 
            tabPageAdditionalSettings.Controls.Add(tabControlAdditionalSettings);
            tabPageAdditionalSettings.Location = new System.Drawing.Point(4, 24);
            tabPageAdditionalSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdditionalSettings.Name = "tabPageAdditionalSettings";
            tabPageAdditionalSettings.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdditionalSettings.Size = new System.Drawing.Size(1042, 734);
            tabPageAdditionalSettings.TabIndex = 2;
            tabPageAdditionalSettings.Text = "Дополнительные настройки";
            tabPageAdditionalSettings.BackColor = System.Drawing.SystemColors.Control;
            tabPageAdditionalSettings.UseVisualStyleBackColor = false;
            
            tabControlAdditionalSettings.Controls.Add(tabPageAdditionalApplication);
            tabControlAdditionalSettings.Controls.Add(tabPageVolume);
            tabControlAdditionalSettings.Controls.Add(tabPageDisplay);
            tabControlAdditionalSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControlAdditionalSettings.Location = new System.Drawing.Point(4, 3);
            tabControlAdditionalSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabControlAdditionalSettings.Name = "tabControlAdditionalSettings";
            tabControlAdditionalSettings.SelectedIndex = 0;
            tabControlAdditionalSettings.Size = new System.Drawing.Size(1034, 728);
            tabControlAdditionalSettings.TabIndex = 0;
            // 
            // tabPageAdditionalApplication
            // 
            tabPageAdditionalApplication.Location = new System.Drawing.Point(4, 24);
            tabPageAdditionalApplication.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdditionalApplication.Name = "tabPageAdditionalApplication";
            tabPageAdditionalApplication.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdditionalApplication.Size = new System.Drawing.Size(1026, 700);
            tabPageAdditionalApplication.TabIndex = 0;
            tabPageAdditionalApplication.Text = "Применение";
            tabPageAdditionalApplication.BackColor = System.Drawing.SystemColors.Control;
            tabPageAdditionalApplication.UseVisualStyleBackColor = false;
            // 
            // tabPageCalibration
            // 
            tabPageCalibration.Location = new System.Drawing.Point(4, 24);
            tabPageCalibration.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageCalibration.Name = "tabPageCalibration";
            tabPageCalibration.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageCalibration.Size = new System.Drawing.Size(1026, 700);
            tabPageCalibration.TabIndex = 1;
            tabPageCalibration.Text = "Калибровка уровнемера";
            tabPageCalibration.BackColor = System.Drawing.SystemColors.Control;
            tabPageCalibration.UseVisualStyleBackColor = false;
            // 
            // tabPageGraph
            // 
            tabPageGraph.Controls.Add(tabControlDiagnostics);
            tabPageGraph.Location = new System.Drawing.Point(4, 24);
            tabPageGraph.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageGraph.Name = "tabPageGraph";
            tabPageGraph.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageGraph.Size = new System.Drawing.Size(1042, 734);
            tabPageGraph.TabIndex = 4;
            tabPageGraph.Text = "Диагностика";
            tabPageGraph.BackColor = System.Drawing.SystemColors.Control;
            tabPageGraph.UseVisualStyleBackColor = false;
            
            tabControlDiagnostics.Controls.Add(tabPageDiagnosticsEcho);
            tabControlDiagnostics.Controls.Add(tabPageMonitor);
            tabControlDiagnostics.Controls.Add(tabPageTrend);
            tabControlDiagnostics.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControlDiagnostics.Location = new System.Drawing.Point(4, 3);
            tabControlDiagnostics.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabControlDiagnostics.Name = "tabControlDiagnostics";
            tabControlDiagnostics.SelectedIndex = 0;
            tabControlDiagnostics.Size = new System.Drawing.Size(1034, 728);
            tabControlDiagnostics.TabIndex = 0;
            // 
            // tabPageDiagnosticsEcho
            // 
            tabPageDiagnosticsEcho.Location = new System.Drawing.Point(4, 24);
            tabPageDiagnosticsEcho.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageDiagnosticsEcho.Name = "tabPageDiagnosticsEcho";
            tabPageDiagnosticsEcho.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageDiagnosticsEcho.Size = new System.Drawing.Size(1026, 700);
            tabPageDiagnosticsEcho.TabIndex = 0;
            tabPageDiagnosticsEcho.Text = "Эхограмма";
            tabPageDiagnosticsEcho.BackColor = System.Drawing.SystemColors.Control;
            tabPageDiagnosticsEcho.UseVisualStyleBackColor = false;
            // 
            // tabPageMonitor
            // 
            tabPageMonitor.Location = new System.Drawing.Point(4, 24);
            tabPageMonitor.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageMonitor.Name = "tabPageMonitor";
            tabPageMonitor.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageMonitor.Size = new System.Drawing.Size(1026, 700);
            tabPageMonitor.TabIndex = 1;
            tabPageMonitor.Text = "Монитор";
            tabPageMonitor.BackColor = System.Drawing.SystemColors.Control;
            tabPageMonitor.UseVisualStyleBackColor = false;
            // 
            // tabPageTrend
            // 
            tabPageTrend.Location = new System.Drawing.Point(4, 24);
            tabPageTrend.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageTrend.Name = "tabPageTrend";
            tabPageTrend.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageTrend.Size = new System.Drawing.Size(1026, 700);
            tabPageTrend.TabIndex = 2;
            tabPageTrend.Text = "Тренд";
            tabPageTrend.BackColor = System.Drawing.SystemColors.Control;
            tabPageTrend.UseVisualStyleBackColor = false;
            // 
            // tabPageVolume
            // 
            tabPageVolume.Location = new System.Drawing.Point(4, 24);
            tabPageVolume.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageVolume.Name = "tabPageVolume";
            tabPageVolume.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageVolume.Size = new System.Drawing.Size(1026, 700);
            tabPageVolume.TabIndex = 1;
            tabPageVolume.Text = "Таблица объема";
            tabPageVolume.BackColor = System.Drawing.SystemColors.Control;
            tabPageVolume.UseVisualStyleBackColor = false;
            // 
            // tabPageDisplay
            // 
            tabPageDisplay.Location = new System.Drawing.Point(4, 24);
            tabPageDisplay.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageDisplay.Name = "tabPageDisplay";
            tabPageDisplay.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageDisplay.Size = new System.Drawing.Size(1026, 700);
            tabPageDisplay.TabIndex = 2;
            tabPageDisplay.Text = "Дисплей";
            tabPageDisplay.BackColor = System.Drawing.SystemColors.Control;
            tabPageDisplay.UseVisualStyleBackColor = false;
            // 
            // tabPageAdvancedSettings
            // 
            tabPageAdvancedSettings.Location = new System.Drawing.Point(4, 24);
            tabPageAdvancedSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdvancedSettings.Name = "tabPageAdvancedSettings";
            tabPageAdvancedSettings.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageAdvancedSettings.Size = new System.Drawing.Size(1026, 700);
            tabPageAdvancedSettings.TabIndex = 4;
            tabPageAdvancedSettings.Text = "Команды и память";
            tabPageAdvancedSettings.BackColor = System.Drawing.SystemColors.Control;
            tabPageAdvancedSettings.UseVisualStyleBackColor = false;
            // 
            // tabPageService
            // 
            tabPageService.Controls.Add(tabControlService);
            tabPageService.Location = new System.Drawing.Point(4, 24);
            tabPageService.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageService.Name = "tabPageService";
            tabPageService.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageService.Size = new System.Drawing.Size(1042, 734);
            tabPageService.TabIndex = 5;
            tabPageService.Text = "Сервис";
            tabPageService.BackColor = System.Drawing.SystemColors.Control;
            tabPageService.UseVisualStyleBackColor = false;
            
            tabControlService.Controls.Add(tabPageServiceConfiguration);
            tabControlService.Controls.Add(tabPageCalibration);
            tabControlService.Controls.Add(tabPageServiceCurrentCalibration);
            tabControlService.Controls.Add(tabPageServiceNearZoneSettings);
            tabControlService.Controls.Add(tabPageAdvancedSettings);
            tabControlService.Dock = System.Windows.Forms.DockStyle.Fill;
            tabControlService.Location = new System.Drawing.Point(4, 3);
            tabControlService.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabControlService.Name = "tabControlService";
            tabControlService.SelectedIndex = 0;
            tabControlService.Size = new System.Drawing.Size(1034, 728);
            tabControlService.TabIndex = 0;
            // 
            // tabPageServiceConfiguration
            // 
            tabPageServiceConfiguration.Location = new System.Drawing.Point(4, 24);
            tabPageServiceConfiguration.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceConfiguration.Name = "tabPageServiceConfiguration";
            tabPageServiceConfiguration.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceConfiguration.Size = new System.Drawing.Size(1026, 700);
            tabPageServiceConfiguration.TabIndex = 0;
            tabPageServiceConfiguration.Text = "Управление конфигурацией";
            tabPageServiceConfiguration.BackColor = System.Drawing.SystemColors.Control;
            tabPageServiceConfiguration.UseVisualStyleBackColor = false;
            // 
            // tabPageServiceCurrentCalibration
            // 
            tabPageServiceCurrentCalibration.Location = new System.Drawing.Point(4, 24);
            tabPageServiceCurrentCalibration.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceCurrentCalibration.Name = "tabPageServiceCurrentCalibration";
            tabPageServiceCurrentCalibration.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceCurrentCalibration.Size = new System.Drawing.Size(1026, 700);
            tabPageServiceCurrentCalibration.TabIndex = 2;
            tabPageServiceCurrentCalibration.Text = "Калибровка токового выхода";
            tabPageServiceCurrentCalibration.BackColor = System.Drawing.SystemColors.Control;
            tabPageServiceCurrentCalibration.UseVisualStyleBackColor = false;
            // 
            // tabPageServiceNearZoneSettings
            // 
            tabPageServiceNearZoneSettings.Location = new System.Drawing.Point(4, 24);
            tabPageServiceNearZoneSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceNearZoneSettings.Name = "tabPageServiceNearZoneSettings";
            tabPageServiceNearZoneSettings.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tabPageServiceNearZoneSettings.Size = new System.Drawing.Size(1026, 700);
            tabPageServiceNearZoneSettings.TabIndex = 3;
            tabPageServiceNearZoneSettings.Text = "Настройка ближней зоны измерений";
            tabPageServiceNearZoneSettings.BackColor = System.Drawing.SystemColors.Control;
            tabPageServiceNearZoneSettings.UseVisualStyleBackColor = false;
            // 
            // panelRight
            // 
            panelRight.BackColor = SidePanelColor;
            panelRight.Controls.Add(groupBoxStatusLog);
            panelRight.Controls.Add(groupBoxMeasurements);
            panelRight.Controls.Add(groupBoxDeviceInfo);
            panelRight.Dock = System.Windows.Forms.DockStyle.Right;
            panelRight.Location = new System.Drawing.Point(1400, 24);
            panelRight.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelRight.Name = "panelRight";
            panelRight.Size = new System.Drawing.Size(350, 762);
            panelRight.TabIndex = 2;
            // 
            // groupBoxStatusLog
            // 
            groupBoxStatusLog.BackColor = SidePanelColor;
            groupBoxStatusLog.Controls.Add(textBoxStatusLog);
            groupBoxStatusLog.Controls.Add(btnReadStatusLog);
            groupBoxStatusLog.ForeColor = System.Drawing.Color.White;
            groupBoxStatusLog.Location = new System.Drawing.Point(12, 382);
            groupBoxStatusLog.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxStatusLog.Name = "groupBoxStatusLog";
            groupBoxStatusLog.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxStatusLog.Size = new System.Drawing.Size(327, 370);
            groupBoxStatusLog.TabIndex = 2;
            groupBoxStatusLog.TabStop = false;
            groupBoxStatusLog.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxStatusLog.Text = "Журнал статуса";
            // 
            // textBoxStatusLog
            // 
            textBoxStatusLog.BackColor = SidePanelColor;
            textBoxStatusLog.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            textBoxStatusLog.ForeColor = System.Drawing.Color.White;
            textBoxStatusLog.Location = new System.Drawing.Point(15, 50);
            textBoxStatusLog.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxStatusLog.Multiline = true;
            textBoxStatusLog.Name = "textBoxStatusLog";
            textBoxStatusLog.ReadOnly = true;
            textBoxStatusLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxStatusLog.Size = new System.Drawing.Size(298, 308);
            textBoxStatusLog.TabIndex = 2;
            textBoxStatusLog.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            // 
            // btnReadStatusLog
            // 
            btnReadStatusLog.BackColor = MainPanelButtonColor;
            btnReadStatusLog.ForeColor = System.Drawing.Color.Black;
            btnReadStatusLog.Location = new System.Drawing.Point(15, 20);
            btnReadStatusLog.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnReadStatusLog.Name = "btnReadStatusLog";
            btnReadStatusLog.Size = new System.Drawing.Size(82, 27);
            btnReadStatusLog.TabIndex = 1;
            btnReadStatusLog.Text = "Читать";
            btnReadStatusLog.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnReadStatusLog.UseVisualStyleBackColor = false;
            // 
            // groupBoxMeasurements
            // 
            groupBoxMeasurements.BackColor = SidePanelColor;
            groupBoxMeasurements.Controls.Add(btnStartMeasurements);
            groupBoxMeasurements.Controls.Add(labelQVUnit);
            groupBoxMeasurements.Controls.Add(labelTVUnit);
            groupBoxMeasurements.Controls.Add(labelSVUnit);
            groupBoxMeasurements.Controls.Add(labelPVUnit);
            groupBoxMeasurements.Controls.Add(labelCurrentUnit);
            groupBoxMeasurements.Controls.Add(textBoxQV);
            groupBoxMeasurements.Controls.Add(textBoxTV);
            groupBoxMeasurements.Controls.Add(textBoxSV);
            groupBoxMeasurements.Controls.Add(textBoxPV);
            groupBoxMeasurements.Controls.Add(textBoxCurrentOutput);
            groupBoxMeasurements.Controls.Add(labelQV);
            groupBoxMeasurements.Controls.Add(labelTV);
            groupBoxMeasurements.Controls.Add(labelSV);
            groupBoxMeasurements.Controls.Add(labelPV);
            groupBoxMeasurements.Controls.Add(labelCurrentOutput);
            groupBoxMeasurements.ForeColor = System.Drawing.Color.White;
            groupBoxMeasurements.Location = new System.Drawing.Point(12, 168);
            groupBoxMeasurements.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxMeasurements.Name = "groupBoxMeasurements";
            groupBoxMeasurements.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxMeasurements.Size = new System.Drawing.Size(327, 208);
            groupBoxMeasurements.TabIndex = 1;
            groupBoxMeasurements.TabStop = false;
            groupBoxMeasurements.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxMeasurements.Text = "Измеренные значения";
            // 
            // btnStartMeasurements
            // 
            btnStartMeasurements.BackColor = MainPanelButtonColor;
            btnStartMeasurements.ForeColor = System.Drawing.Color.Black;
            btnStartMeasurements.Location = new System.Drawing.Point(12, 158);
            btnStartMeasurements.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnStartMeasurements.Name = "btnStartMeasurements";
            btnStartMeasurements.Size = new System.Drawing.Size(244, 27);
            btnStartMeasurements.TabIndex = 16;
            btnStartMeasurements.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            btnStartMeasurements.Text = "Старт";
            btnStartMeasurements.UseVisualStyleBackColor = false;
            // 
            // labelQVUnit
            // 
            labelQVUnit.AutoSize = true;
            labelQVUnit.Location = new System.Drawing.Point(262, 115);
            labelQVUnit.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelQVUnit.Name = "labelQVUnit";
            labelQVUnit.Size = new System.Drawing.Size(25, 15);
            labelQVUnit.TabIndex = 14;
            labelQVUnit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            labelQVUnit.Text = "---";
            // 
            // labelTVUnit
            // 
            labelTVUnit.AutoSize = true;
            labelTVUnit.Location = new System.Drawing.Point(262, 92);
            labelTVUnit.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelTVUnit.Name = "labelTVUnit";
            labelTVUnit.Size = new System.Drawing.Size(25, 15);
            labelTVUnit.TabIndex = 11;
            labelTVUnit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            labelTVUnit.Text = "---";
            // 
            // labelSVUnit
            // 
            labelSVUnit.AutoSize = true;
            labelSVUnit.Location = new System.Drawing.Point(262, 69);
            labelSVUnit.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelSVUnit.Name = "labelSVUnit";
            labelSVUnit.Size = new System.Drawing.Size(25, 15);
            labelSVUnit.TabIndex = 8;
            labelSVUnit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            labelSVUnit.Text = "---";
            // 
            // labelPVUnit
            // 
            labelPVUnit.AutoSize = true;
            labelPVUnit.Location = new System.Drawing.Point(262, 46);
            labelPVUnit.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelPVUnit.Name = "labelPVUnit";
            labelPVUnit.Size = new System.Drawing.Size(25, 15);
            labelPVUnit.TabIndex = 5;
            labelPVUnit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            labelPVUnit.Text = "---";
            // 
            // labelCurrentUnit
            // 
            labelCurrentUnit.AutoSize = true;
            labelCurrentUnit.Location = new System.Drawing.Point(262, 23);
            labelCurrentUnit.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelCurrentUnit.Name = "labelCurrentUnit";
            labelCurrentUnit.Size = new System.Drawing.Size(24, 15);
            labelCurrentUnit.TabIndex = 2;
            labelCurrentUnit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            labelCurrentUnit.Text = "мА";
            // 
            // textBoxQV
            // 
            textBoxQV.BackColor = SidePanelColor;
            textBoxQV.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxQV.ForeColor = System.Drawing.Color.White;
            textBoxQV.Location = new System.Drawing.Point(140, 115);
            textBoxQV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxQV.Name = "textBoxQV";
            textBoxQV.ReadOnly = true;
            textBoxQV.Size = new System.Drawing.Size(117, 16);
            textBoxQV.TabIndex = 13;
            textBoxQV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxQV.Text = "XX.XXX";
            // 
            // textBoxTV
            // 
            textBoxTV.BackColor = SidePanelColor;
            textBoxTV.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxTV.ForeColor = System.Drawing.Color.White;
            textBoxTV.Location = new System.Drawing.Point(140, 92);
            textBoxTV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxTV.Name = "textBoxTV";
            textBoxTV.ReadOnly = true;
            textBoxTV.Size = new System.Drawing.Size(117, 16);
            textBoxTV.TabIndex = WorkAreaHeightMargin;
            textBoxTV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxTV.Text = "XX.XXX";
            // 
            // textBoxSV
            // 
            textBoxSV.BackColor = SidePanelColor;
            textBoxSV.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxSV.ForeColor = System.Drawing.Color.White;
            textBoxSV.Location = new System.Drawing.Point(140, 69);
            textBoxSV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxSV.Name = "textBoxSV";
            textBoxSV.ReadOnly = true;
            textBoxSV.Size = new System.Drawing.Size(117, 16);
            textBoxSV.TabIndex = 7;
            textBoxSV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxSV.Text = "XX.XXX";
            // 
            // textBoxPV
            // 
            textBoxPV.BackColor = SidePanelColor;
            textBoxPV.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxPV.ForeColor = System.Drawing.Color.White;
            textBoxPV.Location = new System.Drawing.Point(140, 46);
            textBoxPV.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxPV.Name = "textBoxPV";
            textBoxPV.ReadOnly = true;
            textBoxPV.Size = new System.Drawing.Size(117, 16);
            textBoxPV.TabIndex = 4;
            textBoxPV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxPV.Text = "XX.XXX";
            // 
            // textBoxCurrentOutput
            // 
            textBoxCurrentOutput.BackColor = SidePanelColor;
            textBoxCurrentOutput.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxCurrentOutput.ForeColor = System.Drawing.Color.White;
            textBoxCurrentOutput.Location = new System.Drawing.Point(140, 23);
            textBoxCurrentOutput.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxCurrentOutput.Name = "textBoxCurrentOutput";
            textBoxCurrentOutput.ReadOnly = true;
            textBoxCurrentOutput.Size = new System.Drawing.Size(117, 16);
            textBoxCurrentOutput.TabIndex = 1;
            textBoxCurrentOutput.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxCurrentOutput.Text = "XX.XXX";
            // 
            // labelQV
            // 
            labelQV.AutoSize = true;
            labelQV.Location = new System.Drawing.Point(12, 115);
            labelQV.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelQV.Name = "labelQV";
            labelQV.Size = new System.Drawing.Size(26, 15);
            labelQV.TabIndex = 12;
            labelQV.Text = "QV:";
            // 
            // labelTV
            // 
            labelTV.AutoSize = true;
            labelTV.Location = new System.Drawing.Point(12, 92);
            labelTV.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelTV.Name = "labelTV";
            labelTV.Size = new System.Drawing.Size(23, 15);
            labelTV.TabIndex = 9;
            labelTV.Text = "TV:";
            // 
            // labelSV
            // 
            labelSV.AutoSize = true;
            labelSV.Location = new System.Drawing.Point(12, 69);
            labelSV.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelSV.Name = "labelSV";
            labelSV.Size = new System.Drawing.Size(23, 15);
            labelSV.TabIndex = 6;
            labelSV.Text = "SV:";
            // 
            // labelPV
            // 
            labelPV.AutoSize = true;
            labelPV.Location = new System.Drawing.Point(12, 46);
            labelPV.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelPV.Name = "labelPV";
            labelPV.Size = new System.Drawing.Size(24, 15);
            labelPV.TabIndex = 3;
            labelPV.Text = "PV:";
            // 
            // labelCurrentOutput
            // 
            labelCurrentOutput.AutoSize = true;
            labelCurrentOutput.Location = new System.Drawing.Point(12, 23);
            labelCurrentOutput.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelCurrentOutput.Name = "labelCurrentOutput";
            labelCurrentOutput.Size = new System.Drawing.Size(95, 15);
            labelCurrentOutput.TabIndex = 0;
            labelCurrentOutput.Text = "Токовый выход:";
            // 
            // groupBoxDeviceInfo
            // 
            groupBoxDeviceInfo.BackColor = SidePanelColor;
            groupBoxDeviceInfo.Controls.Add(textBoxHardwareVersion);
            groupBoxDeviceInfo.Controls.Add(textBoxFirmwareVersion);
            groupBoxDeviceInfo.Controls.Add(textBoxSerialNumber);
            groupBoxDeviceInfo.Controls.Add(textBoxDeviceType);
            groupBoxDeviceInfo.Controls.Add(textBoxManufacturer);
            groupBoxDeviceInfo.Controls.Add(labelHardwareVersion);
            groupBoxDeviceInfo.Controls.Add(labelFirmwareVersion);
            groupBoxDeviceInfo.Controls.Add(labelSerialNumber);
            groupBoxDeviceInfo.Controls.Add(labelDeviceType);
            groupBoxDeviceInfo.Controls.Add(labelManufacturer);
            groupBoxDeviceInfo.ForeColor = System.Drawing.Color.White;
            groupBoxDeviceInfo.Location = new System.Drawing.Point(12, 12);
            groupBoxDeviceInfo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxDeviceInfo.Name = "groupBoxDeviceInfo";
            groupBoxDeviceInfo.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBoxDeviceInfo.Size = new System.Drawing.Size(327, 150);
            groupBoxDeviceInfo.TabIndex = 0;
            groupBoxDeviceInfo.TabStop = false;
            groupBoxDeviceInfo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBoxDeviceInfo.Text = "Информация об устройстве";
            // 
            // textBoxHardwareVersion
            // 
            textBoxHardwareVersion.BackColor = SidePanelColor;
            textBoxHardwareVersion.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxHardwareVersion.ForeColor = System.Drawing.Color.White;
            textBoxHardwareVersion.Location = new System.Drawing.Point(140, 115);
            textBoxHardwareVersion.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxHardwareVersion.Name = "textBoxHardwareVersion";
            textBoxHardwareVersion.ReadOnly = true;
            textBoxHardwareVersion.Size = new System.Drawing.Size(175, 16);
            textBoxHardwareVersion.TabIndex = 9;
            textBoxHardwareVersion.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxHardwareVersion.Text = DeviceInfoPlaceholderShort;
            // 
            // textBoxFirmwareVersion
            // 
            textBoxFirmwareVersion.BackColor = SidePanelColor;
            textBoxFirmwareVersion.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxFirmwareVersion.ForeColor = System.Drawing.Color.White;
            textBoxFirmwareVersion.Location = new System.Drawing.Point(140, 92);
            textBoxFirmwareVersion.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxFirmwareVersion.Name = "textBoxFirmwareVersion";
            textBoxFirmwareVersion.ReadOnly = true;
            textBoxFirmwareVersion.Size = new System.Drawing.Size(175, 16);
            textBoxFirmwareVersion.TabIndex = 7;
            textBoxFirmwareVersion.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxFirmwareVersion.Text = DeviceInfoPlaceholderShort;
            // 
            // textBoxSerialNumber
            // 
            textBoxSerialNumber.BackColor = SidePanelColor;
            textBoxSerialNumber.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxSerialNumber.ForeColor = System.Drawing.Color.White;
            textBoxSerialNumber.Location = new System.Drawing.Point(140, 69);
            textBoxSerialNumber.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxSerialNumber.Name = "textBoxSerialNumber";
            textBoxSerialNumber.ReadOnly = true;
            textBoxSerialNumber.Size = new System.Drawing.Size(175, 16);
            textBoxSerialNumber.TabIndex = 5;
            textBoxSerialNumber.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxSerialNumber.Text = DeviceInfoPlaceholder;
            // 
            // textBoxDeviceType
            // 
            textBoxDeviceType.BackColor = SidePanelColor;
            textBoxDeviceType.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxDeviceType.ForeColor = System.Drawing.Color.White;
            textBoxDeviceType.Location = new System.Drawing.Point(140, 46);
            textBoxDeviceType.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxDeviceType.Name = "textBoxDeviceType";
            textBoxDeviceType.ReadOnly = true;
            textBoxDeviceType.Size = new System.Drawing.Size(175, 16);
            textBoxDeviceType.TabIndex = 3;
            textBoxDeviceType.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxDeviceType.Text = "УЛЬТРАФЛЕКС 1300";
            // 
            // textBoxManufacturer
            // 
            textBoxManufacturer.BackColor = SidePanelColor;
            textBoxManufacturer.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxManufacturer.ForeColor = System.Drawing.Color.White;
            textBoxManufacturer.Location = new System.Drawing.Point(140, 23);
            textBoxManufacturer.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            textBoxManufacturer.Name = "textBoxManufacturer";
            textBoxManufacturer.ReadOnly = true;
            textBoxManufacturer.Size = new System.Drawing.Size(175, 16);
            textBoxManufacturer.TabIndex = 1;
            textBoxManufacturer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxManufacturer.Text = "ПриборТех – Системы";
            // 
            // labelHardwareVersion
            // 
            labelHardwareVersion.AutoSize = true;
            labelHardwareVersion.Location = new System.Drawing.Point(12, 115);
            labelHardwareVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelHardwareVersion.Name = "labelHardwareVersion";
            labelHardwareVersion.Size = new System.Drawing.Size(69, 15);
            labelHardwareVersion.TabIndex = 8;
            labelHardwareVersion.Text = "Версия АО:";
            // 
            // labelFirmwareVersion
            // 
            labelFirmwareVersion.AutoSize = true;
            labelFirmwareVersion.Location = new System.Drawing.Point(12, 92);
            labelFirmwareVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelFirmwareVersion.Name = "labelFirmwareVersion";
            labelFirmwareVersion.Size = new System.Drawing.Size(70, 15);
            labelFirmwareVersion.TabIndex = 6;
            labelFirmwareVersion.Text = "Версия ПО:";
            // 
            // labelSerialNumber
            // 
            labelSerialNumber.AutoSize = true;
            labelSerialNumber.Location = new System.Drawing.Point(12, 69);
            labelSerialNumber.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelSerialNumber.Name = "labelSerialNumber";
            labelSerialNumber.Size = new System.Drawing.Size(107, 15);
            labelSerialNumber.TabIndex = 4;
            labelSerialNumber.Text = "Серийный номер:";
            // 
            // labelDeviceType
            // 
            labelDeviceType.AutoSize = true;
            labelDeviceType.Location = new System.Drawing.Point(12, 46);
            labelDeviceType.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelDeviceType.Name = "labelDeviceType";
            labelDeviceType.Size = new System.Drawing.Size(94, 15);
            labelDeviceType.TabIndex = 2;
            labelDeviceType.Text = "Тип устройства:";
            // 
            // labelManufacturer
            // 
            labelManufacturer.AutoSize = true;
            labelManufacturer.Location = new System.Drawing.Point(12, 23);
            labelManufacturer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            labelManufacturer.Name = "labelManufacturer";
            labelManufacturer.Size = new System.Drawing.Size(85, 15);
            labelManufacturer.TabIndex = 0;
            labelManufacturer.Text = "Изготовитель:";
            // 
            // menuStripMain
            // 
            menuStripMain.BackColor = SidePanelColor;
            menuStripMain.ForeColor = System.Drawing.Color.White;
            menuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            fileToolStripMenuItem,
            optionsToolStripMenuItem,
            helpToolStripMenuItem});
            menuStripMain.Location = new System.Drawing.Point(0, 0);
            menuStripMain.Name = "menuStripMain";
            menuStripMain.Padding = new System.Windows.Forms.Padding(7, 2, 0, 2);
            menuStripMain.Size = new System.Drawing.Size(1750, 24);
            menuStripMain.TabIndex = 3;
            menuStripMain.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            changeDeviceToolStripMenuItem,
            exitToolStripMenuItem});
            fileToolStripMenuItem.ForeColor = System.Drawing.Color.White;
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            fileToolStripMenuItem.Text = "Файл";
            // 
            // changeDeviceToolStripMenuItem
            // 
            changeDeviceToolStripMenuItem.Name = "changeDeviceToolStripMenuItem";
            changeDeviceToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            changeDeviceToolStripMenuItem.Text = "Сменить устройство";
            changeDeviceToolStripMenuItem.Click += changeDeviceToolStripMenuItem_Click;
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            exitToolStripMenuItem.Text = "Выход";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            // 
            // requestTabParametersToolStripMenuItem
            // 
            requestTabParametersToolStripMenuItem.Name = "requestTabParametersToolStripMenuItem";
            requestTabParametersToolStripMenuItem.Size = new System.Drawing.Size(271, 22);
            requestTabParametersToolStripMenuItem.Text = "Запросить параметры вкладки";
            requestTabParametersToolStripMenuItem.Click += requestTabParametersToolStripMenuItem_Click;
            // 
            // optionsToolStripMenuItem
            // 
            optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            requestTabParametersToolStripMenuItem,
            languageToolStripMenuItem});
            optionsToolStripMenuItem.ForeColor = System.Drawing.Color.White;
            optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            optionsToolStripMenuItem.Size = new System.Drawing.Size(56, 20);
            optionsToolStripMenuItem.Text = "Опции";
            // 
            // languageToolStripMenuItem
            // 
            languageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            languageRussianToolStripMenuItem,
            languageEnglishToolStripMenuItem});
            languageToolStripMenuItem.Name = "languageToolStripMenuItem";
            languageToolStripMenuItem.Size = new System.Drawing.Size(271, 22);
            languageToolStripMenuItem.Text = "Выбор языка";
            // 
            // languageRussianToolStripMenuItem
            // 
            languageRussianToolStripMenuItem.Name = "languageRussianToolStripMenuItem";
            languageRussianToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            languageRussianToolStripMenuItem.Text = "Русский";
            languageRussianToolStripMenuItem.Click += languageRussianToolStripMenuItem_Click;
            // 
            // languageEnglishToolStripMenuItem
            // 
            languageEnglishToolStripMenuItem.Enabled = false;
            languageEnglishToolStripMenuItem.Name = "languageEnglishToolStripMenuItem";
            languageEnglishToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            languageEnglishToolStripMenuItem.Text = "English";
            // 
            // referenceToolStripMenuItem
            // 
            referenceToolStripMenuItem.Name = "referenceToolStripMenuItem";
            referenceToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            referenceToolStripMenuItem.Text = "Справка";
            referenceToolStripMenuItem.Click += referenceToolStripMenuItem_Click;
            // 
            // aboutToolStripMenuItem
            // 
            aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            aboutToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
            aboutToolStripMenuItem.Text = "О программе";
            aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            referenceToolStripMenuItem,
            aboutToolStripMenuItem});
            helpToolStripMenuItem.ForeColor = System.Drawing.Color.White;
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new System.Drawing.Size(68, 20);
            helpToolStripMenuItem.Text = "Помощь";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(1750, 808);
            Controls.Add(panelMain);
            Controls.Add(panelRight);
            Controls.Add(panelLeft);
            Controls.Add(statusStrip1);
            Controls.Add(menuStripMain);
            Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            MinimumSize = new System.Drawing.Size(1300, 700);
            Name = "MainForm";
            Text = "Рефлекс-радарный уровнемер";
            Load += MainForm_Load;
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            panelLeft.ResumeLayout(false);
            flowLayoutPanelDateButtons.ResumeLayout(false);
            tableLayoutPanelDate.ResumeLayout(false);
            tableLayoutPanelDate.PerformLayout();
            groupBoxDate.ResumeLayout(false);
            groupBoxDate.PerformLayout();
            flowLayoutPanelUserButtons.ResumeLayout(false);
            tableLayoutPanelUser.ResumeLayout(false);
            tableLayoutPanelUser.PerformLayout();
            groupBoxUser.ResumeLayout(false);
            groupBoxUser.PerformLayout();
            groupBoxGraphInfo.ResumeLayout(false);
            groupBoxConfigParams.ResumeLayout(false);
            panelMain.ResumeLayout(false);
            tabControlMain.ResumeLayout(false);
            tabControlAdditionalSettings.ResumeLayout(false);
            tabControlDiagnostics.ResumeLayout(false);
            tabControlService.ResumeLayout(false);
            panelRight.ResumeLayout(false);
            groupBoxStatusLog.ResumeLayout(false);
            groupBoxStatusLog.PerformLayout();
            groupBoxMeasurements.ResumeLayout(false);
            groupBoxMeasurements.PerformLayout();
            groupBoxDeviceInfo.ResumeLayout(false);
            groupBoxDeviceInfo.PerformLayout();
            menuStripMain.ResumeLayout(false);
            menuStripMain.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
