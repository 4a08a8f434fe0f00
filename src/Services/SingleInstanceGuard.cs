/*
 * Decides at construction whether this process is the first instance in the user's session. It
 * tries a named mutex without waiting and uses a named auto-reset event that later instances set
 * to wake the first. Only the primary starts a background loop that waits on the event and raises
 * PeerActivated; a secondary calls SignalPeer. Dispose stops the loop, releases the mutex if it is
 * owned, and frees every handle.
 */
using Microsoft.Extensions.Logging;

namespace WelriDor.Services;

/// <summary>
/// Empêche deux instances concurrentes (deux moteurs d'historique,
/// hotkey double). Mutex nommé + événement d'activation : une seconde instance
/// signale la première puis quitte.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\WelriDor.SingleInstance";
    private const string EventName = @"Local\WelriDor.Activate";

    private readonly ILogger<SingleInstanceGuard> _logger;
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _event;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    public SingleInstanceGuard(ILogger<SingleInstanceGuard> logger)
    {
        _logger = logger;
        // Auto-reset: each Set releases a single wait once, so one SignalPeer call produces one
        // PeerActivated.
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        _mutex = new Mutex(initiallyOwned: false, name: MutexName);
        try
        {
            // A timeout of zero returns at once; the result is true only when no other live
            // process holds the mutex.
            IsPrimary = _mutex.WaitOne(millisecondsTimeout: 0);
        }
        catch (AbandonedMutexException)
        {
            _logger.LogWarning("Mutex abandonné : l'instance précédente s'est arrêtée brutalement");
            // When the mutex is abandoned, WaitOne throws but this thread still gains ownership,
            // so the process becomes primary.
            IsPrimary = true;
        }

        if (IsPrimary)
        {
            // Listen runs on a thread-pool thread, so PeerActivated handlers run there and not on
            // a UI thread.
            _ = Task.Run(Listen);
        }
    }

    public bool IsPrimary { get; }

    public event EventHandler? PeerActivated;

    /// <summary>Demande à l'instance principale de s'afficher (seconde instance).</summary>
    public void SignalPeer()
    {
        try
        {
            _event.Set();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Signal à la première instance impossible — déjà partie");
        }
    }

    private void Listen()
    {
        while (!_cts.IsCancellationRequested)
        {
            var signaled = false;
            try
            {
                // The 500 ms timeout lets the loop check cancellation about twice a second even
                // without any signal.
                signaled = _event.WaitOne(500);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (signaled && !_cts.IsCancellationRequested)
            {
                PeerActivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancels before the final Set, so Listen wakes, sees the request and returns without
        // raising PeerActivated.
        _cts.Cancel();
        try
        {
            if (IsPrimary)
            {
                _event.Set();// libère l'attente éventuelle
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Signal final ignoré");
        }

        // A wait still pending after this throws ObjectDisposedException, which Listen treats as a
        // signal to stop.
        _event.Dispose();
        try
        {
            if (IsPrimary)
            {
                // ReleaseMutex throws when called on a thread other than the one that acquired the
                // mutex in the constructor; that case is logged and ignored.
                _mutex.ReleaseMutex();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Libération mutex ignorée");
        }

        _mutex.Dispose();
        _cts.Dispose();
    }
}
