using System.Windows.Controls;

namespace VelteVo.Reaper.Views;

// A separator that reports no text of its own.
internal sealed class QuietSeparator : Separator
{
    /// <summary>
    /// Empty rather than the base text, so nothing reading ToString picks up a label.
    /// </summary>
    public override string ToString() => string.Empty;
}
