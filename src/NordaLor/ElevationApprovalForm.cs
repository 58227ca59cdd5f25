/*
 * A Windows Forms dialog lets a user pick an executable and optional arguments, asks a background
 * service over IPC for a time-limited ticket for that target, and then starts a broker executable,
 * passing it the ticket, path and arguments. A three-second timer polls the service status while
 * the form is open and rewrites the top label. The run button starts disabled and is enabled only
 * after a ticket request returns a non-empty ticket id, so a ticket request must come before
 * running. The broker reads the ticket id back from the read-only ticket box.
 */
using System.Diagnostics;
using System.Text;

namespace NordaLor;

/// <summary>
/// GUI approval + elevated execution: issue a time-bound ticket via BravaTro, then launch DravonixElevationBroker with runas.
/// </summary>
public sealed class ElevationApprovalForm : Form
{
    private readonly Label _statusLabel;
    private readonly TextBox _pathBox;
    private readonly TextBox _argsBox;
    private readonly TextBox _ticketBox;
    private readonly Button _browseBtn;
    private readonly Button _requestTicketBtn;
    private readonly Button _runBrokerBtn;
    /// <summary>
    /// A WinForms timer ticks on the UI thread; it is started on Load and stopped on FormClosed, so
    /// polling does not run before the window is shown or after it closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer;

