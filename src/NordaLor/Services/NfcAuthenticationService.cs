/*
 * Connects the NFC reader to the credential store: Initialize loads the store and builds a fresh
 * NfcManager, Start begins card detection, and each value the manager raises through OnKeyReceived
 * is looked up as a mapping key. A match writes an audit line and raises OnAuthenticationReady
 * with account name, domain and password; no match is logged and audited as a failure. Initialize,
 * Start and Stop share one lock and the _isRunning flag, so Start does nothing before Initialize
 * and Stop lets Initialize run again. Mappings can also be added or removed, and each change is
 * saved at once.
 */
using System;

namespace NordaLor
{
    public class NfcAuthenticationService : IDisposable
    {
        /// <summary>
        /// Guards Initialize, Start and Stop; the NFC callback and the mapping edits do not take
        /// it.
        /// </summary>
        private readonly object _lockObj = new object();
        private NfcManager _nfcManager;
        private NfcCredentialStore _credentialStore;
        /// <summary>
        /// True from a finished Initialize until Stop, even when no reader was found.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;

        public event Action<string> OnLog;
        /// <summary>
        /// The username argument already includes the domain prefix unless the domain is "." or
        /// blank.
        /// </summary>
        public event Action<string, string, string> OnAuthenticationReady; // username, domain, password

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Returns early if already running. Only OnOutput and OnKeyReceived are hooked, so
        /// OnOtpReceived is not used by this service. A missing reader is only a warning: the
        /// service still counts as running, and Start will then refuse to detect.
        /// </summary>
        public void Initialize(string configPath = null)
        {
            lock (_lockObj)
            {
                if (_isRunning)
                {
                    Log("NFC Authentication Service already running");
                    return;
                }

                try
                {
                    Log("Initializing NFC Authentication Service...");

                    // Load credential store
                    _credentialStore = NfcCredentialStore.Load(configPath);
                    Log($"Loaded {_credentialStore.Mappings.Count} NFC credential mappings");

                    // Initialize NFC manager with existing implementation
                    _nfcManager?.Dispose(); // initialized again after Stop: the previous reader goes
                    _nfcManager = new NfcManager();
                    _nfcManager.OnOutput += OnNfcOutput;
                    _nfcManager.OnKeyReceived += OnNfcKeyReceived;
                    _nfcManager.Initialize();

                    if (!_nfcManager.IsConnected)
                    {
                        Log("Warning: NFC reader not connected. Service will retry on card detection.");
                    }

                    _isRunning = true;
                    Log("NFC Authentication Service initialized successfully");
                }
                catch (Exception ex)
                {
                    Log($"Failed to initialize NFC Authentication Service: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts detection only when Initialize found a reader; otherwise it logs and returns.
        /// </summary>
        public void Start()
        {
            lock (_lockObj)
            {
                if (!_isRunning)
                {
                    Log("NFC Authentication Service not initialized");
                    return;
                }

                if (_nfcManager != null && _nfcManager.IsConnected)
                {
                    _nfcManager.StartCardDetection();
                    Log("NFC card detection started");
                }
                else
                {
                    Log("Cannot start card detection: NFC reader not connected");
                }
            }
        }

        /// <summary>
        /// Clearing _isRunning lets a later Initialize reload the store and rebuild the reader.
        /// </summary>
        public void Stop()
        {
            lock (_lockObj)
            {
                if (_nfcManager != null && _nfcManager.IsConnected)
                {
                    _nfcManager.StopCardDetection();
                    Log("NFC card detection stopped");
                }
                _isRunning = false;
            }
        }

        private void OnNfcOutput(string message)
        {
            Log($"[NFC] {message}");
        }

        /// <summary>
        /// Runs from NfcManager's card handling for every decoded tag value, not only valid OTPs.
        /// Errors are logged and never thrown back to the manager.
        /// </summary>
        private void OnNfcKeyReceived(string nfcData)
        {
            try
            {
                // Logs at most the first ten characters; for null input the null-conditional skips
                // Substring entirely.
                Log($"NFC data received: {nfcData?.Substring(0, Math.Min(10, nfcData?.Length ?? 0))}...");

                if (string.IsNullOrWhiteSpace(nfcData))
                {
                    Log("Empty NFC data received");
                    return;
                }

                if (_credentialStore == null)
                {
                    Log("Credential store not initialized");
                    return;
                }

                // Normalize UID (remove dashes/colons)
                string normalizedUid = nfcData.Replace("-", "").Replace(":", "").Trim();

                // Find credential mapping for this NFC UID
                var mapping = _credentialStore.FindByNfcUid(normalizedUid);
                if (mapping != null)
                {
                    Log($"Found mapping for NFC UID: {normalizedUid} -> {mapping.Domain}\\{mapping.Username}");

                    // Get password from mapping
                    string password = mapping.Password ?? "";

                    // Log successful authentication
                    _credentialStore.LogAuthentication(normalizedUid, mapping.Username, true,
                        "Authentication triggered");

                    // Format username for Windows login
                    string fullUsername = string.IsNullOrWhiteSpace(mapping.Domain) || mapping.Domain == "."
                        ? mapping.Username
                        : $"{mapping.Domain}\\{mapping.Username}";

                    // Trigger authentication with real credentials
                    OnAuthenticationReady?.Invoke(fullUsername, mapping.Domain ?? ".", password);

                    Log($"Authentication ready for user: {fullUsername}");
                }
                else
                {
                    Log($"No credential mapping found for NFC UID: {normalizedUid}");

                    // Log failed attempt
                    _credentialStore.LogAuthentication(normalizedUid, "Unknown", false,
                        "No mapping found");
                }
            }
            catch (Exception ex)
            {
                Log($"Error processing NFC data: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null before Initialize; otherwise it returns the live instance, so edits through
        /// it affect lookups at once.
        /// </summary>
        public NfcCredentialStore GetCredentialStore()
        {
            return _credentialStore;
        }

        /// <summary>
        /// Returns false instead of throwing. If Save fails, for example because the file could not
        /// be read at load, the mapping still stays in memory and matches cards until a later
        /// Initialize reloads the file.
        /// </summary>
        public bool AddNfcMapping(string nfcUid, string username, string domain,
            string password = null, string description = null)
        {
            try
            {
                if (_credentialStore == null)
                {
                    Log("Credential store not initialized");
                    return false;
                }

                var mapping = new NfcCredentialMapping
                {
                    NfcUid = nfcUid,
                    Username = username,
                    Domain = domain,
                    Password = password,
                    Description = description ?? $"Added on {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
                };

                _credentialStore.AddMapping(mapping);
                _credentialStore.Save();
                Log($"Added NFC mapping: {nfcUid} -> {domain}\\{username}");
                return true;
            }
            catch (Exception ex)
            {
                Log($"Failed to add NFC mapping: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// As with adding, the removal stays in memory even if Save fails and false is returned.
        /// </summary>
        public bool RemoveNfcMapping(string nfcUid)
        {
            try
            {
                if (_credentialStore == null)
                {
                    Log("Credential store not initialized");
                    return false;
                }

                if (_credentialStore.RemoveMapping(nfcUid))
                {
                    _credentialStore.Save();
                    Log($"Removed NFC mapping: {nfcUid}");
                    return true;
                }
                else
                {
                    Log($"NFC mapping not found: {nfcUid}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to remove NFC mapping: {ex.Message}");
                return false;
            }
        }

        private void Log(string message)
        {
            OnLog?.Invoke($"[NfcAuthService] {message}");
        }

        /// <summary>
        /// Stops detection, detaches handlers and disposes the manager. _isDisposed is set only
        /// when all of this succeeds, so a failed dispose can be tried again. The final log still
        /// reaches OnLog because only the manager's events are detached.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            try
            {
                Stop();

                if (_nfcManager != null)
                {
                    _nfcManager.OnOutput -= OnNfcOutput;
                    _nfcManager.OnKeyReceived -= OnNfcKeyReceived;
                    _nfcManager.Dispose();
                }

                _isDisposed = true;
                Log("NFC Authentication Service disposed");
            }
            catch (Exception ex)
            {
                Log($"Error disposing NFC Authentication Service: {ex.Message}");
            }
        }
    }
}
