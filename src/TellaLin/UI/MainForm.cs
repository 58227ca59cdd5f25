/*
 * Builds the security dashboard window and keeps it supplied from the service clients.
 * Construction lays out four panels, subscribes to the security client's events and starts three
 * background activities: a retrying connect, a delayed first load, and a 2-second UI timer that
 * requests status and the process list and rereads the log file. Replies arrive on the client's
 * receive thread, and each handler re-enters itself on the UI thread before touching controls. A
 * threat reported as blocked raises a modal Yes/No prompt, and the answer goes back to the service
 * as a block or allow command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using TellaLin.Models;
using TellaLin.Services;

namespace TellaLin;

public class MainForm : Form
{
    private SecurityServiceClient? _securityClient;
    private DravonixServiceClient? _dravonixClient;
    private System.Windows.Forms.Timer? _updateTimer;
    private ListView? _threatListView;
    private ListView? _processListView;
    private Label? _statusLabel;
    private TextBox? _logTextBox;
    private System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Newest first and capped at 100 entries by OnThreatDetected, of which only the first 50 are
    /// shown; it is read and changed only on the UI thread.
    /// </summary>
    private List<ThreatEvent> _recentThreats = new();

    /// <summary>
    /// InitializeComponent sets base form properties first; InitializeComponents then builds the
    /// list views and labels before creating the clients, so the controls exist by the time any
    /// reply arrives.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        this.Text = "Dravonix Security Dashboard";
        this.Size = new Size(1200, 800);
        this.StartPosition = FormStartPosition.CenterScreen;

        // 메인 레이아웃
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        // Two columns split 60/40 and two rows 50/50: threats and processes on top, status and log
        // below.
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        // 위협 모니터링 패널
        var threatPanel = CreateThreatMonitorPanel();
        mainLayout.Controls.Add(threatPanel, 0, 0);

        // 프로세스 목록 패널
        var processPanel = CreateProcessListPanel();
        mainLayout.Controls.Add(processPanel, 1, 0);

        // 보안 상태 패널
        var statusPanel = CreateSecurityStatusPanel();
        mainLayout.Controls.Add(statusPanel, 0, 1);

        // 로그 패널
        var logPanel = CreateLogViewerPanel();
        mainLayout.Controls.Add(logPanel, 1, 1);

        this.Controls.Add(mainLayout);

        // 서비스 클라이언트 초기화
        _securityClient = new SecurityServiceClient();
        // Handlers are attached before any connect starts, so no early message arrives without a
        // subscriber.
        _securityClient.ThreatDetected += OnThreatDetected;
        _securityClient.StatusUpdated += OnStatusUpdated;
        _securityClient.ProtectedProcessesReceived += OnProtectedProcessesReceived;
        
        // 백그라운드에서 연결 시도 (재시도 로직 포함)
        _ = Task.Run(async () =>
        {
            // 최대 5번 재시도 (앱 시작 시 서비스가 아직 시작 중일 수 있음)
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Each attempt can take up to the client's 5-second connect timeout plus the
                    // 500 ms pause and, after a failure, 2 seconds more, so five failed attempts
                    // take roughly 5 × 5.5 + 4 × 2 = 35.5 seconds before the loop gives up.
                    await _securityClient.ConnectAsync();
                    await Task.Delay(500); // 연결 확인 대기
                    
                    // 연결 성공 확인
                    if (_securityClient.IsConnected())
                    {
                        // IsConnected, not ConnectAsync, tells whether the attempt worked, because
                        // ConnectAsync swallows its own failures.
                        break; // 연결 성공 시 중단
                    }
                }
                catch (Exception)
                {
                    // 연결 실패 시 조용히 무시 (UI는 이미 표시됨)
                }
                
                // 연결 실패 시 지연 후 재시도
                if (i < 4) // 마지막 시도가 아니면
                {
                    // There is no delay after the fifth attempt; after that, the timer's requests
                    // keep retrying through the client's reconnect-on-send.
                    await Task.Delay(2000); // 2초 후 재시도
                }
            }
        });

        // The second client gets a single connect attempt with no retry, and its outcome is not
        // observed.
        _dravonixClient = new DravonixServiceClient();
        _ = _dravonixClient.ConnectAsync();

        // 초기 데이터 로드
        _ = Task.Run(async () =>
        {
            // The 3-second delay gives the connect loop time before the first request; Invoke runs
            // LoadInitialData on the UI thread because it touches the log text box.
            await Task.Delay(3000); // 서비스 초기화 대기
            Invoke(new Action(LoadInitialData));
        });

        // 주기적 업데이트 타이머
        _updateTimer = new System.Windows.Forms.Timer();
        // A WinForms timer ticks on the UI thread, so UpdateTimer_Tick can touch controls
        // directly; it keeps ticking while a modal threat prompt is open.
        _updateTimer.Interval = 2000; // 2초마다
        _updateTimer.Tick += UpdateTimer_Tick;
        _updateTimer.Start();
    }

    /// <summary>
    /// Builds the threat list with six columns, which UpdateThreatList fills in the same order:
    /// time, type, severity, process, description, blocked.
    /// </summary>
    private Panel CreateThreatMonitorPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        
        var title = new Label
        {
            Text = "실시간 위협 모니터",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };

        _threatListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true
        };
        _threatListView.Columns.Add("시간", 150);
        _threatListView.Columns.Add("유형", 120);
        _threatListView.Columns.Add("심각도", 80);
        _threatListView.Columns.Add("프로세스", 150);
        _threatListView.Columns.Add("설명", 300);
        _threatListView.Columns.Add("차단", 60);

        // The fill control is added before the top-docked title so the title takes its 30-pixel
        // strip and the list fills the rest; the other panels use the same order.
        panel.Controls.Add(_threatListView);
        panel.Controls.Add(title);
        return panel;
    }

    /// <summary>
    /// Five columns; the empty-list placeholder in OnProtectedProcessesReceived also adds five
    /// cells to match.
    /// </summary>
    private Panel CreateProcessListPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        
        var title = new Label
        {
            Text = "보호 중인 프로세스",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };

        _processListView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true
        };
        _processListView.Columns.Add("PID", 60);
        _processListView.Columns.Add("프로세스명", 150);
        _processListView.Columns.Add("상태", 80);
        _processListView.Columns.Add("서명", 80);
        _processListView.Columns.Add("경로", 300);

        panel.Controls.Add(_processListView);
        panel.Controls.Add(title);
        return panel;
    }

    private Panel CreateSecurityStatusPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        
        var title = new Label
        {
            Text = "보안 상태",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };

        // Shows the orange connecting text until the first status reply replaces it, and keeps it
        // if no status ever arrives.
        _statusLabel = new Label
        {
            Text = "연결 중...",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.Orange
        };

        panel.Controls.Add(_statusLabel);
        panel.Controls.Add(title);
        return panel;
    }

    private Panel CreateLogViewerPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        
        var title = new Label
        {
            Text = "보안 로그",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };

        // Read-only, and its whole text is replaced by LoadLogFile on every refresh.
        _logTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9)
        };

        panel.Controls.Add(_logTextBox);
        panel.Controls.Add(title);
        return panel;
    }

    /// <summary>
    /// BeginInvoke queues the call on the UI thread without blocking the receive loop, whereas the
    /// other handlers use Invoke and wait.
    /// </summary>
    private void OnThreatDetected(object? sender, ThreatEvent threat)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => OnThreatDetected(sender, threat)));
            return;
        }

        // 최근 위협 목록에 추가
        _recentThreats.Insert(0, threat);
        // Inserting at index 0 keeps the newest first; when a 101st entry arrives, index 100 holds
        // the oldest and is removed, so the list never exceeds 100.
        if (_recentThreats.Count > 100)
        {
            _recentThreats.RemoveAt(100);
        }

        UpdateThreatList();

        // 차단된 위협이면 사용자 확인 창 표시
        if (threat.Blocked)
        {
            // Only threats the service reports as blocked prompt the user.
            ShowThreatConfirmationDialog(threat);
        }
    }

    /// <summary>
    /// MessageBox.Show is modal and blocks the UI thread until answered; No is the default button,
    /// so pressing Enter keeps the process. The answer is sent from a background task so the UI
    /// thread does not wait on the pipe.
    /// </summary>
    private void ShowThreatConfirmationDialog(ThreatEvent threat)
    {
        var message = $"⚠️ 보안 위협이 탐지되었습니다!\n\n" +
                     $"프로세스: {threat.ProcessName} (PID: {threat.ProcessId})\n" +
                     $"위협 유형: {threat.Type}\n" +
                     $"심각도: {threat.Severity}\n" +
                     $"설명: {threat.Description}\n" +
                     $"상세: {threat.Details}\n\n" +
                     $"이 프로세스를 종료하시겠습니까?";

        var result = MessageBox.Show(
            message,
            "보안 위협 탐지",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2
        );

        // 사용자 선택을 서비스에 전달
        _ = Task.Run(async () =>
        {
            try
            {
                // Yes sends BlockThreat and No sends AllowThreat for the same PID.
                if (result == DialogResult.Yes)
                {
                    // 프로세스 종료
                    await (_securityClient?.SendThreatResponseAsync(threat.ProcessId, true) ?? Task.CompletedTask);
                }
                else
                {
                    // 프로세스 유지 (화이트리스트에 추가)
                    await (_securityClient?.SendThreatResponseAsync(threat.ProcessId, false) ?? Task.CompletedTask);
                }
            }
            catch (Exception)
            {
                // 오류 무시
            }
        });
    }

    /// <summary>
    /// Rebuilds the whole list from _recentThreats each time, showing at most the 50 newest. The
    /// InvokeRequired branch re-enters on the UI thread, although the callers here already run
    /// there.
    /// </summary>
    private void UpdateThreatList()
    {
        if (_threatListView == null) return;
        if (InvokeRequired)
        {
            Invoke(new Action(() =>
            {
                UpdateThreatList();
            }));
            return;
        }

        _threatListView.Items.Clear();
        foreach (var threat in _recentThreats.Take(50))
        {
            // Only the time of day is shown, so entries from different days look alike.
            var item = new ListViewItem(threat.Timestamp.ToString("HH:mm:ss"));
            item.SubItems.Add(threat.Type.ToString());
            item.SubItems.Add(threat.Severity.ToString());
            item.SubItems.Add($"{threat.ProcessName} ({threat.ProcessId})");
            item.SubItems.Add(threat.Description);
            item.SubItems.Add(threat.Blocked ? "예" : "아니오");
            
            // 심각도에 따라 색상 변경
            item.ForeColor = threat.Severity switch
            {
                ThreatSeverity.Critical => Color.Red,
                ThreatSeverity.High => Color.Orange,
                ThreatSeverity.Medium => Color.DarkOrange,
                _ => Color.Black
            };
            
            // Low and any value not listed stay black.
            _threatListView.Items.Add(item);
        }
    }

    /// <summary>
    /// Uses Invoke, which blocks the receive loop until the label is updated. The label turns green
    /// only when Status is exactly Active; Unknown, any other text or different casing shows
    /// orange.
    /// </summary>
    private void OnStatusUpdated(object? sender, SecurityStatus status)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => OnStatusUpdated(sender, status)));
            return;
        }
        
        if (_statusLabel != null)
        {
            _statusLabel.Text = $"상태: {status.Status}\n" +
                               $"보호 프로세스: {status.ProtectedProcesses}\n" +
                               $"차단된 위협: {status.ThreatsBlocked}\n" +
                               $"보안 레벨: {status.SecurityLevel}";
            _statusLabel.ForeColor = status.Status == "Active" ? Color.Green : Color.Orange;
        }
    }

    /// <summary>
    /// Runs once on the UI thread after the startup delay; the process list itself arrives later
    /// through ProtectedProcessesReceived.
    /// </summary>
    private void LoadInitialData()
    {
        LoadLogFile();
        UpdateProcessList();
    }
    
    /// <summary>
    /// Rereads the whole file on every call, once per 2-second tick, and shows only its last 100
    /// lines, then moves the caret to the end so the newest line is visible. A missing file leaves
    /// the previous text in place, and a read error is ignored.
    /// </summary>
    private void LoadLogFile()
    {
        try
        {
            var logPath = @"C:\Dravonix\Logs\RalteBex.log";
            if (File.Exists(logPath))
            {
                var logLines = File.ReadAllLines(logPath);
                var recentLogs = logLines.TakeLast(100).ToList();
                
                if (_logTextBox != null)
                {
                    _logTextBox.Text = string.Join(Environment.NewLine, recentLogs);
                    _logTextBox.SelectionStart = _logTextBox.Text.Length;
                    _logTextBox.ScrollToCaret();
                }
            }
        }
        catch
        {
            // 로그 파일 읽기 실패 시 무시
        }
    }

    /// <summary>
    /// Re-enters on the UI thread through Invoke before touching the list view. Rows are sorted by
    /// process name, and an empty or null list shows one placeholder row instead.
    /// </summary>
    private void OnProtectedProcessesReceived(object? sender, List<ProcessInfo> processes)
    {
        if (InvokeRequired)
        {
            var processesCopy = processes; // 클로저 캡처 문제 방지
            Invoke(new Action(() => OnProtectedProcessesReceived(sender, processesCopy)));
            return;
        }

        if (_processListView == null) return;

        try
        {
            _processListView.Items.Clear();
            
            // 프로세스 리스트가 비어있으면 빈 메시지 표시
            if (processes == null || processes.Count == 0)
            {
                var emptyItem = new ListViewItem("-");
                emptyItem.SubItems.Add("보호 중인 프로세스 없음");
                emptyItem.SubItems.Add("-");
                emptyItem.SubItems.Add("-");
                emptyItem.SubItems.Add("-");
                _processListView.Items.Add(emptyItem);
                return;
            }
            
            // 프로세스 리스트 표시
            foreach (var process in processes.OrderBy(p => p.ProcessName))
            {
                // A failure on one process skips only that row.
                try
                {
                    var item = new ListViewItem(process.ProcessId.ToString());
                    item.SubItems.Add(process.ProcessName);
                    item.SubItems.Add("보호 중");
                    item.SubItems.Add(process.IsSigned ? "서명됨" : "미서명");
                    var displayPath = process.ImagePath ?? string.Empty;
                    // Paths over 50 characters keep their last 47 behind an ellipsis, giving
                    // exactly 50; a 60-character path loses its first 13 characters.
                    if (displayPath.Length > 50)
                    {
                        displayPath = "..." + displayPath.Substring(displayPath.Length - 47);
                    }
                    item.SubItems.Add(displayPath);
                    _processListView.Items.Add(item);
                }
                catch (Exception)
                {
                    // 개별 항목 처리 실패 시 건너뜀
                    continue;
                }
            }
        }
        catch (Exception)
        {
            // 목록 갱신 실패 시 무시
        }
    }

    /// <summary>
    /// Only sends the request and does not wait; the list is redrawn when the reply raises
    /// ProtectedProcessesReceived.
    /// </summary>
    private void UpdateProcessList()
    {
        try
        {
            // 직접 서비스에서 보호 중인 프로세스를 가져옴
            var securityClient = _securityClient;
            if (securityClient != null)
            {
                _ = securityClient.RequestProtectedProcessesAsync();
            }
        }
        catch (Exception)
        {
            // 프로세스 목록 업데이트 실패 시 조용히 무시
        }
    }

    /// <summary>
    /// Each tick sends two requests and rereads the log; if the pipe is down, each request makes
    /// its own reconnect attempt.
    /// </summary>
    private void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        // 상태 업데이트 요청
        var securityClient = _securityClient;
        if (securityClient != null)
        {
            _ = securityClient.RequestStatusAsync();
        }
        
        // 프로세스 목록 업데이트 (항상 직접)
        UpdateProcessList();
        
        // 로그 파일 새로고침
        LoadLogFile();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The timer is stopped before the clients are disposed so no later tick sends requests
        // through a disposed client.
        _updateTimer?.Stop();
        _updateTimer?.Dispose();
        _securityClient?.Dispose();
        _dravonixClient?.Dispose();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the base size and title; InitializeComponents sets both again afterwards.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1200, 800);
        Name = "MainForm";
        Text = "Dravonix Security Dashboard";
        ResumeLayout(false);
    }
}