    public ElevationApprovalForm()
    {
        Text = "Dravonix Elevation Approval";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 420);
        MinimumSize = new Size(520, 360);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(12)
        };
        // Rows from top to bottom: status text (120 px), path row, arguments, buttons, ticket id,
        // then the help label, which takes the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = new Font("Segoe UI", 9F),
            Text = "Loading service status..."
        };

        var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        _pathBox = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "Executable to run elevated (e.g. setup.exe)" };
        _browseBtn = new Button { Text = "Browse...", Dock = DockStyle.Fill };
        _browseBtn.Click += (_, _) => Browse();
        pathRow.Controls.Add(_pathBox, 0, 0);
        pathRow.Controls.Add(_browseBtn, 1, 0);

        _argsBox = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "Optional command-line arguments" };

        var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        _requestTicketBtn = new Button { Text = "Request ticket", AutoSize = true };
        _requestTicketBtn.Click += async (_, _) => await RequestTicketAsync();
        // Stays disabled until RequestTicketAsync receives a non-empty ticket id.
        _runBrokerBtn = new Button { Text = "Run elevated (broker)", AutoSize = true, Enabled = false };
        _runBrokerBtn.Click += (_, _) => RunBroker();
        buttonRow.Controls.Add(_requestTicketBtn);
        buttonRow.Controls.Add(_runBrokerBtn);

        _ticketBox = new TextBox { Dock = DockStyle.Fill };
        // Read-only, so the user cannot type a ticket id; only a ticket returned by the service
        // lands here.
        _ticketBox.ReadOnly = true;
        _ticketBox.PlaceholderText = "Ticket id appears after Request";

        layout.Controls.Add(_statusLabel, 0, 0);
        layout.Controls.Add(pathRow, 0, 1);
        layout.Controls.Add(_argsBox, 0, 2);
        layout.Controls.Add(buttonRow, 0, 3);
        layout.Controls.Add(_ticketBox, 0, 4);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "1) Choose target under allowed paths (see C:\\Dravonix\\config.json ElevationAllowedPathPrefixes). 2) Request ticket. 3) Run elevated — one UAC prompt for the broker.",
            Font = new Font("Segoe UI", 8.25F)
        }, 0, 5);

        Controls.Add(layout);

        _refreshTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        // Each tick starts a new refresh without waiting for the previous one, so slow IPC calls
        // can overlap and whichever finishes last sets the label.
        _refreshTimer.Tick += async (_, _) => await RefreshStatusAsync();
        Load += (_, _) =>
        {
            _refreshTimer.Start();
            // Runs one refresh immediately so the label fills on load instead of after the first
            // 3000 ms tick; the task is discarded, and RefreshStatusAsync catches its own errors.
            _ = RefreshStatusAsync();
        };
        FormClosed += (_, _) => _refreshTimer.Stop();
    }

    /// <summary>
    /// Only fills the path box when the dialog returns OK; cancelling leaves the previous value
    /// untouched.
    /// </summary>
    private void Browse()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _pathBox.Text = dlg.FileName;
        }
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var st = await ServiceIpcClient.GetServiceStatusAsync();
            // A null reply and any status other than "ok" are both reported as the service being
            // unreachable.
            if (st is null || st.Status != "ok")
            {
                SetStatus("BravaTro: not reachable. Start the Windows service (sc query BravaTro) or run BravaTro.exe, then retry. Named pipe: NordaLorGuiPipe. Log: C:\\Dravonix\\Logs\\BravaTro.log");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("BravaTro: OK");
            sb.AppendLine($"Wi‑Fi Direct connected: {(st.WifiConnected ? "yes" : "no")}");
            // The port suffix appears only when the policy is on; for example, policy on with port
            // 5000 gives "on (ESP TCP port 5000)", while policy off gives just "off".
            sb.AppendLine($"ESP-only DEVICE_PROOF policy: {(st.RequireEspTcpPortForDeviceProof ? "on" : "off")}{(st.RequireEspTcpPortForDeviceProof ? $" (ESP TCP port {st.EspDeviceAuthTcpPort})" : "")}");
            sb.AppendLine($"DEVICE_PROOF TCP listener: {(st.EspDeviceAuthTcpListenerEnabled ? "on" : "off")} (port {st.EspDeviceAuthTcpPort})");
            sb.AppendLine($"Last DEVICE_PROOF (ESP): {(st.LastDeviceProofUtc.HasValue ? st.LastDeviceProofUtc.Value.ToString("u") + " UTC" : "(none recorded)")}");
            sb.AppendLine($"Ticket requires recent proof: {(st.ElevationTicketRequireRecentDeviceProof ? "yes" : "no")} | proof max age {st.ElevationTicketDeviceProofMaxAgeMinutes} min | ticket TTL {st.ElevationTicketTtlSeconds}s");
            // TrimEnd drops the trailing newline that the last AppendLine leaves.
            SetStatus(sb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            // Any exception, including IPC failures, is shown in the label rather than escaping
            // the timer's async handler.
            SetStatus("Status error: " + ex.Message);
        }
    }

    private void SetStatus(string text)
    {
        // BeginInvoke queues the update onto the UI thread without blocking the caller, for calls
        // that arrive from another thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => _statusLabel.Text = text));
            return;
        }

        _statusLabel.Text = text;
    }

    private async Task RequestTicketAsync()
    {
        var target = _pathBox.Text.Trim();
        if (string.IsNullOrEmpty(target))
        {
            MessageBox.Show(this, "Select a target executable first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled during the request so a second click cannot start a parallel one;
        // the finally block re-enables it on every exit path, including early returns and
        // exceptions.
        _requestTicketBtn.Enabled = false;
        try
        {
            var r = await ServiceIpcClient.RequestElevationTicketAsync(target, _argsBox.Text ?? "");
            if (r is null)
            {
                MessageBox.Show(this, "No response from BravaTro.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (r.Status != "ok")
            {
                MessageBox.Show(this, r.Message ?? "Ticket request failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A ticket id is only written on success; after a failed request the previous ticket
            // id and the run button's state stay as they were.
            _ticketBox.Text = r.TicketId ?? "";
            _runBrokerBtn.Enabled = !string.IsNullOrEmpty(r.TicketId);
            MessageBox.Show(this, "Ticket issued. Expires (UTC): " + (r.ExpiresUtc?.ToString("u") ?? "?"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            _requestTicketBtn.Enabled = true;
        }
    }

    private void RunBroker()
    {
        // The path and arguments are read from the boxes again here, so the broker receives
        // whatever they hold at click time, together with the ticket.
        var ticket = _ticketBox.Text.Trim();
        var path = _pathBox.Text.Trim();
        if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(path))
        {
            MessageBox.Show(this, "Request a ticket first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var broker = ResolveBrokerPath();
        // The existence check is repeated here and also covers a null result from
        // ResolveBrokerPath.
        if (string.IsNullOrEmpty(broker) || !System.IO.File.Exists(broker))
        {
            MessageBox.Show(this, "DravonixElevationBroker.exe not found next to this app or under C:\\Dravonix.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            // The runas verb needs UseShellExecute set to true; it makes Windows show the UAC
            // prompt before the broker starts.
            var psi = new ProcessStartInfo
            {
                FileName = broker,
                UseShellExecute = true,
                Verb = "runas"
            };
            // ArgumentList quotes each entry separately, so a path containing spaces, and the
            // whole extra-arguments string, each reach the broker as a single argument.
            psi.ArgumentList.Add("--ticket");
            psi.ArgumentList.Add(ticket);
            psi.ArgumentList.Add("--path");
            psi.ArgumentList.Add(path);
            var extra = _argsBox.Text ?? "";
            // The --args pair is omitted entirely when the arguments box is empty.
            if (!string.IsNullOrEmpty(extra))
            {
                psi.ArgumentList.Add("--args");
                psi.ArgumentList.Add(extra);
            }

            // The started process is neither awaited nor kept. If the user declines the UAC
            // prompt, Process.Start throws a Win32Exception, which the catch below reports.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not start broker: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Looks next to the running application first, then in the fixed install folder, and returns
    /// null if neither file exists.
    /// </summary>
    private static string? ResolveBrokerPath()
    {
        // Path.Combine adds a separator itself, so trimming the trailing one does not change the
        // combined result.
        var baseDir = AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var sameDir = System.IO.Path.Combine(baseDir, "DravonixElevationBroker.exe");
        if (System.IO.File.Exists(sameDir))
        {
            return sameDir;
        }

        const string installDefault = @"C:\Dravonix\DravonixElevationBroker.exe";
        return System.IO.File.Exists(installDefault) ? installDefault : null;
    }
}
