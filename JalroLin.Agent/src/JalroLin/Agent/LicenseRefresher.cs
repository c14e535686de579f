using System.Net.Http;
using JalroLin.Licensing;

namespace JalroLin.Agent;

/// <summary>
/// Keeps the licence token fresh while the agent runs: right after Start and then every hour it
/// refreshes once the 24 h interval has passed (LicenseManager.RefreshIfDueAsync). Failures keep
/// the offline grace; a change of the licence mode is logged.
/// </summary>
internal sealed class LicenseRefresher : IDisposable
{
    internal static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    private readonly LicenseManager _manager;
    private readonly HttpClient? _http;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public LicenseRefresher(LicenseManager manager, HttpClient? http, Action<string> log)
    {
        _manager = manager;
        _http = http;
        _log = log ?? (_ => { });
    }

    public IDisposable Start()
    {
        _loop ??= Task.Run(LoopAsync);
        return this;
    }

    private async Task LoopAsync()
    {
        var mode = _manager.Evaluate().Mode;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Another agent of the same user refreshing the same file right now is enough;
                // this one looks again at the next round.
                using var held = _manager.TryLockRefresh(TimeSpan.Zero);
                if (held != null)
                {
                    var status = await _manager.RefreshIfDueAsync(_http).ConfigureAwait(false);
                    if (status.Mode != mode) _log(status.Message);
                    mode = status.Mode;
                }
            }
            catch (Exception e) { _log("refresh failed: " + e.Message); }
            try { await Task.Delay(CheckEvery, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        // The loop ends at its next wait; a refresh in flight finishes on its own.
        _stop.Cancel();
    }
}
