using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordaLor
{
    public sealed class DravonixLoginTask : IDisposable
    {
        private readonly ManualResetEvent opCompletedEvent;
        private readonly OtpManager otpManager;
        private readonly NfcManager nfcManager;
        private readonly NotifyIcon notifyIcon;
        private bool isRunning;
        private bool isDisposed;
        private string deviceId;
        private bool isAuthenticationEnabled;
        private readonly bool notificationsEnabled;
        private readonly CancellationTokenSource notificationCts = new CancellationTokenSource();

        public DravonixLoginTask()
        {
            try
            {
                opCompletedEvent = new ManualResetEvent(false);
                otpManager = new OtpManager();
                nfcManager = new NfcManager();
                notifyIcon = new NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Information,
                    Visible = true
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"DravonixLoginTask initialization failed: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                throw;
            }
        }

        /// <summary>
        /// A second call while running, or any call after Dispose, returns at once, so handlers are
        /// never attached twice.
        /// </summary>
        public async Task StartAsync()
        {
            if (isRunning || isDisposed) return;

            try
            {
                // Set before the first notification, because ShowNotificationAsync drops
                // everything while isRunning is false.
                isRunning = true;

                // 首先显示启动通知
                await ShowNotificationAsync("Dravonix Login Task Started", "Background task is now running");

                // 然后初始化设备（通知可能会在这里显示）
                await InitializeDeviceAsync();

                // Subscribe before detection starts so an OTP read right after StartCardDetection
                // is not lost.
                nfcManager.OnOtpReceived += HandleOtpReceived;
                nfcManager.Initialize();
                nfcManager.StartCardDetection();

                // 异步等待操作完成
                await Task.Run(() => opCompletedEvent.WaitOne());
            }
            catch (Exception ex)
            {
                await ShowNotificationAsync("Error", ex.Message);
                throw;
            }
            finally
            {
                // Runs on success, failure and release alike; when StopAsync already ran, its
                // isRunning check makes this a no-op.
                await StopAsync();
            }
        }

        private async Task<bool> CheckAuthenticationAvailabilityAsync()
        {
            try
            {
                // 始终视为可用
                return true;
            }
            catch (Exception ex)
            {
                _ = ex;
                await ShowNotificationAsync("Authentication Error",
                    "Could not verify authentication status. The application will run with limited functionality.");
                return false;
            }
        }

        private async Task InitializeDeviceAsync()
        {
            try
            {
                // 检查认证服务是否可用
                isAuthenticationEnabled = await CheckAuthenticationAvailabilityAsync();

                if (!isAuthenticationEnabled)
                {
                    return;
                }

                // 仅在认证服务可用时生成设备ID
                try
                {
                    // Example: the prefix is 14 characters plus a 36-character Guid in "D" format,
                    // giving a 50-character id.
                    deviceId = $"NordaLor_Auth_{Guid.NewGuid()}";
                    await ShowNotificationAsync("Device Initialized", "Authentication device initialized successfully.");
                }
                catch (Exception ex)
                {
                    _ = ex;
                    // isAuthenticationEnabled and deviceId are reset together, so a null deviceId
                    // always goes with disabled authentication.
                    isAuthenticationEnabled = false;
                    deviceId = null;
                    await ShowNotificationAsync("Device Error",
                        "Failed to initialize authentication device. The application will run with limited functionality.");
                }
            }
            catch (Exception ex)
            {
                isAuthenticationEnabled = false;
                deviceId = null;
                await ShowNotificationAsync("Initialization Error", $"Failed to initialize: {ex.Message}");
            }
        }

        /// <summary>
        /// async void: nothing can observe an exception thrown here, so every failure must end in
        /// the catch below.
        /// </summary>
        private async void HandleOtpReceived(string otp)
        {
            try
            {
                // OTPs that arrive after stop or dispose are dropped without being checked.
                if (string.IsNullOrEmpty(otp) || !isRunning || isDisposed) return;

                await PerformSecurityCheck(otp);
            }
            catch (Exception ex)
            {
                await ShowNotificationAsync("OTP Error", $"Failed to process OTP: {ex.Message}");
            }
        }

        private async Task PerformSecurityCheck(string otp)
        {
            try
            {
                // 验证 OTP
                if (otpManager.VerifyOtp(otp))
                {
                    await ShowNotificationAsync("Authentication Success", "OTP verified successfully");
                    return;
                }
                await ShowNotificationAsync("Authentication Failed", "Invalid OTP");
            }
            catch (Exception ex)
            {
                await ShowNotificationAsync("Security Check Error", $"Failed to verify OTP: {ex.Message}");
            }
        }

        private async Task ShowNotificationAsync(string title, string message)
        {
            try
            {
                if (!notificationsEnabled || isDisposed || !isRunning || notificationCts.IsCancellationRequested)
                    return;

                var token = notificationCts.Token;
                // If the token is already cancelled, Task.Run returns a cancelled task and the
                // await throws; the outer catch absorbs it.
                await Task.Run(() =>
                {
                    try
                    {
                        // Covers a cancel that lands between scheduling and running.
                        if (token.IsCancellationRequested) return;

                        if (!notifyIcon.Visible)
                        {
                            notifyIcon.Visible = true;
                        }

                        // 3000 ms is the requested balloon timeout.
                        notifyIcon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info);
                    }
                    catch (Exception ex)
                    {
                        _ = ex;
                        // ignored
                    }
                }, token);
            }
            catch (Exception ex)
            {
                _ = ex;
                // ignored
            }
        }

        public Task NotifyAuthResultAsync(bool success, string detail = null)
        {
            var title = success ? "Authentication Success" : "Authentication Failed";
            // A null, empty or whitespace detail falls back to the default text for the result.
            var message = string.IsNullOrWhiteSpace(detail)
                ? (success ? "OTP verified successfully" : "Invalid OTP")
                : detail;
            return ShowNotificationAsync(title, message);
        }

        public async Task StopAsync()
        {
            if (!isRunning) return;

            try
            {
                // Cleared first, so HandleOtpReceived rejects OTPs still in flight.
                isRunning = false;
                // Releases the wait in StartAsync.
                opCompletedEvent.Set();

                nfcManager.OnOtpReceived -= HandleOtpReceived;
                nfcManager.StopCardDetection();

                try
                {
                    notificationCts.Cancel();
                }
                catch { /* ignore */ }

                try
                {
                    notifyIcon.Visible = false;
                }
                catch { /* ignore */ }

                await ShowNotificationAsync("Task Stopped", "Background task has been stopped");
            }
            catch (Exception ex)
            {
                _ = ex;
                // 忽略停止任务时的错误
            }
        }

        public void Dispose()
        {
            if (isDisposed) return;

            try
            {
                // Set first so a nested or repeated Dispose returns at the guard.
                isDisposed = true;
                // The waiter is released before the handle is disposed, so StartAsync is not left
                // blocked on a disposed event.
                opCompletedEvent.Set();
                opCompletedEvent.Dispose();
                nfcManager.Dispose();
                try
                {
                    notificationCts.Cancel();
                }
                catch { /* ignore */ }

                try
                {
                    notifyIcon.Visible = false;
                }
                catch { /* ignore */ }
                notifyIcon.Dispose();
            }
            catch (Exception ex)
            {
                _ = ex;
                // 忽略释放资源时的错误
            }
        }
    }
}
