/*
 * Polls a URL on a timer and reports whether it answers with HTTP 200, raising OnStatusChanged
 * only when the availability or the status text actually changes. Start replaces any running
 * timer, runs a check at once and then repeats every interval (3000 ms by default). Stop disposes
 * the timer and sets a flag, so checks still in flight when it is called publish nothing. Any
 * exception from the request counts as unavailable.
 */
using DorleLix.Modules.Shared.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services
{
    public class ApiAvailabilityChecker : IDisposable
    {
        /// <summary>
        /// Static, so every checker instance shares one client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private Timer? _timer;
        private readonly string _url;
        private readonly TimeSpan _interval;
        private bool _isStopped;

        public bool IsAvailable { get; private set; }
        public string StatusText { get; private set; } = "Tentando comunicar com a API";

        public event Action<bool, string>? OnStatusChanged;

        public ApiAvailabilityChecker(string url, TimeSpan? interval = null)
        {
            _url = url;
            _interval = interval ?? TimeSpan.FromMilliseconds(3000);
        }

        public void Start()
        {
            // Stopping first keeps a second Start from leaving two timers polling.
            Stop();
            _isStopped = false;
            _timer = new Timer(async _ => await CheckAvailabilityAsync(), null, TimeSpan.Zero, _interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            _isStopped = true;
        }

        private async Task CheckAvailabilityAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync(_url);
                // Only 200 counts as connected; for example, a 204 or a 500 both report "API não
                // conectada".
                var available = response.StatusCode == System.Net.HttpStatusCode.OK;
                UpdateStatus(available, available ? "API conectada" : "API não conectada");
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine(ex);
                UpdateStatus(false, "API não conectada");
            }
        }

        private void UpdateStatus(bool available, string text)
        {
            // Discards results of requests that finish after Stop.
            if (_isStopped)
            {
                return;
            }

            if (available != IsAvailable || text != StatusText)
            {
                IsAvailable = available;
                StatusText = text;
                OnStatusChanged?.Invoke(IsAvailable, StatusText);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
