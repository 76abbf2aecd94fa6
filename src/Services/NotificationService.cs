/*
 * Polls two platform endpoints every six seconds and raises desktop toasts for new support-chat
 * messages and for growth in the transaction trace list. One shared instance holds the HttpClient
 * and base URL passed to Start. The first poll that completes without an exception only records
 * the highest message id and the trace count, so nothing present at startup produces a toast.
 * Later polls compare against those stored values, and clicking a toast raises OnNavigateToChat or
 * OnNavigateToTrace for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CarePayrollFactoryAdmin
{
    public class NotificationService
    {
        private static NotificationService? _instance;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static NotificationService Instance => _instance ??= new NotificationService();

        private DispatcherTimer? _pollTimer;
        private HttpClient? _client;
        private string _apiUrl = "";

        /// <summary>
        /// Highest support message id seen so far; a message counts as new only if its id is above
        /// this.
        /// </summary>
        private int _lastKnownMessageId = 0;
        /// <summary>
        /// Length of the trace list at the last successful poll, not an id, so new trace items are
        /// detected only by the list growing.
        /// </summary>
        private int _lastKnownTraceCount = 0;
        /// <summary>
        /// Stays true until a poll finishes without throwing, so that poll sets the baselines
        /// without toasting.
        /// </summary>
        private bool _isFirstCheck = true;

        public event Action? OnNavigateToChat;
        public event Action? OnNavigateToTrace;

        public void Start(HttpClient client, string apiUrl)
        {
            _client = client;
            // Trailing slashes are trimmed so the paths appended below, which begin with '/',
            // don't produce a double slash.
            _apiUrl = apiUrl.TrimEnd('/');

            // Client and URL are replaced on every call, but the timer is built only once, so a
            // second Start while running just retargets the existing poller.
            if (_pollTimer != null) return;

            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };

            _pollTimer.Tick += async (s, e) => await CheckPlatformNotificationsAsync();
            _pollTimer.Start();
        }

        public void Stop()
        {
            _pollTimer?.Stop();
            // Nulling the timer lets a later Start build a fresh one; the client, baselines and
            // first-check flag are kept, so a restart does not re-baseline.
            _pollTimer = null;
        }

        private async Task CheckPlatformNotificationsAsync()
        {
            // Nothing is polled before Start has supplied a client and a non-empty URL.
            if (_client == null || string.IsNullOrEmpty(_apiUrl)) return;

            try
            {
                // 1. Poll platform support chat messages
                string chatUrl = $"{_apiUrl}/api/platform/support/tickets";
                var chatRes = await _client.GetAsync(chatUrl);
                if (chatRes.IsSuccessStatusCode)
                {
                    string chatJson = await chatRes.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var tickets = JsonSerializer.Deserialize<List<SupportTicketDto>>(chatJson, options);

                    if (tickets != null)
                    {
                        // Starts at the old maximum so the baseline never moves down, even if the
                        // server returns fewer or older messages.
                        int currentMaxId = _lastKnownMessageId;
                        foreach (var ticket in tickets)
                        {
                            if (ticket.Messages == null) continue;
                            foreach (var msg in ticket.Messages)
                            {
                                if (msg.Id > currentMaxId)
                                {
                                    currentMaxId = msg.Id;
                                }

                                // Notify on new messages not sent by the platform super admin
                                if (!_isFirstCheck && msg.Id > _lastKnownMessageId && msg.SenderRole != "SuperAdmin")
                                {
                                    // Compared against the previous poll's baseline rather than
                                    // currentMaxId, so every new message gets its own toast
                                    // regardless of its order in the response.
                                    ToastNotificationWindow.ShowToast(
                                        $"💬 New Message: {ticket.CompanyName}", 
                                        $"{msg.SenderName}: {msg.MessageText}", 
                                        "CHAT",
                                        () => OnNavigateToChat?.Invoke());
                                }
                            }
                        }
                        // Stored only after the full scan, so every comparison above used the
                        // previous poll's value.
                        _lastKnownMessageId = currentMaxId;
                    }
                }

                // 2. Poll Global Transaction Trace Stream
                string traceUrl = $"{_apiUrl}/api/platform/transactions/trace";
                var traceRes = await _client.GetAsync(traceUrl);
                if (traceRes.IsSuccessStatusCode)
                {
                    string traceJson = await traceRes.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var traces = JsonSerializer.Deserialize<List<GlobalTraceItemDto>>(traceJson, options);

                    if (traces != null)
                    {
                        // Detection is by count alone: e.g. 10 items last poll and 12 now give a
                        // single toast, for the first item only.
                        if (!_isFirstCheck && traces.Count > _lastKnownTraceCount)
                        {
                            // The first item is shown as the latest, so the server's ordering
                            // decides which transaction appears.
                            var latestTrace = traces.FirstOrDefault();
                            if (latestTrace != null)
                            {
                                // E.g. a type of "Fund Inflow" or "INFLOW" gives FUND_INFLOW;
                                // anything else, including an empty type, gives TRANSACTION.
                                string toastType = latestTrace.TransactionType.IndexOf("Inflow", StringComparison.OrdinalIgnoreCase) >= 0 
                                    ? "FUND_INFLOW" 
                                    : "TRANSACTION";

                                ToastNotificationWindow.ShowToast(
                                    $"⚡ Settlement Alert: {latestTrace.TransactionType}",
                                    $"Ref: {latestTrace.TransactionReference} | Amount: NGN {latestTrace.Amount:N2} ({latestTrace.Status})",
                                    toastType,
                                    () => OnNavigateToTrace?.Invoke());
                            }
                        }
                        // Updated even when the count shrinks, so a later rise is measured from
                        // the smaller number.
                        _lastKnownTraceCount = traces.Count;
                    }
                }

                // Reached only when nothing above threw; a non-success response just skips its
                // section, while an exception leaves this flag unchanged and is swallowed so the
                // next tick tries again.
                _isFirstCheck = false;
            }
            catch { }
        }
    }
}
