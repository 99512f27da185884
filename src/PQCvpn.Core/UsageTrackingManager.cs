/*
 * Tracks a VPN session's byte and time use against the daily allowance the server reports, and
 * asks the host to disconnect when either runs out. The server's remaining figures come from
 * FetchCurrentUsageAsync, and callers feed cumulative session byte counts through
 * UpdateSessionBytes. Local remaining values are the server figures minus whatever the session
 * used since the last sync. StartSession must run first: it creates a report id and two timers,
 * one reporting every 60 seconds and one checking limits every second. EndSessionAsync stops both
 * timers, sends a final report with retries, re-syncs, then clears the session state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace PQCvpn
{
    /// <summary>
    /// Manages usage tracking for bytes and time limits.
    /// Tracks remaining allocations and triggers disconnect when limits exceeded.
    /// </summary>
    public class UsageTrackingManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazily created single instance; Shared builds it on its first read.
        /// </summary>
        private static UsageTrackingManager _instance;
        /// <summary>
        /// Guards only the creation of _instance inside Shared.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Checks _instance once outside the lock so later reads skip locking, and again inside so
        /// two threads racing on the first read still create just one instance.
        /// </summary>
        public static UsageTrackingManager Shared
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UsageTrackingManager();
                        }
                    }
                }
                return _instance;
            }
        }

        // MARK: - Properties

        private long _bytesRemaining;
        /// <summary>
        /// The remaining figures here and in _bytesRemaining are the server's values as of the last
        /// successful fetch. They do not shrink as the session runs; session deltas are subtracted
        /// whenever they are read instead.
        /// </summary>
        private long _timeRemainingSeconds;
        private long _bytesLimit;
        private long _timeLimitSeconds;
        private bool _limitExceeded;
        /// <summary>
        /// Holds "none" until a fetch replaces it with the server's value or CheckRemainingLimits
        /// sets "bytes", "time" or "both".
        /// </summary>
        private string _exceededType = "none";
        private DateTime? _periodEnd;
        /// <summary>
        /// Filled from the usage response's period start whenever that string parses.
        /// </summary>
        private DateTime? _periodStart;
        private string _planName = string.Empty;
        private string _productTier = string.Empty;
        private bool _isPremium;
        /// <summary>
        /// Report id of the active session, sent with each report; it is null after
        /// EndSessionAsync, which makes ReportUsageAsync refuse to send.
        /// </summary>
        private string _currentReportId;
        /// <summary>
        /// Session counters are cumulative since StartSession, not increments; SessionTimeSeconds
        /// is recomputed each second from _sessionStartTime.
        /// </summary>
        private long _sessionBytesIn;
        private long _sessionBytesOut;
        private long _sessionTimeSeconds;
        private bool _isSessionActive;
        private DateTime? _sessionStartTime;
        /// <summary>
        /// Session byte totals at the last successful periodic report; PeriodicReportAsync sends
        /// again only once either total grows past these.
        /// </summary>
        private long _lastReportedBytesIn;
        private long _lastReportedBytesOut;
        /// <summary>
        /// Set only in UpdateFromCurrentUsage while a session is active, and zeroed when a session
        /// starts, ends or is reset.
        /// </summary>
        private long _lastSyncedBytesIn;  // Bytes already accounted in server's remainingBytes
        private long _lastSyncedBytesOut;
        private long _lastSyncedTimeSeconds;  // Session time already accounted in server's remaining time
        private bool _showDisconnectWarning;
        /// <summary>
        /// Seconds left shown with the time warning; it stays zero for the bytes warning, which has
        /// no countdown.
        /// </summary>
        private int _disconnectCountdown;
        /// <summary>
        /// Fires PeriodicReportAsync every 60 seconds; created in StartSession and disposed in
        /// EndSessionAsync or ResetSessionValues.
        /// </summary>
        private Timer _reportTimer;
        /// <summary>
        /// Fires every second to refresh session time and run CheckRemainingLimits.
        /// </summary>
        private Timer _countdownTimer;
        /// <summary>
        /// Token kept for timer-driven reports and fetches, which have no caller to pass one in.
        /// </summary>
        private string _currentAccessToken;

        /// <summary>
        /// One client per manager, used by every fetch and report below.
        /// </summary>
        private readonly PQCAPIClient _apiClient = new PQCAPIClient();

        // Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Receives this class's log lines and those forwarded from the API client.
        /// </summary>
        public event Action<string> LogAdded;
        public Action OnLimitExceeded { get; set; }
        /// <summary>
        /// Invoked by CheckRemainingLimits on every one-second tick in which a limit is at or below
        /// zero, so handlers can see it several times until the session's timers are stopped.
        /// </summary>
        public Action OnDisconnectRequired { get; set; }

        // Properties with change notification
        public long BytesRemaining
        {
            get => _bytesRemaining;
            // Like every setter below, raises PropertyChanged even when the value is unchanged;
            // setters reached from a timer callback raise it on a thread-pool thread.
            private set { _bytesRemaining = value; OnPropertyChanged(nameof(BytesRemaining)); }
        }

        public long TimeRemainingSeconds
        {
            get => _timeRemainingSeconds;
            private set { _timeRemainingSeconds = value; OnPropertyChanged(nameof(TimeRemainingSeconds)); }
        }

        public long BytesLimit
        {
            get => _bytesLimit;
            private set { _bytesLimit = value; OnPropertyChanged(nameof(BytesLimit)); }
        }

        public long TimeLimitSeconds
        {
            get => _timeLimitSeconds;
            private set { _timeLimitSeconds = value; OnPropertyChanged(nameof(TimeLimitSeconds)); }
        }

        public bool LimitExceeded
        {
            get => _limitExceeded;
            private set { _limitExceeded = value; OnPropertyChanged(nameof(LimitExceeded)); }
        }

        public string ExceededType
        {
            get => _exceededType;
            private set { _exceededType = value; OnPropertyChanged(nameof(ExceededType)); }
        }

        public DateTime? PeriodEnd
        {
            get => _periodEnd;
            private set { _periodEnd = value; OnPropertyChanged(nameof(PeriodEnd)); }
        }

        public string PlanName
        {
            get => _planName;
            private set { _planName = value; OnPropertyChanged(nameof(PlanName)); }
        }

        public string ProductTier
        {
            get => _productTier;
            private set { _productTier = value; OnPropertyChanged(nameof(ProductTier)); }
        }

        public bool IsPremium
        {
            get => _isPremium;
            private set { _isPremium = value; OnPropertyChanged(nameof(IsPremium)); }
        }

        public string CurrentReportId
        {
            get => _currentReportId;
            private set { _currentReportId = value; OnPropertyChanged(nameof(CurrentReportId)); }
        }

        public long SessionBytesIn
        {
            get => _sessionBytesIn;
            private set { _sessionBytesIn = value; OnPropertyChanged(nameof(SessionBytesIn)); }
        }

        public long SessionBytesOut
        {
            get => _sessionBytesOut;
            private set { _sessionBytesOut = value; OnPropertyChanged(nameof(SessionBytesOut)); }
        }

        public long SessionTimeSeconds
        {
            get => _sessionTimeSeconds;
            private set { _sessionTimeSeconds = value; OnPropertyChanged(nameof(SessionTimeSeconds)); }
        }

        public bool IsSessionActive
        {
            get => _isSessionActive;
            private set { _isSessionActive = value; OnPropertyChanged(nameof(IsSessionActive)); }
        }

        public bool ShowDisconnectWarning
        {
            get => _showDisconnectWarning;
            private set { _showDisconnectWarning = value; OnPropertyChanged(nameof(ShowDisconnectWarning)); }
        }

        public int DisconnectCountdown
        {
            get => _disconnectCountdown;
            private set { _disconnectCountdown = value; OnPropertyChanged(nameof(DisconnectCountdown)); }
        }

        // Computed properties
        public long EffectiveBytesRemaining =>
            BytesRemaining - ((SessionBytesIn - _lastSyncedBytesIn) + (SessionBytesOut - _lastSyncedBytesOut));

        /// <summary>
        /// EffectiveBytesRemaining subtracts the bytes used since the last sync from the server's
        /// figure. For example, server remaining 500 MB, synced in 100 MB and out 20 MB, session
        /// now at 400 MB and 50 MB gives 500 − 330 = 170 MB. A negative result prints as "0 B".
        /// </summary>
        public string FormattedBytesRemaining => FormatBytes(EffectiveBytesRemaining);

        /// <summary>
        /// Same rule for time: server remaining 600 s, synced at 120 s, session at 590 s gives 600
        /// − 470 = 130 s, shown as "2m 10s".
        /// </summary>
        public string FormattedTimeRemaining => FormatTime(TimeRemainingSeconds - (SessionTimeSeconds - _lastSyncedTimeSeconds));

        public string TimeUntilReset
        {
            get
            {
                if (!PeriodEnd.HasValue) return "Unknown";

                // Measured against the local clock; once PeriodEnd has passed the result is "Now".
                // For example, 5400 s left gives "1h 30m", and anything under an hour shows only
                // minutes, so 59 s gives "0m".
                var remaining = (PeriodEnd.Value - DateTime.Now).TotalSeconds;
                if (remaining <= 0) return "Now";

                // The cast truncates fractional seconds before the division.
                var hours = (int)remaining / 3600;
                var minutes = ((int)remaining % 3600) / 60;

                if (hours > 0)
                    return $"{hours}h {minutes}m";
                else
                    return $"{minutes}m";
            }
        }

        public string LimitExceededMessage
        {
            get
            {
                // Any other value, including "none", gives an empty string.
                return ExceededType switch
                {
                    "bytes" => "Daily data limit reached",
                    "time" => "Daily time limit reached",
                    "both" => "Daily usage limits reached",
                    _ => ""
                };
            }
        }

        private UsageTrackingManager()
        {
            // Forwards API client log messages through this class's LogAdded.
            _apiClient.LogAdded += (s, msg) => Log(msg);
        }

        private void Log(string message)
        {
            LogAdded?.Invoke(message);
        }

        // MARK: - Fetch Methods

        public async Task<(bool Success, string Error)> FetchCurrentUsageAsync(string accessToken)
        {
            // Never throws, since exceptions become (false, message). On success the data goes to
            // UpdateFromCurrentUsage, which also resets the sync baseline during a session; a
            // success status whose body yields no data still counts as failure.
            try
            {
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {accessToken}" }
                };

                var response = await _apiClient.GetAsync("/v1/usage/current", headers);

                if (response.IsSuccess)
                {
                    var decoded = response.Decode<UsageCurrentResponse>();
                    if (decoded?.Data != null)
                    {
                        UpdateFromCurrentUsage(decoded.Data);
                        return (true, null);
                    }
                    return (false, "Failed to parse usage response");
                }

                // Prefers the "error" field of a JSON body and otherwise falls back to the status
                // code, for example "HTTP 401".
                var errorMsg = response.Json?.GetValueOrDefault("error")?.ToString()
                               ?? $"HTTP {response.StatusCode}";
                return (false, errorMsg);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Same shape as FetchCurrentUsageAsync, but applies plan and daily limits and passes the
        /// data on to UsageHistoryManager.
        /// </summary>
        public async Task<(bool Success, string Error)> FetchUsageLimitsAsync(string accessToken)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {accessToken}" }
                };

                var response = await _apiClient.GetAsync("/v1/usage/limits", headers);

                if (response.IsSuccess)
                {
                    var decoded = response.Decode<UsageLimitsResponse>();
                    if (decoded?.Data != null)
                    {
                        // Applied before the history save, so if SavePlanInfo throws, the catch
                        // reports failure although plan and limits are already updated.
                        UpdateFromLimits(decoded.Data);
                        
                        // Save plan info to history for previous period tracking
                        UsageHistoryManager.Shared.SavePlanInfo(decoded.Data);
                        
                        return (true, null);
                    }
                    return (false, "Failed to parse limits response");
                }

                var errorMsg = response.Json?.GetValueOrDefault("error")?.ToString()
                               ?? $"HTTP {response.StatusCode}";
                return (false, errorMsg);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Never throws; each outcome, including exceptions, is logged with the report id.
        /// </summary>
        public async Task<(bool Success, string Error)> ReportUsageAsync(string accessToken)
        {
            // Checked before any network call; after EndSessionAsync clears the id, calls stop
            // here.
            if (string.IsNullOrEmpty(CurrentReportId))
            {
                return (false, "No active report session");
            }

            try
            {
                // Sends the session's cumulative totals since StartSession, not the change since
                // the last report, so every report under one report_id carries the running total.
                var data = new
                {
                    report_id = CurrentReportId,
                    session_bytes = new
                    {
                        bytes_in = SessionBytesIn,
                        bytes_out = SessionBytesOut,
                        total_bytes = SessionBytesIn + SessionBytesOut,
                        time_seconds = SessionTimeSeconds
                    }
                };

                Log($"[Report API] report_id={CurrentReportId}, Sending: bytes_in={FormatBytes(SessionBytesIn)}, bytes_out={FormatBytes(SessionBytesOut)}, total={FormatBytes(SessionBytesIn + SessionBytesOut)}, time={SessionTimeSeconds}s");

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {accessToken}" }
                };

                // Success only means the report was accepted; local remaining values change only
                // when a later fetch runs.
                var response = await _apiClient.PostAsync("/v1/usage/report", data, headers);

                if (response.IsSuccess)
                {
                    Log("[Report API] Success");
                    return (true, null);
                }

                var errorMsg = response.Json?.GetValueOrDefault("error")?.ToString()
                               ?? $"HTTP {response.StatusCode}";
                Log($"[Report API] Failed: report_id={CurrentReportId}, error={errorMsg}");
                return (false, errorMsg);
            }
            catch (Exception ex)
            {
                Log($"[Report API] Exception: report_id={CurrentReportId}, error={ex.Message}");
                return (false, ex.Message);
            }
        }

        // MARK: - Session Management

        public void StartSession(string accessToken)
        {
            _currentAccessToken = accessToken;
            // The id is "sess_" plus the first eight characters of a new GUID's string form,
            // lowercased; those are hex digits because the GUID's first group is eight long.
            CurrentReportId = $"sess_{Guid.NewGuid().ToString().Substring(0, 8).ToLower()}";
            // Session time is measured from this wall-clock moment on every tick.
            _sessionStartTime = DateTime.Now;
            SessionBytesIn = 0;
            SessionBytesOut = 0;
            SessionTimeSeconds = 0;
            // Zeroing both baselines means the first periodic tick reports once any bytes arrive,
            // and local remaining values start equal to the server's.
            _lastReportedBytesIn = 0;
            _lastReportedBytesOut = 0;
            _lastSyncedBytesIn = 0;
            _lastSyncedBytesOut = 0;
            _lastSyncedTimeSeconds = 0;
            IsSessionActive = true;
            ShowDisconnectWarning = false;
            DisconnectCountdown = 0;

            Log($"Session started with report_id: {CurrentReportId}");

            // Start periodic reporting every 60 seconds
            _reportTimer = new Timer(async _ => await PeriodicReportAsync(),
                null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

            // Start countdown timer for session time and checking limits
            _countdownTimer = new Timer(_ =>
            {
                // Order matters: session time is refreshed before the limit check reads it.
                UpdateSessionTime();
                CheckRemainingLimits();
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Assigns rather than adds, so callers must pass cumulative totals for the session.
        /// </summary>
        public void UpdateSessionBytes(long bytesIn, long bytesOut)
        {
            // FormattedBytesRemaining is computed, so its change is raised explicitly after both
            // counters are set.
            SessionBytesIn = bytesIn;
            SessionBytesOut = bytesOut;
            OnPropertyChanged(nameof(FormattedBytesRemaining));
        }

        /// <summary>
        /// Resets all session values to zero without ending the session properly.
        /// </summary>
        public void ResetSessionValues()
        {
            // Unlike EndSessionAsync, this sends no final report and leaves CurrentReportId and the
            // access token as they were.
            _reportTimer?.Dispose();
            _reportTimer = null;
            _countdownTimer?.Dispose();
            _countdownTimer = null;

            // Because IsSessionActive turns false, a later EndSessionAsync returns at its first
            // check; LimitExceeded, ExceededType and the last-reported byte counts keep their
            // values.
            SessionBytesIn = 0;
            SessionBytesOut = 0;
            SessionTimeSeconds = 0;
            _sessionStartTime = null;
            _lastSyncedBytesIn = 0;
            _lastSyncedBytesOut = 0;
            _lastSyncedTimeSeconds = 0;
            IsSessionActive = false;
            ShowDisconnectWarning = false;
            DisconnectCountdown = 0;

            OnPropertyChanged(nameof(FormattedBytesRemaining));
            OnPropertyChanged(nameof(FormattedTimeRemaining));
        }

        /// <summary>
        /// The call can take several seconds, covering retry delays and up to four network round
        /// trips.
        /// </summary>
        public async Task EndSessionAsync(string accessToken)
        {
            // Calling it twice, or without StartSession, does nothing.
            if (!IsSessionActive) return;

            // Timers are stopped before the final report so no further ticks start a periodic
            // report or limit check while it runs.
            _reportTimer?.Dispose();
            _reportTimer = null;
            _countdownTimer?.Dispose();
            _countdownTimer = null;

            Log("[Final Report] Ending session, preparing final report...");
            Log($"[Final Report] report_id={CurrentReportId}");
            Log($"[Final Report] session_bytes: in={FormatBytes(SessionBytesIn)}, out={FormatBytes(SessionBytesOut)}, total={FormatBytes(SessionBytesIn + SessionBytesOut)}");
            Log($"[Final Report] session_time: {FormatTime(SessionTimeSeconds)}");

            // Send final report with retry
            var (success, error) = await ReportUsageWithRetryAsync(accessToken, maxRetries: 3);

            // Retries wait 1 s, then 2 s; whether the report succeeds or not, the session state is
            // cleared afterwards.
            if (success)
            {
                Log("[Final Report] Successfully sent to server");
                
                // Fetch updated usage from server to sync the final state
                Log("[Final Report] Fetching updated usage from server...");
                // Runs while IsSessionActive is still true, so UpdateFromCurrentUsage sets the
                // sync baseline to the final totals, which are zeroed just after.
                var (fetchSuccess, fetchError) = await FetchCurrentUsageAsync(accessToken);
                if (fetchSuccess)
                {
                    Log("[Final Report] UI updated with server data - sync complete");
                }
                else
                {
                    Log($"[Final Report] Warning: Failed to fetch updated usage from server");
                }
            }
            else
            {
                Log($"[Final Report] Failed after retries: {error ?? "Unknown error"}");
            }

            // State is cleared only after the report because ReportUsageAsync reads
            // CurrentReportId and the session totals; clearing first would make it fail with "No
            // active report session".
            IsSessionActive = false;
            CurrentReportId = null;
            ShowDisconnectWarning = false;
            DisconnectCountdown = 0;
            _currentAccessToken = null;
            
            // Reset session values now that report is done (or failed)
            SessionBytesIn = 0;
            SessionBytesOut = 0;
            SessionTimeSeconds = 0;
            _sessionStartTime = null;
            _lastSyncedBytesIn = 0;
            _lastSyncedBytesOut = 0;
            _lastSyncedTimeSeconds = 0;
            
            OnPropertyChanged(nameof(FormattedBytesRemaining));
            OnPropertyChanged(nameof(FormattedTimeRemaining));
        }

        /// <summary>
        /// Calls ReportUsageAsync up to maxRetries times, doubling the wait after each failure.
        /// </summary>
        private async Task<(bool Success, string Error)> ReportUsageWithRetryAsync(string accessToken, int maxRetries)
        {
            // With maxRetries 3, attempt 1 fails and waits 1000 ms, attempt 2 fails and waits 2000
            // ms, and attempt 3's error is returned. The last return is reached only when
            // maxRetries is zero or less.
            var attempt = 0;
            var delayMs = 1000;

            while (attempt < maxRetries)
            {
                attempt++;
                var (success, error) = await ReportUsageAsync(accessToken);

                if (success)
                {
                    return (true, null);
                }

                if (attempt < maxRetries)
                {
                    // Integer division, so the log shows whole seconds.
                    Log($"Report attempt {attempt} failed, retrying in {delayMs/1000}s... ({error})");
                    await Task.Delay(delayMs);
                    delayMs *= 2; // Exponential backoff
                }
                else
                {
                    return (false, error);
                }
            }

            return (false, "Max retries exceeded");
        }

        // MARK: - Private Methods

        private void UpdateFromCurrentUsage(UsageData data)
        {
            // Without a usage block, remaining values and limits keep their previous values while
            // the flags and dates below still update.
            if (data.Usage != null)
            {
                BytesRemaining = data.Usage.BytesRemaining;
                TimeRemainingSeconds = data.Usage.TimeRemainingSeconds;
                BytesLimit = data.Usage.BytesLimit;
                TimeLimitSeconds = data.Usage.TimeLimitSeconds;
                Log($"[Current API] Received from server:");
                Log($"  - bytes_used: {FormatBytes(data.Usage.BytesUsed)}");
                Log($"  - bytes_remaining: {FormatBytes(data.Usage.BytesRemaining)}");
                Log($"  - bytes_limit: {FormatBytes(data.Usage.BytesLimit)}");
                Log($"  - time_used: {FormatTime(data.Usage.TimeUsedSeconds)}");
                Log($"  - time_remaining: {FormatTime(data.Usage.TimeRemainingSeconds)}");
                
                // Track that server has now accounted for bytes and time up to current session values
                // This prevents double-counting in EffectiveBytesRemaining and the time remaining
                if (IsSessionActive)
                {
                    // From here the server's remaining figures already include the session so far,
                    // so local deltas restart from zero; outside a session the baselines stay
                    // zero.
                    _lastSyncedBytesIn = SessionBytesIn;
                    _lastSyncedBytesOut = SessionBytesOut;
                    _lastSyncedTimeSeconds = SessionTimeSeconds;
                    Log($"[Current API] Synced session bytes: in={FormatBytes(_lastSyncedBytesIn)}, out={FormatBytes(_lastSyncedBytesOut)}");
                }
            }

            // The server's verdict overwrites any flag and type set locally by
            // CheckRemainingLimits.
            LimitExceeded = data.LimitExceeded;
            ExceededType = data.ExceededType;

            // A missing or unparsable period end leaves the previous value in place.
            if (DateTime.TryParse(data.PeriodEnd, out var periodEnd))
            {
                PeriodEnd = periodEnd;
            }

            if (DateTime.TryParse(data.PeriodStart, out var periodStart))
            {
                _periodStart = periodStart;
            }

            Log($"[Current API] Updated - Bytes remaining: {FormatBytes(BytesRemaining)}, Time remaining: {FormatTime(TimeRemainingSeconds)}");
            if (LimitExceeded)
            {
                Log($"Limit exceeded! Type: {ExceededType}");
            }

            // These computed properties depend on the values set above, so their changes are
            // raised by hand.
            OnPropertyChanged(nameof(FormattedBytesRemaining));
            OnPropertyChanged(nameof(FormattedTimeRemaining));
            OnPropertyChanged(nameof(TimeUntilReset));
            OnPropertyChanged(nameof(LimitExceededMessage));
        }

        private void UpdateFromLimits(UsageLimitsData data)
        {
            // Also overwrites BytesLimit and TimeLimitSeconds, which FetchCurrentUsageAsync sets
            // too, so whichever fetch ran last wins; a missing block leaves its fields unchanged.
            if (data.Plan != null)
            {
                PlanName = data.Plan.Name;
                ProductTier = data.Plan.ProductTier;
                IsPremium = data.Plan.IsPremium;
            }

            if (data.Limits != null)
            {
                BytesLimit = data.Limits.DailyBytesLimit;
                TimeLimitSeconds = data.Limits.DailyTimeLimitSeconds;
            }

            Log($"Plan: {PlanName} ({ProductTier}), Daily limit: {FormatBytes(BytesLimit)} / {FormatTime(TimeLimitSeconds)}");
        }

        private void UpdateSessionTime()
        {
            // Ticks after the start time is cleared do nothing.
            if (!_sessionStartTime.HasValue) return;

            // Whole seconds, truncated: 90.7 s elapsed gives 90.
            SessionTimeSeconds = (long)(DateTime.Now - _sessionStartTime.Value).TotalSeconds;
            OnPropertyChanged(nameof(FormattedTimeRemaining));
        }

        /// <summary>
        /// Runs on the 60-second timer using the stored token.
        /// </summary>
        private async Task PeriodicReportAsync()
        {
            // Skipped when there is no session or no stored token.
            if (!IsSessionActive || string.IsNullOrEmpty(_currentAccessToken)) return;

            // Only report if there's new data since last report
            if (SessionBytesIn > _lastReportedBytesIn || SessionBytesOut > _lastReportedBytesOut)
            {
                // Only byte growth triggers a report; a tick with elapsed time but no new bytes
                // sends nothing.
                Log($"Periodic report: bytes={SessionBytesIn + SessionBytesOut}, time={SessionTimeSeconds}s");
                var (success, _) = await ReportUsageAsync(_currentAccessToken);
                if (success)
                {
                    // Baselines move only on success, so after a failure the next tick reports
                    // again with the larger totals.
                    _lastReportedBytesIn = SessionBytesIn;
                    _lastReportedBytesOut = SessionBytesOut;
                    Log("Periodic report sent successfully");
                    
                    // Fetch updated values from server to sync
                    var (fetchSuccess, _) = await FetchCurrentUsageAsync(_currentAccessToken);
                    // The fetch above resets the sync baseline, pulling local remaining values
                    // back to the server's.
                    if (fetchSuccess)
                    {
                        Log("Synced remaining values from server after periodic report");
                    }
                }
            }
        }

        /// <summary>
        /// Runs every second from the countdown timer; it works on local copies and never changes
        /// BytesRemaining or TimeRemainingSeconds.
        /// </summary>
        private void CheckRemainingLimits()
        {
            if (!IsSessionActive) return;

            // Calculate delta since last sync (bytes already counted in server's remainingBytes)
            var deltaBytesIn = SessionBytesIn - _lastSyncedBytesIn;
            var deltaBytesOut = SessionBytesOut - _lastSyncedBytesOut;
            var deltaBytes = deltaBytesIn + deltaBytesOut;

            // Check bytes: server's remaining minus session usage since last sync
            var currentBytesRemaining = BytesRemaining - deltaBytes;

            // Check time: server's remaining minus session seconds since last sync
            var deltaTimeSeconds = SessionTimeSeconds - _lastSyncedTimeSeconds;
            // Example: TimeRemainingSeconds 600, synced at 120 s, session at 695 s gives 600 − 575
            // = 25 s, inside the 30-second warning window.
            var currentTimeRemaining = TimeRemainingSeconds - deltaTimeSeconds;

            // Show warnings before disconnect
            if (currentTimeRemaining <= 30 && currentTimeRemaining > 0)
            {
                // The log runs once per warning, while the countdown is updated every tick, for
                // example 25, 24, 23.
                if (!ShowDisconnectWarning)
                {
                    ShowDisconnectWarning = true;
                    Log($"[Limit Warning] Time limit approaching:");
                    Log($"  - report_id: {CurrentReportId}");
                    Log($"  - time_remaining (from server): {FormatTime(TimeRemainingSeconds)}");
                    Log($"  - delta_time (since last sync): {FormatTime(deltaTimeSeconds)}");
                    Log($"  - current_time_remaining: {FormatTime(currentTimeRemaining)}");
                }
                DisconnectCountdown = (int)currentTimeRemaining;
            }
            else if (currentBytesRemaining <= 0 && BytesRemaining > 0 && !ShowDisconnectWarning)
            {
                // Bytes limit reached but time still available - show warning
                ShowDisconnectWarning = true;
                // Runs only when time is outside its final 30 seconds, the server still reported
                // bytes left and no warning shows; a session whose server figure is already zero
                // skips the warning but still disconnects below.
                Log($"[Limit Warning] Bytes limit exceeded:");
                Log($"  - report_id: {CurrentReportId}");
                Log($"  - bytes_remaining (from server): {FormatBytes(BytesRemaining)}");
                Log($"  - delta_bytes (since last sync): {FormatBytes(deltaBytes)}");
                Log($"  - current_bytes_remaining: {FormatBytes(currentBytesRemaining)}");
                DisconnectCountdown = 0; // Not a countdown for bytes, immediate
            }

            // Check if limit exceeded (time or bytes)
            if (currentTimeRemaining <= 0 || currentBytesRemaining <= 0)
            {
                // Determine the type of limit exceeded
                if (currentTimeRemaining <= 0)
                {
                    // A type of "bytes" from an earlier tick or fetch becomes "both". When both
                    // run out on the same tick, time is checked first, so "time" is recorded.
                    ExceededType = ExceededType == "bytes" ? "both" : "time";
                }
                else
                {
                    ExceededType = ExceededType == "time" ? "both" : "bytes";
                }

                // Nothing here stops the timers, so this block repeats every second until the
                // session is ended or reset.
                LimitExceeded = true;

                Log($"[Disconnect] Limit exceeded - disconnecting VPN:");
                Log($"  - report_id: {CurrentReportId}");
                Log($"  - exceeded_type: {ExceededType}");
                Log($"  - bytes_limit: {FormatBytes(BytesLimit)}");
                Log($"  - bytes_remaining (from server): {FormatBytes(BytesRemaining)}");
                Log($"  - last_synced_bytes: {FormatBytes(_lastSyncedBytesIn + _lastSyncedBytesOut)}");
                Log($"  - session_bytes (in={FormatBytes(SessionBytesIn)}, out={FormatBytes(SessionBytesOut)}): {FormatBytes(SessionBytesIn + SessionBytesOut)}");
                Log($"  - delta_bytes (since sync): {FormatBytes(deltaBytes)}");
                Log($"  - current_bytes_remaining = {FormatBytes(BytesRemaining)} - {FormatBytes(deltaBytes)} = {FormatBytes(currentBytesRemaining)}");
                Log($"  - time_limit: {FormatTime(TimeLimitSeconds)}");
                Log($"  - time_remaining (from server): {FormatTime(TimeRemainingSeconds)}");
                Log($"  - session_time: {FormatTime(SessionTimeSeconds)}");
                Log($"  - current_time_remaining = {FormatTime(TimeRemainingSeconds)} - {FormatTime(deltaTimeSeconds)} = {FormatTime(currentTimeRemaining)}");

                // Trigger disconnect
                OnDisconnectRequired?.Invoke();
            }
        }

        public bool CanConnect()
        {
            // Uses the server's figures, not the effective ones, plus the flag set by a fetch or
            // CheckRemainingLimits; after a local exhaustion LimitExceeded stays true until a
            // fetch reports otherwise.
            return !LimitExceeded && BytesRemaining > 0 && TimeRemainingSeconds > 0;
        }

        // MARK: - Formatting Helpers

        private string FormatBytes(long bytes)
        {
            // Negative values, such as an overdrawn EffectiveBytesRemaining, print as "0 B".
            if (bytes < 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 per step up to TB, so larger amounts stay in TB.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // Truncate to 2 decimal places (floor)
            var truncated = Math.Truncate(len * 100) / 100;
            // For example 1536 gives "1.50 KB", 2047 gives 1.999 truncated to "1.99 KB" rather
            // than rounded, and under 1024 whole bytes print as "1023 B". The decimal separator
            // follows the current culture.
            return order == 0 ? $"{(int)len} {sizes[order]}" : $"{truncated:F2} {sizes[order]}";
        }

        private string FormatTime(long seconds)
        {
            // Zero or negative gives "0s".
            if (seconds <= 0) return "0s";
            var hours = seconds / 3600;
            var minutes = (seconds % 3600) / 60;
            var secs = seconds % 60;
            // Seconds are dropped once there is an hour: 3725 gives "1h 2m", while 125 gives "2m
            // 5s".
            if (hours > 0) return $"{hours}h {minutes}m";
            if (minutes > 0) return $"{minutes}m {secs}s";
            return $"{secs}s";
        }

        /// <summary>
        /// CallerMemberName fills the name only when no argument is passed; every call in this
        /// class passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
