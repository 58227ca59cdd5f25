/*
 * Sets up the NordaLor main window and connects it to its helper objects. The constructor hooks
 * global exception logging and runs InitializeComponent. It then creates the NFC, OTP, network,
 * credential-store and Wi‑Fi Direct managers, whose events feed handlers on this form, and finally
 * lays out the UI. If the designer has already filled mainLayout, those controls are restyled in
 * place; otherwise the window is built at run time as a two-column table, with a grid and buttons
 * on the left and settings, Wi‑Fi Direct status, a connection bar, a one-minute timer and a log on
 * the right. Setup also starts two background activities: a three-second polling timer and a
 * thread-pool task for the credential provider named pipe.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.Cryptography;
using Timer = System.Windows.Forms.Timer;

namespace NordaLor
{
    public partial class Form1 : Form
    {
        #region Fields
        private const string APP_ID = "NordaLor";
        
        // Core Managers
        private NfcManager nfcManager;
        private OtpManager otpManager;
        private NetworkHelper networkHelper;
        private NfcCredentialStore nfcCredentialStore;
        private WifiDirectManager wifiDirectManager;
        
        // TCP Client
        private TcpClient tcpClient;
        private NetworkStream tcpStream;
        private bool isTcpConnected;
        
        // State Management
        private CancellationTokenSource cancellationTokenSource;
        private readonly List<Task> asyncTasks = new List<Task>();
        /// <summary>
        /// Declared volatile so a read on any thread sees the latest write without taking a lock.
        /// </summary>
        private volatile bool isFormClosing;
        /// <summary>
        /// The constructor takes this lock while it assigns otpManager.
        /// </summary>
        private readonly object closeLock = new object();
        
        // UI Components
        private NotifyIcon notifyIcon1;
        private readonly Color[] pointColors = new[] { Color.Red, Color.Blue, Color.Green, Color.Purple, Color.Orange };

        // Configuration
        private readonly int clientPort = 2223;
        private DravonixLoginTask dravonixLoginTask;
        private string latestServerPublicKey;
        private string currentSpake2SessionId;  // Current SPAKE2 session ID
        private string serverSpake2PublicValue; // Server's SPAKE2 public value for OTP verification
        private CancellationTokenSource authFlashCts;
        private bool showAuthToasts; // suppress early popups before user confirms
        private DateTime? lastNfcAuthAt;
        private Timer authTimer;
        /// <summary>
        /// One minute. The runtime timer bar's 0–60 range and its 01:00 starting text match this
        /// value counted in whole seconds.
        /// </summary>
        private readonly TimeSpan authWindowDuration = TimeSpan.FromMinutes(1);
        private string lastAuthKey;
        private DateTime? lastNfcKeyAt;
        /// <summary>
        /// Each entry pairs a server public key with the time it arrived. A LinkedList lets entries
        /// be added or removed at either end in constant time.
        /// </summary>
        private readonly LinkedList<(string Key, DateTime ReceivedAt)> recentServerPublicKeys = new LinkedList<(string, DateTime)>();
        private DateTime? lastOtpReceivedAt;
        private string lastOtpValue;
        private string lastVerifySentOtp;
        private DateTime? lastVerifySentAt;
        private bool awaitingRetag;
        private DateTime? firstTagAt;
        private string lastNfcSeenHash;
        private string lastWindowServerKey; // 창 유지 중 서버키 고정
        
        // 2FA Phone Authentication Polling
        private Timer _2faPollingTimer;
        private bool _isPendingAuthActive;
        private string _pendingAuthUsername;

        // Credential Provider Named Pipe
        private const string CredentialProviderPipeName = "NordaLorCredentialProviderPipe";
        /// <summary>
        /// The pipe server task has its own cancellation source, separate from
        /// cancellationTokenSource. InitializeManagers passes that token to
        /// RunCredentialProviderPipeServerAsync when it starts the task.
        /// </summary>
        private Task _credentialProviderPipeTask;
        private CancellationTokenSource _credentialProviderPipeCts;

        private bool isUpdatingWindowsUpdateStatus;

        // Designer Controls
        private IContainer components;
        private TableLayoutPanel mainLayout;
        private TableLayoutPanel leftPanel;
        private Panel gridContainer;
        private Panel gridPanel;
        private TableLayoutPanel buttonPanel;
        private Button buttonInitializeNfc;
        private Button buttonGenerate;
        private Button buttonVerify;
        private Button buttonFetch10OTPs;
        private Button buttonClear;
        private Button buttonConnect;
        private Button buttonRegisterService;
        private Button buttonUnregisterService;
        private RadioButton radioButtonUpdateOn;
        private RadioButton radioButtonUpdateOff;
        private Button buttonApplyUpdate;
        private Button buttonActivateAP;
        private TableLayoutPanel rightPanel;
        private GroupBox settingsGroup;
        private TableLayoutPanel settingsLayout;
        private Label labelIP;
        private TextBox textBoxIP;
        private Label labelPort;
        private TextBox textBoxPort;
        private Label labelUser;
        private TextBox textBoxUserId;
        private Label labelOTP;
        private TextBox textBoxOTP;
        private Label labelKey;
        private TextBox textBoxEncKey;
        private GroupBox presenceGroup;
        private TableLayoutPanel presenceLayout;
        private Label labelDevice;
        private Label labelWifiDirectDevice;
        private Label labelStatus;
        private Label labelWifiDirectStatus;
        private Label labelConnection;
        private Panel timerPanel;
        private ProgressBar authProgressBar;
        private Label labelAuthTimer;
        private GroupBox logGroup;
        private TextBox txtOutput;
        private ToolTip toolTip;
        #endregion

        public Form1()
        {
            try
            {
                // This is hooked before any control or manager exists, so UI-thread failures later
                // in setup still reach the log. The lambda reads the txtOutput field only when it
                // fires, so it uses whatever box exists at that moment.
                Application.ThreadException += (s, e) =>
                {
                    Logger.Log($"Unhandled ThreadException: {e.Exception.Message} | StackTrace: {e.Exception.StackTrace}", txtOutput);
                };

                // This covers exceptions that no handler catches on any thread. ExceptionObject is
                // not guaranteed to be an Exception, so the cast can yield null, and the ?.
                // accesses allow for that.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    Logger.Log($"Unhandled Exception: {ex?.Message} | StackTrace: {ex?.StackTrace}", null);
                };

                Logger.Log("Form1 constructor started", null);

                InitializeComponent();

                // In the Windows Forms designer, construction stops once the controls exist, so no
                // managers, timers or pipe server start.
                if (IsDesignTime())
                {
                    return;
                }

                // Initialize CancellationTokenSource early to ensure it's not null when async operations are called
                cancellationTokenSource = new CancellationTokenSource();

                Logger.Log("InitializeComponent completed", null);
                // InitializeManagers runs before InitializeUI. Manager events are therefore wired,
                // and the polling timer and pipe server are already running, before the layout is
                // configured.
                InitializeManagers();
                InitializeUI();

                // otpManager is assigned again here under closeLock, replacing the instance that
                // InitializeManagers created a moment earlier.
                lock (closeLock)
                {
                    otpManager = new OtpManager();
                }

                // Initialize Dravonix Login Task
                dravonixLoginTask = new DravonixLoginTask();

                Logger.Log("Form1 constructor completed", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"Form1 constructor error: {ex.Message} | StackTrace: {ex.StackTrace}", null);
                MessageBox.Show("Form initialization failed: " + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace, 
                               "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After the error is logged and shown, the exception is rethrown. Code creating
                // the form therefore sees the failure and never receives a partly built window.
                throw;
            }
        }

        private static bool IsDesignTime()
        {
            // LicenseManager.UsageMode reports Designtime while the form is hosted by the Windows
            // Forms designer, and Runtime otherwise.
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }

        #region Initialization Methods
        private void InitializeManagers()
        {
            try
            {
                if (IsDesignTime())
                {
                    return;
                }

                Logger.Log($"Entering {nameof(InitializeManagers)} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}", null);

                nfcManager = new NfcManager();
                // Handlers are attached right after construction. NFC OTPs go to
                // HandleOtpReceived, NFC keys go to HandleNfcKeyReceived, and text output goes to
                // the log box.
                nfcManager.OnOutput += message => Logger.Log(message, txtOutput);
                nfcManager.OnOtpReceived += HandleOtpReceived;
                nfcManager.OnKeyReceived += HandleNfcKeyReceived;

                Logger.Log("NfcManager initialized successfully", null);

                // The next line reads the mapping count, which dereferences both the returned
                // store and its Mappings. A null there throws into the catch below, which logs the
                // error and rethrows it.
                nfcCredentialStore = NfcCredentialStore.Load(null);
                Logger.Log($"NfcCredentialStore loaded: {nfcCredentialStore.Mappings.Count} mappings", null);

                otpManager = new OtpManager();
                networkHelper = new NetworkHelper();

                // Initialize WiFi Direct Manager for Phone Presence Monitoring
                wifiDirectManager = new WifiDirectManager();
                wifiDirectManager.OnOutput += message => Logger.Log($"[WiFi Direct] {message}", txtOutput);
                // OTPs that arrive over Wi‑Fi Direct use a different handler from NFC OTPs. SPAKE2
                // messages go to HandleSpake2MessageReceived.
                wifiDirectManager.OnOtpReceived += HandleWifiDirectOtpReceived;
                wifiDirectManager.OnSpake2MessageReceived += HandleSpake2MessageReceived;
                // A connection change and a newly connected device both end in
                // UpdatePresenceMonitorStatus, so either event refreshes the same presence view
                // after it is logged.
                wifiDirectManager.OnConnectionStatusChanged += (isConnected) =>
                {
                    Logger.Log($"WiFi Direct connection status changed: {(isConnected ? "Connected" : "Disconnected")}", txtOutput);
                    UpdatePresenceMonitorStatus();
                };
                wifiDirectManager.OnDeviceConnected += (deviceName) =>
                {
                    Logger.Log($"WiFi Direct device connected: {deviceName}", txtOutput);
                    UpdatePresenceMonitorStatus();
                };

                Logger.Log("WifiDirectManager initialized successfully", null);

                // 2FA Phone Authentication Polling Timer
                _2faPollingTimer = new Timer();
                // A Windows Forms timer raises Tick on the UI thread, so CheckPendingAuthAsync
                // starts there every 3000 ms. The lambda is async void, so a tick does not wait
                // for the previous check to finish; if one check runs longer than three seconds,
                // two can run at once. An exception escaping it is posted back to the UI context
                // and surfaces through Application.ThreadException.
                _2faPollingTimer.Interval = 3000; // 3 seconds
                _2faPollingTimer.Tick += async (s, e) => await CheckPendingAuthAsync();
                _2faPollingTimer.Start();
                Logger.Log("2FA polling timer started (3 second interval)", null);

                // Start Credential Provider Named Pipe Server
                _credentialProviderPipeCts = new CancellationTokenSource();
                // Task.Run puts the server loop on the thread pool, so waiting for pipe clients
                // does not block the UI thread. The token from _credentialProviderPipeCts is the
                // only stop signal handed to the loop.
                _credentialProviderPipeTask = Task.Run(() => RunCredentialProviderPipeServerAsync(_credentialProviderPipeCts.Token));
                Logger.Log("Credential Provider Named Pipe server started", txtOutput);

                Logger.Log($"{nameof(InitializeManagers)} completed", null);
            }
            catch (Exception ex)
            {
                Logger.Log($"InitializeManagers error: {ex.Message} | StackTrace: {ex.StackTrace}", null);
                throw;
            }
        }

        private void InitializeUI()
        {
            try
            {
                Logger.Log($"Entering {nameof(InitializeUI)} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}", null);
                
                // Priority 1: Check if designer controls are available
                if (mainLayout != null && mainLayout.Controls.Count > 0)
                {
                    Logger.Log("Using designer-generated UI", txtOutput);
                    ConfigureFormSettings();
                    UpdateButtonStyles();
                    if (radioButtonUpdateOn != null)
                    {
                        // Removing the handler before adding it leaves exactly one subscription,
                        // even if InitializeUI runs more than once. Removing a handler that was
                        // never added has no effect.
                        radioButtonUpdateOn.CheckedChanged -= RadioButtonUpdateOn_CheckedChanged;
                        radioButtonUpdateOn.CheckedChanged += RadioButtonUpdateOn_CheckedChanged;
                    }
                    if (radioButtonUpdateOff != null)
                    {
                        radioButtonUpdateOff.CheckedChanged -= RadioButtonUpdateOff_CheckedChanged;
                        radioButtonUpdateOff.CheckedChanged += RadioButtonUpdateOff_CheckedChanged;
                    }
                    SetInitialState();
                    // The designer branch creates authTimer only when none exists, which avoids
                    // adding a second Tick subscription. The runtime branch below creates it
                    // unconditionally.
                    if (authTimer == null)
                    {
                        authTimer = new Timer { Interval = 1000 };
                        authTimer.Tick += AuthTimer_Tick;
                    }
                    Logger.Log("UI initialized successfully (using designer UI)", txtOutput);
                    return;
                }

                // Priority 2: Fallback to runtime UI creation
                Logger.Log("Creating runtime UI", txtOutput);
                
                ConfigureFormSettings();
                var layout = CreateMainLayout();
                // The table is added to the form first. The left panel then goes in column 0 and
                // the right panel in column 1.
                Controls.Add(layout);

                // CreateLeftPanel places the existing gridPanel and buttonPanel fields rather than
                // creating them, so both must already be assigned when this branch runs.
                var leftPanel = CreateLeftPanel();
                layout.Controls.Add(leftPanel, 0, 0);

                var rightPanel = CreateRightPanel();
                layout.Controls.Add(rightPanel, 1, 0);

                SetInitialState();
                authTimer = new Timer { Interval = 1000 };
                authTimer.Tick += AuthTimer_Tick;
                Logger.Log("UI initialized successfully", txtOutput);
            }
            catch (Exception ex)
            {
                Logger.Log($"InitializeUI error: {ex.Message} | StackTrace: {ex.StackTrace}", null);
                throw;
            }
        }

        /// <summary>
        /// Each designer button that exists gets a short caption and the same 88×30 size and
        /// styling. A null button is skipped, so a layout missing some of them still works.
        /// </summary>
        private void UpdateButtonStyles()
        {
            if (buttonInitializeNfc != null)
            {
                ConfigureButton(buttonInitializeNfc, "NFC", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonGenerate != null)
            {
                ConfigureButton(buttonGenerate, "Gen OTP", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonVerify != null)
            {
                ConfigureButton(buttonVerify, "Verify", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonFetch10OTPs != null)
            {
                ConfigureButton(buttonFetch10OTPs, "10 OTPs", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonClear != null)
            {
                ConfigureButton(buttonClear, "Clear", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonConnect != null)
            {
                ConfigureButton(buttonConnect, "재접속", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonRegisterService != null)
            {
                ConfigureButton(buttonRegisterService, "Reg", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }

            if (buttonUnregisterService != null)
            {
                ConfigureButton(buttonUnregisterService, "Unreg", Color.FromArgb(0, 122, 204), new Size(88, 30));
            }
        }

        private void ConfigureFormSettings()
        {
            // The window opens at 680×500 and cannot shrink below 620×460. Its colours come from
            // the system Control palette, so they follow the user's theme.
            Size = new Size(680, 500);
            MinimumSize = new Size(620, 460);
            Text = "NordaLor";
            
            // Classic Windows 95 style background
            BackColor = SystemColors.Control;
            ForeColor = SystemColors.ControlText;
            
            Padding = new Padding(2);
        }

        private TableLayoutPanel CreateMainLayout()
        {
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = SystemColors.Control,
                Padding = new Padding(2)
            };

            // Left (65) Right (35) widths
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            // Both columns are percent-sized, so they split the available width 65 to 35. For
            // example, 600 px becomes 390 px for the left column and 210 px for the right.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            
            return mainLayout;
        }

        private Panel CreateLeftPanel()
        {
            // Grid + Controls layout (78/22)
            var leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = SystemColors.Control,
                Padding = new Padding(2),
                Margin = new Padding(0, 0, 2, 0)  // Add right margin for spacing
            };

            // Row 0: Grid (78%), Row 1: Controls (22%)
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 78F));
            // With 400 px of height, row 0 gets 312 px for the grid and row 1 gets 88 px, which
            // still fits the 30 px buttons.
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));

            // Grid area container - classic Windows 95 style
            var gridArea = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = SystemColors.Control,
                Padding = new Padding(2)
                // No border - classic style
            };

            // gridPanel is restyled in place, not created. The white background and zero margin
            // make it fill the wrapper's padded area, and GridPanel_Paint does its drawing.
            gridPanel.Dock = DockStyle.Fill;
            gridPanel.BackColor = Color.White;
            gridPanel.Margin = new Padding(0);  // No margin to fill entire panel
            gridPanel.Paint += GridPanel_Paint;

            // Clear any existing labels (no grid axis labels)
            foreach (var lbl in gridPanel.Controls.OfType<Label>().ToList())
            {
                gridPanel.Controls.Remove(lbl);
                lbl.Dispose();
            }

            gridArea.Controls.Add(gridPanel);
            leftPanel.Controls.Add(gridArea, 0, 0);  // Grid in row 0
            leftPanel.Controls.Add(buttonPanel, 0, 1);  // Controls (the designer's button panel) in row 1

            return leftPanel;
        }

        private Panel CreateRightPanel()
        {
            // Settings + Wi‑Fi Direct + Status + Timer + Log
            var rightPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = SystemColors.Control,
                Padding = new Padding(2),
                Margin = new Padding(2, 0, 0, 0)  // Add left margin for spacing
            };

            // Settings, Wi‑Fi Direct, Status, Timer, Log - different heights
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));  // Settings: 150px
            // The four fixed rows take 294 px in total, and the percent row gives the log whatever
            // height is left. On a 460 px tall panel, for example, the log gets about 166 px
            // before padding.
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));  // Wi‑Fi Direct: 100px
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));   // Status: 22px
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));   // Timer: 22px (below Status)
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));  // Log: Fill remaining

            var connectionSettingsGroup = CreateConnectionSettingsGroup();
            connectionSettingsGroup.Dock = DockStyle.Fill;
            rightPanel.Controls.Add(connectionSettingsGroup, 0, 0);

            var presenceMonitorGroup = CreatePresenceMonitorGroup();
            presenceMonitorGroup.Dock = DockStyle.Fill;
            rightPanel.Controls.Add(presenceMonitorGroup, 0, 1);

            // Status label (Connection status) - right panel long bar
            labelConnection.Dock = DockStyle.Fill;
            // labelConnection is an existing field that is restyled here, not created, so it must
            // be assigned before this method runs.
            labelConnection.TextAlign = ContentAlignment.MiddleLeft;
            labelConnection.BackColor = SystemColors.Control;
            labelConnection.ForeColor = SystemColors.ControlText;
            labelConnection.Padding = new Padding(3);
            labelConnection.BorderStyle = BorderStyle.FixedSingle;
            labelConnection.Font = new Font("Segoe UI", 8F);
            rightPanel.Controls.Add(labelConnection, 0, 2);  // Status in row 2

            // Timer panel with progress bar and label for MFA window
            Panel timerPanelRef = null;
            // This scans the new table's children for a panel named timerPanel and builds one only
            // if none is found. The progress bar and label are also created only when their fields
            // are still null, so instances the designer made are reused.
            foreach (Control c in rightPanel.Controls)
            {
                if (c is Panel p && p.Name == "timerPanel") { timerPanelRef = p; break; }
            }
            if (timerPanelRef == null)
            {
                timerPanelRef = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = SystemColors.Control,
                    Padding = new Padding(3),
                    Name = "timerPanel"
                };

                if (authProgressBar == null)
                {
                    // The range starts full at 60. This matches the 01:00 label and the one-minute
                    // authWindowDuration measured in seconds.
                    authProgressBar = new ProgressBar
                    {
                        Dock = DockStyle.Fill,
                        Minimum = 0,
                        Maximum = 60,
                        Value = 60
                    };
                }

                if (labelAuthTimer == null)
                {
                    labelAuthTimer = new Label
                    {
                        Dock = DockStyle.Right,
                        Width = 70,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = SystemColors.ControlText,
                        Text = "01:00"
                    };
                }

                timerPanelRef.Controls.Add(authProgressBar);
                timerPanelRef.Controls.Add(labelAuthTimer);

                rightPanel.Controls.Add(timerPanelRef, 0, 3);
            }

            var logGroup = CreateLogGroup();
            logGroup.Dock = DockStyle.Fill;
            rightPanel.Controls.Add(logGroup, 0, 4);  // Log fills remaining space

            return rightPanel;
        }

        private GroupBox CreatePresenceMonitorGroup()
        {
            // The group docks to fill its fixed 100 px row in the right panel.
            var group = CreateGroupBox("Wi‑Fi Direct", 100);

            var tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(3),
                BackColor = SystemColors.Control
            };

            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            for (int i = 0; i < 3; i++)
            {
                // Because of the i < 2 test, rows 0 and 1 each get 29 px for the device and status
                // lines. Row 2, which later holds the approval options panel, gets an absolute
                // height of 0.
                tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, i < 2 ? 29 : 0));
            }

            var deviceLabel = CreateLabel("Device:");
            
            if (labelWifiDirectDevice == null)
            {
                // An existing labelWifiDirectDevice is reused if one is assigned. A new one gets
                // AutoEllipsis, so a long device name is cut off with an ellipsis instead of
                // wrapping.
                labelWifiDirectDevice = new Label
                {
                    Text = "Not connected",
                    Dock = DockStyle.Fill,
                    ForeColor = SystemColors.ControlText,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    Name = "labelWifiDirectDevice"
                };
            }

            var statusLabel = CreateLabel("Status:");
            
            if (labelWifiDirectStatus == null)
            {
                // This follows the same reuse rule as the device label. Only a missing
                // labelWifiDirectStatus is created, and it starts with the text "Waiting...".
                labelWifiDirectStatus = new Label
                {
                    Text = "Waiting...",
                    Dock = DockStyle.Fill,
                    ForeColor = SystemColors.ControlText,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    Name = "labelWifiDirectStatus"
                };
            }

            tableLayout.Controls.Add(deviceLabel, 0, 0);
            tableLayout.Controls.Add(labelWifiDirectDevice, 1, 0);
            tableLayout.Controls.Add(statusLabel, 0, 1);
            tableLayout.Controls.Add(labelWifiDirectStatus, 1, 1);

            // A top-down flow that does not wrap stacks the three checkboxes vertically.
            // AutoScroll adds scrolling when they need more room than the panel has.
            var approvalOptionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = SystemColors.Control,
                Padding = new Padding(0)
            };

            var phoneNearbyOnlyCheckBox = new CheckBox
            {
                Text = "스마트폰(Cassiopeia)이 근처에 있을 때만 UAC 자동 승인",
                ForeColor = SystemColors.ControlText,
                AutoSize = true
            };

            var adminProcessOnlyCheckBox = new CheckBox
            {
                Text = "관리자 권한 프로세스(UAC 요청)에만 적용",
                ForeColor = SystemColors.ControlText,
                AutoSize = true
            };

            var systemLevelCheckBox = new CheckBox
            {
                Text = "Windows Update와 동일한 권한 수준으로 승인",
                ForeColor = SystemColors.ControlText,
                AutoSize = true
            };

            approvalOptionsPanel.Controls.Add(phoneNearbyOnlyCheckBox);
            approvalOptionsPanel.Controls.Add(adminProcessOnlyCheckBox);
            approvalOptionsPanel.Controls.Add(systemLevelCheckBox);

            tableLayout.Controls.Add(approvalOptionsPanel, 0, 2);
            // Spanning both columns lets the options use the full width, not just the 60 px label
            // column.
            tableLayout.SetColumnSpan(approvalOptionsPanel, 2);
            group.Controls.Add(tableLayout);

            return group;
        }

        private GroupBox CreateConnectionSettingsGroup()
        {
            var group = CreateGroupBox("Settings");
            
            // Use TableLayoutPanel for 2-column grid layout (label | textbox)
            var tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(10),
                BackColor = SystemColors.Control
            };
            
            // Column styles: Label column (fixed width, ensure TextBox starts together) + TextBox column (fill)
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));  // All labels have same width
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // TextBox column fills remaining space
            
            // Row styles: 5 equal rows for consistent height across windows
            for (int i = 0; i < 5; i++)
            {
                tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            }

            // Each tuple pairs a caption with an existing TextBox field. The loop index sets the
            // table row, so this order is the top-to-bottom order on screen.
            var controls = new[]
            {
                ("IP:", textBoxIP),
                ("Port:", textBoxPort),
                ("User:", textBoxUserId),
                ("OTP:", textBoxOTP),
                ("Key:", textBoxEncKey)
            };

            for (int i = 0; i < controls.Length; i++)
            {
                var (labelText, textBox) = controls[i];
                
                // Label: same size for all labels
                var label = new Label
                {
                    Text = labelText,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleRight,
                    ForeColor = SystemColors.ControlText,
                    Font = new Font("Segoe UI", 8F),
                    Margin = new Padding(0, 0, 5, 5)
                };
                tableLayout.Controls.Add(label, 0, i);
                
                // TextBox: fills column with aligned start position
                textBox.Dock = DockStyle.Fill;
                textBox.Font = new Font("Segoe UI", 9F);
                textBox.Margin = new Padding(0, 0, 0, 5);  // Bottom margin only
                textBox.BorderStyle = BorderStyle.FixedSingle;  // Classic flat border for textboxes
                textBox.BackColor = Color.White;  // Classic white background for textboxes
                textBox.ForeColor = SystemColors.ControlText;
                // The key box is capped at 10 characters and masks what is typed. The KeyPress
                // filter lets control keys such as Backspace through and drops any other
                // non-digit. It also drops a printable key once the text already holds 10
                // characters: typing 7 into a full 10-digit value is ignored, while Backspace
                // still works.
                if (textBox == textBoxEncKey)
                {
                    textBox.MaxLength = 10;
                    textBoxEncKey.UseSystemPasswordChar = true;
                    textBoxEncKey.KeyPress += (s, e) =>
                    {
                        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                        {
                            e.Handled = true;
                        }
                        if (!char.IsControl(e.KeyChar) && ((s as TextBox)?.Text?.Length >= 10))
                        {
                            e.Handled = true;
                        }
                    };
                }
                tableLayout.Controls.Add(textBox, 1, i);

                // These defaults are written every time the group is built. Port shows clientPort,
                // which is 2223; the OTP box gets no default here.
                if (textBox == textBoxIP) textBox.Text = "203.0.113.27";
                else if (textBox == textBoxPort) textBox.Text = clientPort.ToString();
                else if (textBox == textBoxUserId) textBox.Text = "testUser";
                else if (textBox == textBoxEncKey) textBox.Text = "0000000000";
            }

            group.Controls.Add(tableLayout);
            return group;
        }

        private GroupBox CreateLogGroup()
        {
            var group = CreateGroupBox("Log");
            // Clear existing text for clean design time preview
            var previewText = "";
            // txtOutput is the same field that every Logger.Log call in this form passes as its
            // target. It is moved into this group and given empty initial text.
            ConfigureTextBox(txtOutput, previewText, true, true);
            group.Controls.Add(txtOutput);
            return group;
        }

        #endregion

        #region UI Helper Methods
        /// <summary>
        /// The height is optional. When given, it sets only the initial Height, because Dock Fill
        /// lets the parent layout decide the final size.
        /// </summary>
        private GroupBox CreateGroupBox(string text, int? height = null)
        {
            var group = new GroupBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                ForeColor = SystemColors.ControlText,
                Padding = new Padding(5),
                BackColor = SystemColors.Control  // Classic Windows 95 style
            };
            if (height.HasValue)
            {
                group.Height = height.Value;
            }
            return group;
        }

        private void ConfigureButton(Button button, string text, Color color, Size size)
        {
            button.Text = text;
            button.Size = size;
            // Only a margin still equal to Padding.Empty is changed to 2 px, so a margin set by
            // the designer is kept.
            if (button.Margin == Padding.Empty)
            {
                button.Margin = new Padding(2);
            }
            button.UseVisualStyleBackColor = true;  // Use system theme colors
            button.FlatStyle = FlatStyle.Standard;  // Standard flat button - inherits from visual style
            button.Font = new Font("Segoe UI", 8, FontStyle.Regular);
            // Turning AutoSize off keeps the button at the given size, however long its caption
            // is.
            button.AutoSize = false;
        }
        #endregion
    }
}
