namespace NordaLor
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainLayout = new System.Windows.Forms.TableLayoutPanel();
            this.leftPanel = new System.Windows.Forms.TableLayoutPanel();
            this.gridContainer = new System.Windows.Forms.Panel();
            this.gridPanel = new System.Windows.Forms.Panel();
            this.buttonPanel = new System.Windows.Forms.TableLayoutPanel();
            this.buttonInitializeNfc = new System.Windows.Forms.Button();
            this.buttonGenerate = new System.Windows.Forms.Button();
            this.buttonVerify = new System.Windows.Forms.Button();
            this.buttonFetch10OTPs = new System.Windows.Forms.Button();
            this.buttonClear = new System.Windows.Forms.Button();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonRegisterService = new System.Windows.Forms.Button();
            this.buttonUnregisterService = new System.Windows.Forms.Button();
            this.radioButtonUpdateOn = new System.Windows.Forms.RadioButton();
            this.radioButtonUpdateOff = new System.Windows.Forms.RadioButton();
            this.buttonApplyUpdate = new System.Windows.Forms.Button();
            this.buttonActivateAP = new System.Windows.Forms.Button();
            this.rightPanel = new System.Windows.Forms.TableLayoutPanel();
            this.settingsGroup = new System.Windows.Forms.GroupBox();
            this.settingsLayout = new System.Windows.Forms.TableLayoutPanel();
            this.labelIP = new System.Windows.Forms.Label();
            this.textBoxIP = new System.Windows.Forms.TextBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.labelUser = new System.Windows.Forms.Label();
            this.textBoxUserId = new System.Windows.Forms.TextBox();
            this.labelOTP = new System.Windows.Forms.Label();
            this.textBoxOTP = new System.Windows.Forms.TextBox();
            this.labelKey = new System.Windows.Forms.Label();
            this.textBoxEncKey = new System.Windows.Forms.TextBox();
            this.presenceGroup = new System.Windows.Forms.GroupBox();
            this.presenceLayout = new System.Windows.Forms.TableLayoutPanel();
            this.labelDevice = new System.Windows.Forms.Label();
            this.labelWifiDirectDevice = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.labelWifiDirectStatus = new System.Windows.Forms.Label();
            this.labelConnection = new System.Windows.Forms.Label();
            this.timerPanel = new System.Windows.Forms.Panel();
            this.authProgressBar = new System.Windows.Forms.ProgressBar();
            this.labelAuthTimer = new System.Windows.Forms.Label();
            this.logGroup = new System.Windows.Forms.GroupBox();
            this.txtOutput = new System.Windows.Forms.TextBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.mainLayout.SuspendLayout();
            this.leftPanel.SuspendLayout();
            this.gridContainer.SuspendLayout();
            this.buttonPanel.SuspendLayout();
            this.rightPanel.SuspendLayout();
            this.settingsGroup.SuspendLayout();
            this.settingsLayout.SuspendLayout();
            this.presenceGroup.SuspendLayout();
            this.presenceLayout.SuspendLayout();
            this.timerPanel.SuspendLayout();
            this.logGroup.SuspendLayout();
            this.SuspendLayout();
            //
            // mainLayout
            //
            this.mainLayout.ColumnCount = 2;
            this.mainLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.mainLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.mainLayout.Controls.Add(this.leftPanel, 0, 0);
            this.mainLayout.Controls.Add(this.rightPanel, 1, 0);
            this.mainLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainLayout.Location = new System.Drawing.Point(2, 2);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.Padding = new System.Windows.Forms.Padding(2);
            this.mainLayout.RowCount = 1;
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainLayout.Size = new System.Drawing.Size(645, 496);
            this.mainLayout.TabIndex = 0;
            //
            // leftPanel
            //
            this.leftPanel.ColumnCount = 1;
            this.leftPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.leftPanel.Controls.Add(this.gridContainer, 0, 0);
            this.leftPanel.Controls.Add(this.buttonPanel, 0, 1);
            this.leftPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftPanel.Location = new System.Drawing.Point(2, 2);
            this.leftPanel.Margin = new System.Windows.Forms.Padding(0, 0, 2, 0);
            this.leftPanel.Name = "leftPanel";
            this.leftPanel.Padding = new System.Windows.Forms.Padding(2);
            this.leftPanel.RowCount = 2;
            this.leftPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 78F));
            this.leftPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 22F));
            this.leftPanel.Size = new System.Drawing.Size(382, 492);
            this.leftPanel.TabIndex = 0;
            //
            // gridContainer
            //
            this.gridContainer.Controls.Add(this.gridPanel);
            this.gridContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridContainer.Location = new System.Drawing.Point(5, 5);
            this.gridContainer.Name = "gridContainer";
            this.gridContainer.Padding = new System.Windows.Forms.Padding(2);
            this.gridContainer.Size = new System.Drawing.Size(372, 374);
            this.gridContainer.TabIndex = 0;
            //
            // gridPanel
            //
            this.gridPanel.BackColor = System.Drawing.Color.White;
            this.gridPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPanel.Location = new System.Drawing.Point(2, 2);
            this.gridPanel.Margin = new System.Windows.Forms.Padding(0);
            this.gridPanel.Name = "gridPanel";
            this.gridPanel.Size = new System.Drawing.Size(368, 370);
            this.gridPanel.TabIndex = 0;
            this.gridPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.GridPanel_Paint);
            //
            // buttonPanel
            //
            this.buttonPanel.ColumnCount = 4;
            this.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.buttonPanel.Controls.Add(this.buttonInitializeNfc, 0, 0);
            this.buttonPanel.Controls.Add(this.buttonGenerate, 1, 0);
            this.buttonPanel.Controls.Add(this.buttonVerify, 2, 0);
            this.buttonPanel.Controls.Add(this.buttonFetch10OTPs, 3, 0);
            this.buttonPanel.Controls.Add(this.buttonClear, 0, 1);
            this.buttonPanel.Controls.Add(this.buttonConnect, 1, 1);
            this.buttonPanel.Controls.Add(this.buttonRegisterService, 2, 1);
            this.buttonPanel.Controls.Add(this.buttonUnregisterService, 3, 1);
            this.buttonPanel.Controls.Add(this.radioButtonUpdateOn, 0, 2);
            this.buttonPanel.Controls.Add(this.radioButtonUpdateOff, 1, 2);
            this.buttonPanel.Controls.Add(this.buttonApplyUpdate, 2, 2);
            this.buttonPanel.Controls.Add(this.buttonActivateAP, 3, 2);
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonPanel.Location = new System.Drawing.Point(5, 385);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Padding = new System.Windows.Forms.Padding(2);
            this.buttonPanel.RowCount = 3;
            this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
            this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
            this.buttonPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 33.33F));
            this.buttonPanel.Size = new System.Drawing.Size(372, 102);
            this.buttonPanel.TabIndex = 1;
            //
            // buttonInitializeNfc
            //
            this.buttonInitializeNfc.Location = new System.Drawing.Point(4, 4);
            this.buttonInitializeNfc.Margin = new System.Windows.Forms.Padding(2);
            this.buttonInitializeNfc.Name = "buttonInitializeNfc";
            this.buttonInitializeNfc.Size = new System.Drawing.Size(88, 30);
            this.buttonInitializeNfc.TabIndex = 0;
            this.buttonInitializeNfc.Text = "NFC";
            this.buttonInitializeNfc.UseVisualStyleBackColor = true;
            this.buttonInitializeNfc.Click += new System.EventHandler(this.BtnInitializeNfc_Click);
            //
            // buttonGenerate
            //
            this.buttonGenerate.Location = new System.Drawing.Point(96, 4);
            this.buttonGenerate.Margin = new System.Windows.Forms.Padding(2);
            this.buttonGenerate.Name = "buttonGenerate";
            this.buttonGenerate.Size = new System.Drawing.Size(88, 30);
            this.buttonGenerate.TabIndex = 1;
            this.buttonGenerate.Text = "Gen OTP";
            this.buttonGenerate.UseVisualStyleBackColor = true;
            this.buttonGenerate.Click += new System.EventHandler(this.GenerateOTP);
            //
            // buttonVerify
            //
            this.buttonVerify.Location = new System.Drawing.Point(188, 4);
            this.buttonVerify.Margin = new System.Windows.Forms.Padding(2);
            this.buttonVerify.Name = "buttonVerify";
            this.buttonVerify.Size = new System.Drawing.Size(88, 30);
            this.buttonVerify.TabIndex = 2;
            this.buttonVerify.Text = "Verify";
            this.buttonVerify.UseVisualStyleBackColor = true;
            this.buttonVerify.Click += new System.EventHandler(this.VerifyOTP);
            //
            // buttonFetch10OTPs
            //
            this.buttonFetch10OTPs.Location = new System.Drawing.Point(280, 4);
            this.buttonFetch10OTPs.Margin = new System.Windows.Forms.Padding(2);
            this.buttonFetch10OTPs.Name = "buttonFetch10OTPs";
            this.buttonFetch10OTPs.Size = new System.Drawing.Size(88, 30);
            this.buttonFetch10OTPs.TabIndex = 3;
            this.buttonFetch10OTPs.Text = "10 OTPs";
            this.buttonFetch10OTPs.UseVisualStyleBackColor = true;
            this.buttonFetch10OTPs.Click += new System.EventHandler(this.Fetch10OTPs);
            //
            // buttonClear
            //
            this.buttonClear.Location = new System.Drawing.Point(4, 38);
            this.buttonClear.Margin = new System.Windows.Forms.Padding(2);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(88, 30);
            this.buttonClear.TabIndex = 4;
            this.buttonClear.Text = "Clear";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Click += new System.EventHandler(this.ClearAll);
            //
            // buttonConnect
            //
            this.buttonConnect.Location = new System.Drawing.Point(96, 38);
            this.buttonConnect.Margin = new System.Windows.Forms.Padding(2);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(88, 30);
            this.buttonConnect.TabIndex = 5;
            this.buttonConnect.Text = "재접속";
            this.buttonConnect.UseVisualStyleBackColor = true;
            this.buttonConnect.Click += new System.EventHandler(this.ConnectToServer);
            //
            // buttonRegisterService
            //
            this.buttonRegisterService.Location = new System.Drawing.Point(188, 38);
            this.buttonRegisterService.Margin = new System.Windows.Forms.Padding(2);
            this.buttonRegisterService.Name = "buttonRegisterService";
            this.buttonRegisterService.Size = new System.Drawing.Size(88, 30);
            this.buttonRegisterService.TabIndex = 6;
            this.buttonRegisterService.Text = "Reg";
            this.buttonRegisterService.UseVisualStyleBackColor = true;
            this.buttonRegisterService.Click += new System.EventHandler(this.RegisterService_Click);
            //
            // buttonUnregisterService
            //
            this.buttonUnregisterService.Location = new System.Drawing.Point(280, 38);
            this.buttonUnregisterService.Margin = new System.Windows.Forms.Padding(2);
            this.buttonUnregisterService.Name = "buttonUnregisterService";
            this.buttonUnregisterService.Size = new System.Drawing.Size(88, 30);
            this.buttonUnregisterService.TabIndex = 7;
            this.buttonUnregisterService.Text = "Unreg";
            this.buttonUnregisterService.UseVisualStyleBackColor = true;
            this.buttonUnregisterService.Click += new System.EventHandler(this.UnregisterService_Click);
            //
            // radioButtonUpdateOn
            //
            this.radioButtonUpdateOn.AutoSize = true;
            this.radioButtonUpdateOn.Dock = System.Windows.Forms.DockStyle.Fill;
            this.radioButtonUpdateOn.ForeColor = System.Drawing.Color.FromArgb(0, 150, 0);
            this.radioButtonUpdateOn.Location = new System.Drawing.Point(5, 73);
            this.radioButtonUpdateOn.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.radioButtonUpdateOn.Name = "radioButtonUpdateOn";
            this.radioButtonUpdateOn.Size = new System.Drawing.Size(87, 28);
            this.radioButtonUpdateOn.TabIndex = 8;
            this.radioButtonUpdateOn.TabStop = true;
            this.radioButtonUpdateOn.Text = "Update 사용";
            this.radioButtonUpdateOn.UseVisualStyleBackColor = true;
            //
            // radioButtonUpdateOff
            //
            this.radioButtonUpdateOff.AutoSize = true;
            this.radioButtonUpdateOff.Dock = System.Windows.Forms.DockStyle.Fill;
            this.radioButtonUpdateOff.ForeColor = System.Drawing.Color.FromArgb(200, 0, 0);
            this.radioButtonUpdateOff.Location = new System.Drawing.Point(98, 73);
            this.radioButtonUpdateOff.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.radioButtonUpdateOff.Name = "radioButtonUpdateOff";
            this.radioButtonUpdateOff.Size = new System.Drawing.Size(87, 28);
            this.radioButtonUpdateOff.TabIndex = 9;
            this.radioButtonUpdateOff.TabStop = true;
            this.radioButtonUpdateOff.Text = "Update 미사용";
            this.radioButtonUpdateOff.UseVisualStyleBackColor = true;
            //
            // buttonApplyUpdate
            //
            this.buttonApplyUpdate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonApplyUpdate.Location = new System.Drawing.Point(191, 73);
            this.buttonApplyUpdate.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonApplyUpdate.Name = "buttonApplyUpdate";
            this.buttonApplyUpdate.Size = new System.Drawing.Size(87, 28);
            this.buttonApplyUpdate.TabIndex = 10;
            this.buttonApplyUpdate.Text = "적용";
            this.buttonApplyUpdate.UseVisualStyleBackColor = true;
            this.buttonApplyUpdate.Click += new System.EventHandler(this.ButtonApplyUpdate_Click);
            //
            // buttonActivateAP
            //
            this.buttonActivateAP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonActivateAP.Location = new System.Drawing.Point(284, 73);
            this.buttonActivateAP.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonActivateAP.Name = "buttonActivateAP";
            this.buttonActivateAP.Size = new System.Drawing.Size(87, 28);
            this.buttonActivateAP.TabIndex = 11;
            this.buttonActivateAP.Text = "AP 활성화";
            this.buttonActivateAP.UseVisualStyleBackColor = true;
            this.buttonActivateAP.Click += new System.EventHandler(this.ButtonActivateAP_Click);
            //
            // rightPanel
            //
            this.rightPanel.ColumnCount = 1;
            this.rightPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rightPanel.Controls.Add(this.settingsGroup, 0, 0);
            this.rightPanel.Controls.Add(this.presenceGroup, 0, 1);
            this.rightPanel.Controls.Add(this.labelConnection, 0, 2);
            this.rightPanel.Controls.Add(this.timerPanel, 0, 3);
            this.rightPanel.Controls.Add(this.logGroup, 0, 4);
            this.rightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightPanel.Location = new System.Drawing.Point(388, 2);
            this.rightPanel.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0);
            this.rightPanel.Name = "rightPanel";
            this.rightPanel.Padding = new System.Windows.Forms.Padding(2);
            this.rightPanel.RowCount = 5;
            this.rightPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 154F));
            this.rightPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 96F));
            this.rightPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.rightPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 27F));
            this.rightPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rightPanel.Size = new System.Drawing.Size(255, 492);
            this.rightPanel.TabIndex = 1;
            //
            // settingsGroup
            //
            this.settingsGroup.Controls.Add(this.settingsLayout);
            this.settingsGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.settingsGroup.ForeColor = System.Drawing.SystemColors.ControlText;
            this.settingsGroup.Location = new System.Drawing.Point(5, 5);
            this.settingsGroup.Name = "settingsGroup";
            this.settingsGroup.Padding = new System.Windows.Forms.Padding(5);
            this.settingsGroup.Size = new System.Drawing.Size(245, 148);
            this.settingsGroup.TabIndex = 0;
            this.settingsGroup.TabStop = false;
            this.settingsGroup.Text = "Settings";
            //
            // settingsLayout
            //
            this.settingsLayout.ColumnCount = 2;
            this.settingsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.settingsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.settingsLayout.Controls.Add(this.labelIP, 0, 0);
            this.settingsLayout.Controls.Add(this.textBoxIP, 1, 0);
            this.settingsLayout.Controls.Add(this.labelPort, 0, 1);
            this.settingsLayout.Controls.Add(this.textBoxPort, 1, 1);
            this.settingsLayout.Controls.Add(this.labelUser, 0, 2);
            this.settingsLayout.Controls.Add(this.textBoxUserId, 1, 2);
            this.settingsLayout.Controls.Add(this.labelOTP, 0, 3);
            this.settingsLayout.Controls.Add(this.textBoxOTP, 1, 3);
            this.settingsLayout.Controls.Add(this.labelKey, 0, 4);
            this.settingsLayout.Controls.Add(this.textBoxEncKey, 1, 4);
            this.settingsLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.settingsLayout.Location = new System.Drawing.Point(5, 21);
            this.settingsLayout.Name = "settingsLayout";
            this.settingsLayout.Padding = new System.Windows.Forms.Padding(5);
            this.settingsLayout.RowCount = 5;
            this.settingsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.settingsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.settingsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.settingsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.settingsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.settingsLayout.Size = new System.Drawing.Size(235, 122);
            this.settingsLayout.TabIndex = 0;
            //
            // labelIP
            //
            this.labelIP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelIP.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelIP.Location = new System.Drawing.Point(8, 5);
            this.labelIP.Name = "labelIP";
            this.labelIP.Size = new System.Drawing.Size(54, 22);
            this.labelIP.TabIndex = 0;
            this.labelIP.Text = "IP:";
            this.labelIP.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // textBoxIP
            //
            this.textBoxIP.BackColor = System.Drawing.Color.White;
            this.textBoxIP.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxIP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxIP.ForeColor = System.Drawing.SystemColors.ControlText;
            this.textBoxIP.Location = new System.Drawing.Point(68, 8);
            this.textBoxIP.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.textBoxIP.Name = "textBoxIP";
            this.textBoxIP.Size = new System.Drawing.Size(159, 23);
            this.textBoxIP.TabIndex = 1;
            this.textBoxIP.Text = "127.0.0.1";
            //
            // labelPort
            //
            this.labelPort.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelPort.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelPort.Location = new System.Drawing.Point(8, 27);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(54, 22);
            this.labelPort.TabIndex = 2;
            this.labelPort.Text = "Port:";
            this.labelPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // textBoxPort
            //
            this.textBoxPort.BackColor = System.Drawing.Color.White;
            this.textBoxPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxPort.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxPort.ForeColor = System.Drawing.SystemColors.ControlText;
            this.textBoxPort.Location = new System.Drawing.Point(68, 30);
            this.textBoxPort.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(159, 23);
            this.textBoxPort.TabIndex = 3;
            this.textBoxPort.Text = "2223";
            //
            // labelUser
            //
            this.labelUser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelUser.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelUser.Location = new System.Drawing.Point(8, 49);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(54, 22);
            this.labelUser.TabIndex = 4;
            this.labelUser.Text = "User:";
            this.labelUser.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // textBoxUserId
            //
            this.textBoxUserId.BackColor = System.Drawing.Color.White;
            this.textBoxUserId.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxUserId.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxUserId.ForeColor = System.Drawing.SystemColors.ControlText;
            this.textBoxUserId.Location = new System.Drawing.Point(68, 52);
            this.textBoxUserId.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.textBoxUserId.Name = "textBoxUserId";
            this.textBoxUserId.Size = new System.Drawing.Size(159, 23);
            this.textBoxUserId.TabIndex = 5;
            this.textBoxUserId.Text = "testUser";
            //
            // labelOTP
            //
            this.labelOTP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelOTP.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelOTP.Location = new System.Drawing.Point(8, 71);
            this.labelOTP.Name = "labelOTP";
            this.labelOTP.Size = new System.Drawing.Size(54, 22);
            this.labelOTP.TabIndex = 6;
            this.labelOTP.Text = "OTP:";
            this.labelOTP.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // textBoxOTP
            //
            this.textBoxOTP.BackColor = System.Drawing.Color.White;
            this.textBoxOTP.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxOTP.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxOTP.ForeColor = System.Drawing.SystemColors.ControlText;
            this.textBoxOTP.Location = new System.Drawing.Point(68, 74);
            this.textBoxOTP.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.textBoxOTP.Name = "textBoxOTP";
            this.textBoxOTP.Size = new System.Drawing.Size(159, 23);
            this.textBoxOTP.TabIndex = 7;
            //
            // labelKey
            //
            this.labelKey.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelKey.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelKey.Location = new System.Drawing.Point(8, 93);
            this.labelKey.Name = "labelKey";
            this.labelKey.Size = new System.Drawing.Size(54, 24);
            this.labelKey.TabIndex = 8;
            this.labelKey.Text = "Key:";
            this.labelKey.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // textBoxEncKey
            //
            this.textBoxEncKey.BackColor = System.Drawing.Color.White;
            this.textBoxEncKey.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxEncKey.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxEncKey.ForeColor = System.Drawing.SystemColors.ControlText;
            this.textBoxEncKey.Location = new System.Drawing.Point(68, 96);
            this.textBoxEncKey.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.textBoxEncKey.MaxLength = 10;
            this.textBoxEncKey.Name = "textBoxEncKey";
            this.textBoxEncKey.PasswordChar = '*';
            this.textBoxEncKey.Size = new System.Drawing.Size(159, 23);
            this.textBoxEncKey.TabIndex = 9;
            this.textBoxEncKey.Text = "0000000000";
            this.textBoxEncKey.UseSystemPasswordChar = true;
            //
            // presenceGroup
            //
            this.presenceGroup.Controls.Add(this.presenceLayout);
            this.presenceGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.presenceGroup.ForeColor = System.Drawing.SystemColors.ControlText;
            this.presenceGroup.Location = new System.Drawing.Point(5, 159);
            this.presenceGroup.Name = "presenceGroup";
            this.presenceGroup.Padding = new System.Windows.Forms.Padding(5);
            this.presenceGroup.Size = new System.Drawing.Size(245, 90);
            this.presenceGroup.TabIndex = 1;
            this.presenceGroup.TabStop = false;
            this.presenceGroup.Text = "Wi‑Fi Direct";
            //
            // presenceLayout
            //
            this.presenceLayout.ColumnCount = 2;
            this.presenceLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.presenceLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.presenceLayout.Controls.Add(this.labelDevice, 0, 0);
            this.presenceLayout.Controls.Add(this.labelWifiDirectDevice, 1, 0);
            this.presenceLayout.Controls.Add(this.labelStatus, 0, 1);
            this.presenceLayout.Controls.Add(this.labelWifiDirectStatus, 1, 1);
            this.presenceLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.presenceLayout.Location = new System.Drawing.Point(5, 21);
            this.presenceLayout.Name = "presenceLayout";
            this.presenceLayout.Padding = new System.Windows.Forms.Padding(3);
            this.presenceLayout.RowCount = 3;
            this.presenceLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 29F));
            this.presenceLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 29F));
            this.presenceLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0F));
            this.presenceLayout.Size = new System.Drawing.Size(235, 64);
            this.presenceLayout.TabIndex = 0;
            //
            // labelDevice
            //
            this.labelDevice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelDevice.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelDevice.Location = new System.Drawing.Point(6, 3);
            this.labelDevice.Name = "labelDevice";
            this.labelDevice.Size = new System.Drawing.Size(54, 29);
            this.labelDevice.TabIndex = 0;
            this.labelDevice.Text = "Device:";
            this.labelDevice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelWifiDirectDevice
            //
            this.labelWifiDirectDevice.AutoEllipsis = true;
            this.labelWifiDirectDevice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelWifiDirectDevice.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelWifiDirectDevice.Location = new System.Drawing.Point(66, 3);
            this.labelWifiDirectDevice.Name = "labelWifiDirectDevice";
            this.labelWifiDirectDevice.Size = new System.Drawing.Size(163, 29);
            this.labelWifiDirectDevice.TabIndex = 1;
            this.labelWifiDirectDevice.Text = "Not connected";
            this.labelWifiDirectDevice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelStatus
            //
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelStatus.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelStatus.Location = new System.Drawing.Point(6, 32);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(54, 29);
            this.labelStatus.TabIndex = 2;
            this.labelStatus.Text = "Status:";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelWifiDirectStatus
            //
            this.labelWifiDirectStatus.AutoEllipsis = true;
            this.labelWifiDirectStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelWifiDirectStatus.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelWifiDirectStatus.Location = new System.Drawing.Point(66, 32);
            this.labelWifiDirectStatus.Name = "labelWifiDirectStatus";
            this.labelWifiDirectStatus.Size = new System.Drawing.Size(163, 29);
            this.labelWifiDirectStatus.TabIndex = 3;
            this.labelWifiDirectStatus.Text = "Waiting...";
            this.labelWifiDirectStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelConnection
            //
            this.labelConnection.BackColor = System.Drawing.SystemColors.Control;
            this.labelConnection.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelConnection.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelConnection.Location = new System.Drawing.Point(5, 252);
            this.labelConnection.Name = "labelConnection";
            this.labelConnection.Padding = new System.Windows.Forms.Padding(3);
            this.labelConnection.Size = new System.Drawing.Size(245, 22);
            this.labelConnection.TabIndex = 2;
            this.labelConnection.Text = "Not Connected";
            this.labelConnection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // timerPanel
            //
            this.timerPanel.Controls.Add(this.authProgressBar);
            this.timerPanel.Controls.Add(this.labelAuthTimer);
            this.timerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.timerPanel.Location = new System.Drawing.Point(5, 277);
            this.timerPanel.Name = "timerPanel";
            this.timerPanel.Padding = new System.Windows.Forms.Padding(3);
            this.timerPanel.Size = new System.Drawing.Size(245, 21);
            this.timerPanel.TabIndex = 3;
            //
            // authProgressBar
            //
            this.authProgressBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.authProgressBar.Location = new System.Drawing.Point(3, 3);
            this.authProgressBar.Maximum = 60;
            this.authProgressBar.Name = "authProgressBar";
            this.authProgressBar.Size = new System.Drawing.Size(169, 15);
            this.authProgressBar.TabIndex = 0;
            this.authProgressBar.Value = 60;
            //
            // labelAuthTimer
            //
            this.labelAuthTimer.Dock = System.Windows.Forms.DockStyle.Right;
            this.labelAuthTimer.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelAuthTimer.Location = new System.Drawing.Point(172, 3);
            this.labelAuthTimer.Name = "labelAuthTimer";
            this.labelAuthTimer.Size = new System.Drawing.Size(70, 15);
            this.labelAuthTimer.TabIndex = 1;
            this.labelAuthTimer.Text = "01:00";
            this.labelAuthTimer.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // logGroup
            //
            this.logGroup.Controls.Add(this.txtOutput);
            this.logGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logGroup.ForeColor = System.Drawing.Color.White;
            this.logGroup.Location = new System.Drawing.Point(5, 304);
            this.logGroup.Name = "logGroup";
            this.logGroup.Padding = new System.Windows.Forms.Padding(5);
            this.logGroup.Size = new System.Drawing.Size(245, 183);
            this.logGroup.TabIndex = 4;
            this.logGroup.TabStop = false;
            this.logGroup.Text = "Log";
            //
            // txtOutput
            //
            this.txtOutput.BackColor = System.Drawing.Color.White;
            this.txtOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtOutput.ForeColor = System.Drawing.SystemColors.ControlText;
            this.txtOutput.Location = new System.Drawing.Point(5, 21);
            this.txtOutput.Multiline = true;
            this.txtOutput.Name = "txtOutput";
            this.txtOutput.ReadOnly = true;
            this.txtOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtOutput.Size = new System.Drawing.Size(235, 157);
            this.txtOutput.TabIndex = 0;
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(649, 500);
            this.Controls.Add(this.mainLayout);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.MinimumSize = new System.Drawing.Size(620, 460);
            this.Name = "Form1";
            this.Padding = new System.Windows.Forms.Padding(2);
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "NordaLor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.mainLayout.ResumeLayout(false);
            this.leftPanel.ResumeLayout(false);
            this.gridContainer.ResumeLayout(false);
            this.buttonPanel.ResumeLayout(false);
            this.rightPanel.ResumeLayout(false);
            this.settingsGroup.ResumeLayout(false);
            this.settingsLayout.ResumeLayout(false);
            this.settingsLayout.PerformLayout();
            this.presenceGroup.ResumeLayout(false);
            this.presenceLayout.ResumeLayout(false);
            this.timerPanel.ResumeLayout(false);
            this.logGroup.ResumeLayout(false);
            this.logGroup.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
