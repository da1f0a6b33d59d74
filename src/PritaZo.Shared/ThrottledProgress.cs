/*
 * Keeps only the latest reported value, from any thread, and passes it to the display callback on
 * the creating thread's dispatcher at most every 250 ms, so values between ticks are dropped.
 */
using System.Windows.Threading;

namespace PritaZo.Shared;

public sealed class ThrottledProgress<T> : IProgress<T>
{
    private readonly Action<T> _show;
    private readonly DispatcherTimer _timer;
    private readonly object _sync = new();
    private T _pending = default!;
    private bool _hasPending;

    public ThrottledProgress(Action<T> show)
    {
        _show = show;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Show(), Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    public void Report(T value)
    {
        lock (_sync)
        {
            _pending = value;
            _hasPending = true;
        }
    }

    /// <summary>
    /// Stopping flushes any value still pending, so the last report is shown.
    /// </summary>
    public void Stop()
    {
        _timer.Stop();
        Show();
    }

    private void Show()
    {
        T value;
        lock (_sync)
        {
            if (!_hasPending)
            {
                return;
            }
            value = _pending;
            _hasPending = false;
        }
        _show(value);
    }
}
