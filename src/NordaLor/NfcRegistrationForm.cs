using System;
using System.Drawing;
using System.Windows.Forms;

namespace NordaLor
{
    /// <summary>
    /// Windows Form for registering NFC tag UIDs with Windows credentials.
    /// Allows administrators to map NFC tags to Windows usernames and passwords.
    /// </summary>
    public class NfcRegistrationForm : Form
    {
        private NfcManager _nfcManager;
        private NfcCredentialStore _credentialStore;
        private System.Windows.Forms.Timer _scanTimer;

        // UI Controls
        private TextBox _txtNfcUid;
        private TextBox _txtUsername;
        private TextBox _txtDomain;
        private TextBox _txtPassword;
        private TextBox _txtDescription;
        private Button _btnScan;
        private Button _btnSave;
        private Button _btnDelete;
        private Button _btnRefresh;
        private ListBox _listMappings;
        private TextBox _txtLog;
        private CheckBox _chkShowPassword;

        /// <summary>
        /// Controls must exist before LoadCredentialStore and Log touch them. The store loads
        /// before the reader so the list shows even without a reader.
        /// </summary>
        public NfcRegistrationForm()
        {
            InitializeComponents();
            LoadCredentialStore();
            InitializeNfcManager();
        }

        /// <summary>
        /// Initialize all UI components.
        /// </summary>
        private void InitializeComponents()
        {
            this.Text = "NordaLor - NFC Credential Registration";
            this.Size = new Size(800, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // NFC UID Input
            Label lblNfcUid = new Label { Text = "NFC UID:", Location = new Point(20, 20), AutoSize = true };
            // Read-only; the UID is filled only by a scan or by selecting a mapping.
            _txtNfcUid = new TextBox { Location = new Point(120, 17), Size = new Size(300, 23), ReadOnly = true };
            _btnScan = new Button 
            { 
                Text = "Scan NFC", 
                Location = new Point(430, 15), 
                Size = new Size(100, 27) 
            };
            _btnScan.Click += BtnScan_Click;

            // Username Input
            Label lblUsername = new Label { Text = "Username:", Location = new Point(20, 55), AutoSize = true };
            _txtUsername = new TextBox { Location = new Point(120, 52), Size = new Size(200, 23) };

            // Domain Input
            Label lblDomain = new Label { Text = "Domain:", Location = new Point(20, 90), AutoSize = true };
            // "." is the default domain, and ClearForm restores it.
            _txtDomain = new TextBox { Location = new Point(120, 87), Size = new Size(200, 23), Text = "." };

            // Password Input
            Label lblPassword = new Label { Text = "Password:", Location = new Point(20, 125), AutoSize = true };
            _txtPassword = new TextBox 
            { 
                Location = new Point(120, 122), 
                Size = new Size(200, 23), 
                UseSystemPasswordChar = true 
            };
            _chkShowPassword = new CheckBox 
            { 
                Text = "Show", 
                Location = new Point(330, 125), 
                AutoSize = true 
            };
            _chkShowPassword.CheckedChanged += (s, e) => 
            {
                _txtPassword.UseSystemPasswordChar = !_chkShowPassword.Checked;
            };

            // Description Input
            Label lblDescription = new Label { Text = "Description:", Location = new Point(20, 160), AutoSize = true };
            _txtDescription = new TextBox { Location = new Point(120, 157), Size = new Size(410, 23) };

            // Action Buttons
            _btnSave = new Button 
            { 
                Text = "Save Mapping", 
                Location = new Point(20, 195), 
                Size = new Size(120, 30) 
            };
            _btnSave.Click += BtnSave_Click;

            _btnDelete = new Button 
            { 
                Text = "Delete Mapping", 
                Location = new Point(150, 195), 
                Size = new Size(120, 30) 
            };
            _btnDelete.Click += BtnDelete_Click;

            _btnRefresh = new Button 
            { 
                Text = "Refresh List", 
                Location = new Point(280, 195), 
                Size = new Size(120, 30) 
            };
            // Redraws from the in-memory store; it does not reread the disk.
            _btnRefresh.Click += (s, e) => LoadMappingList();

            // Mapping List
            Label lblMappings = new Label { Text = "Registered NFC Tags:", Location = new Point(20, 240), AutoSize = true };
            _listMappings = new ListBox 
            { 
                Location = new Point(20, 265), 
                Size = new Size(740, 150) 
            };
            _listMappings.SelectedIndexChanged += ListMappings_SelectedIndexChanged;

            // Log Display
            Label lblLog = new Label { Text = "Log:", Location = new Point(20, 425), AutoSize = true };
            _txtLog = new TextBox 
            { 
                Location = new Point(20, 450), 
                Size = new Size(740, 180), 
                Multiline = true, 
                ScrollBars = ScrollBars.Vertical, 
                ReadOnly = true 
            };

            // Add controls to form
            this.Controls.AddRange(new Control[] 
            { 
                lblNfcUid, _txtNfcUid, _btnScan,
                lblUsername, _txtUsername,
                lblDomain, _txtDomain,
                lblPassword, _txtPassword, _chkShowPassword,
                lblDescription, _txtDescription,
                _btnSave, _btnDelete, _btnRefresh,
                lblMappings, _listMappings,
                lblLog, _txtLog
            });
        }

        /// <summary>
        /// Initialize NFC manager and connect to reader.
        /// </summary>
        private void InitializeNfcManager()
        {
            try
            {
                _nfcManager = new NfcManager();
                // Subscribing before Initialize lets its progress and failure messages reach the
                // log.
                _nfcManager.OnOutput += OnNfcOutput;
                // Only OnKeyReceived is used: whatever text the tag returns becomes the UID shown
                // in the box.
                _nfcManager.OnKeyReceived += OnNfcKeyReceived;
                _nfcManager.Initialize();
                Log("NFC Manager initialized successfully");
            }
            catch (Exception ex)
            {
                // Initialize reports its own failures through OnOutput; this catch sees only
                // exceptions that escape it.
                Log($"Failed to initialize NFC Manager: {ex.Message}");
            }
        }

        /// <summary>
        /// Load credential store from disk.
        /// </summary>
        private void LoadCredentialStore()
        {
            try
            {
                _credentialStore = NfcCredentialStore.Load();
                LoadMappingList();
                Log($"Loaded {_credentialStore.Mappings.Count} credential mappings");
            }
            catch (Exception ex)
            {
                Log($"Failed to load credential store: {ex.Message}");
                // An empty store keeps the form usable after a failed load.
                _credentialStore = new NfcCredentialStore();
            }
        }

        /// <summary>
        /// Load and display all mappings in the list.
        /// </summary>
        private void LoadMappingList()
        {
            if (_credentialStore == null) return;

            // Adds one item per mapping in store order. The selection handler relies on list index
            // i matching Mappings[i].
            _listMappings.Items.Clear();
            foreach (var mapping in _credentialStore.Mappings)
            {
                string display = $"{mapping.NfcUid} -> {mapping.Domain}\\{mapping.Username}";
                if (!string.IsNullOrWhiteSpace(mapping.Description))
                {
                    display += $" ({mapping.Description})";
                }
                _listMappings.Items.Add(display);
            }
        }

        /// <summary>
        /// Handle list selection change to populate form fields.
        /// </summary>
        private void ListMappings_SelectedIndexChanged(object sender, EventArgs e)
        {
            // ClearForm sets the index to -1, which fires this handler; the guard returns early.
            if (_listMappings.SelectedIndex < 0 || _credentialStore == null) return;

            var mapping = _credentialStore.Mappings[_listMappings.SelectedIndex];
            _txtNfcUid.Text = mapping.NfcUid;
            _txtUsername.Text = mapping.Username;
            _txtDomain.Text = mapping.Domain;
            // A null password shows as empty, and saving an empty box stores null again.
            _txtPassword.Text = mapping.Password ?? "";
            _txtDescription.Text = mapping.Description;
        }

        /// <summary>
        /// Handle scan button click to start NFC detection.
        /// </summary>
        private void BtnScan_Click(object sender, EventArgs e)
        {
            // IsConnected is false after a failed Initialize or a failed StartCardDetection.
            if (_nfcManager == null || !_nfcManager.IsConnected)
            {
                Log("NFC Manager not connected. Please check your NFC reader.");
                return;
            }

            try
            {
                // This placeholder text is compared in the timeout handler and in save validation,
                // so all three must match exactly.
                _txtNfcUid.Text = "Waiting for NFC tag...";
                _nfcManager.StartCardDetection();
                Log("Scanning for NFC tag. Please place your tag on the reader.");

                // Set a timeout to stop scanning after 30 seconds
                _scanTimer?.Dispose(); // a scan started again: the earlier scan's timeout must not end it
                // 30000 ms is 30 seconds. A WinForms timer ticks on the UI thread, so the handler
                // can touch controls directly.
                var timer = _scanTimer = new System.Windows.Forms.Timer { Interval = 30000 };
                timer.Tick += (s, args) =>
                {
                    _nfcManager?.StopCardDetection();
                    timer.Stop();
                    timer.Dispose();
                    // Clears the box only when no tag arrived; a received value has already
                    // replaced the placeholder.
                    if (_txtNfcUid.Text == "Waiting for NFC tag...")
                    {
                        _txtNfcUid.Text = "";
                        Log("Scan timeout. No NFC tag detected.");
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                Log($"Error starting scan: {ex.Message}");
                _txtNfcUid.Text = "";
            }
        }

        /// <summary>
        /// Handle NFC key received event.
        /// </summary>
        private void OnNfcKeyReceived(string nfcData)
        {
            // Raised on the monitor's thread. Invoke blocks that thread until the UI has been
            // updated.
            if (InvokeRequired)
            {
                Invoke(new Action<string>(OnNfcKeyReceived), nfcData);
                return;
            }

            // For example, "04:a1-b2" becomes "04A1B2".
            string cleanUid = nfcData.Replace("-", "").Replace(":", "").Trim().ToUpperInvariant();
            _txtNfcUid.Text = cleanUid;
            // Detection stops after the first value arrives; the pending timeout still fires
            // later.
            _nfcManager?.StopCardDetection();
            Log($"NFC tag detected: {cleanUid}");
        }

        /// <summary>
        /// Handle save button click.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_txtNfcUid.Text) || _txtNfcUid.Text == "Waiting for NFC tag...")
                {
                    MessageBox.Show("Please scan an NFC tag first.", "Validation Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtUsername.Text))
                {
                    MessageBox.Show("Please enter a username.", "Validation Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_credentialStore == null)
                {
                    MessageBox.Show("Credential store not initialized.", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The other fields are trimmed, but the password is kept as typed. A
                // whitespace-only password is stored as null.
                var mapping = new NfcCredentialMapping
                {
                    NfcUid = _txtNfcUid.Text.Trim(),
                    Username = _txtUsername.Text.Trim(),
                    Domain = _txtDomain.Text.Trim(),
                    Password = string.IsNullOrWhiteSpace(_txtPassword.Text) ? null : _txtPassword.Text,
                    Description = _txtDescription.Text.Trim()
                };

                _credentialStore.AddMapping(mapping);
                // If Save throws, the catch below reports it, and the fields stay filled for
                // another try.
                _credentialStore.Save();
                
                LoadMappingList();
                ClearForm();
                
                Log($"Successfully saved mapping: {mapping.NfcUid} -> {mapping.Domain}\\{mapping.Username}");
                MessageBox.Show("NFC credential mapping saved successfully!", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log($"Error saving mapping: {ex.Message}");
                MessageBox.Show($"Failed to save mapping: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handle delete button click.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_txtNfcUid.Text))
                {
                    MessageBox.Show("Please select a mapping to delete.", "Validation Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_credentialStore == null)
                {
                    MessageBox.Show("Credential store not initialized.", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var result = MessageBox.Show(
                    $"Are you sure you want to delete the mapping for NFC UID: {_txtNfcUid.Text}?", 
                    "Confirm Delete", 
                    MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // Captured before ClearForm empties the box.
                    string nfcUid = _txtNfcUid.Text;
                    if (_credentialStore.RemoveMapping(nfcUid))
                    {
                        _credentialStore.Save();
                        LoadMappingList();
                        ClearForm();
                        Log($"Successfully deleted mapping for: {nfcUid}");
                        MessageBox.Show("Mapping deleted successfully!", "Success", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("Mapping not found.", "Error", 
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Error deleting mapping: {ex.Message}");
                MessageBox.Show($"Failed to delete mapping: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clear form fields.
        /// </summary>
        private void ClearForm()
        {
            _txtNfcUid.Text = "";
            _txtUsername.Text = "";
            _txtDomain.Text = ".";
            _txtPassword.Text = "";
            _txtDescription.Text = "";
            // Setting -1 fires SelectedIndexChanged, whose guard ignores it.
            _listMappings.SelectedIndex = -1;
        }

        /// <summary>
        /// Handle NFC output messages.
        /// </summary>
        private void OnNfcOutput(string message)
        {
            Log($"[NFC] {message}");
        }

        /// <summary>
        /// Log a message to the log textbox.
        /// </summary>
        private void Log(string message)
        {
            // Also reached from the monitor's thread through OnNfcOutput.
            if (InvokeRequired)
            {
                Invoke(new Action<string>(Log), message);
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            _txtLog.AppendText($"[{timestamp}] {message}\r\n");
        }

        /// <summary>
        /// Clean up resources when form is closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            
            try
            {
                if (_nfcManager != null)
                {
                    // Stopping before unhooking lets the stop message still reach the log.
                    // Messages raised during Dispose, after the unhook, go nowhere.
                    _nfcManager.StopCardDetection();
                    _nfcManager.OnOutput -= OnNfcOutput;
                    _nfcManager.OnKeyReceived -= OnNfcKeyReceived;
                    _nfcManager.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log($"Error disposing NFC Manager: {ex.Message}");
            }
        }
    }
}
