using System.Windows.Threading;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Runs a piece of UI work once the input event being handled has finished, so that focus moves
/// and menu changes land after WPF's own handling of the same key or click rather than inside it.
/// </summary>
public static class DispatcherText
{
    /// <summary>Queues work on the target's dispatcher, behind the event now running.</summary>
    public static void Post(DispatcherObject target, Action work) =>
        target.Dispatcher.BeginInvoke(work);

    /// <summary>
    /// Applies work to the target at the given priority, after the current event: used to move
    /// keyboard focus once a closing menu has restored its own.
    /// </summary>
    public static void ApplyAfterThisEvent(Func<IInputElement, IInputElement> work, IInputElement target,
        DispatcherPriority priority)
    {
        var dispatcher = (target as DispatcherObject)?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(priority, new Action(() => work(target)));
    }
}
