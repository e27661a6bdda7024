/*
 * Holds a cancellation request that can be set once and read from other threads.
 */
namespace Velveren.App;

public sealed class CancelFlag
{
    private volatile bool _cancelled;

    public bool IsCancelled => _cancelled;

    public void Cancel() => _cancelled = true;
}
