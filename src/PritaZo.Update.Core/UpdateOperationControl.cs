/*
 * Lets a long update step be paused and resumed: the step awaits WaitIfPausedAsync between units
 * of work, which returns at once unless Pause was called.
 */
namespace PritaZo.Update;

public sealed class UpdateOperationControl
{
    private readonly object _sync = new();
    private TaskCompletionSource? _paused;

    public void Pause()
    {
        lock (_sync) _paused ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? paused;
        lock (_sync) (paused, _paused) = (_paused, null);
        paused?.TrySetResult();
    }

    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        lock (_sync) return _paused?.Task.WaitAsync(cancellationToken) ?? Task.CompletedTask;
    }
}
