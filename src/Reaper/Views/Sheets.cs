using System.Windows;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Standing rule: in-window dialogs, not system message
/// boxes - keeps the chrome, the look, and the scripting surface intact.
/// Every dialog is a <see cref="SheetWindow"/>; these are its common
/// shapes: a message, a yes/no, a three-way.
/// </summary>
public static class Sheets
{
    public static void Message(Window? owner, AppSettings settings, string heading, string body)
    {
        // OK is both the default and the cancel button, so Enter and Escape both dismiss the
        // sheet.
        new SheetWindow(owner, settings, heading)
            .Text(body)
            .Button("OK", isDefault: true, isCancel: true)
            .ShowDialog();
    }

    public static bool Confirm(Window? owner, AppSettings settings, string heading,
        string body, string confirmLabel = "OK", string cancelLabel = "Cancel",
        bool destructive = false)
    {
        var sheet = new SheetWindow(owner, settings, heading).Text(body);
        // When destructive, Cancel becomes the default and the confirm button turns red without
        // the accent, so Enter does not confirm. The two labels must differ, since the result is
        // compared by label.
        sheet.Button(cancelLabel, destructive, isCancel: true)
             .Button(confirmLabel, !destructive, destructive: destructive);
        sheet.ShowDialog();
        return sheet.Result == confirmLabel;
    }

    /// <summary>Three-way: an action label, a Cancel, and the accented
    /// default action. Reads the dialog's <see cref="SheetWindow.Result"/>.</summary>
    public static string Choose(Window? owner, AppSettings settings, string heading,
        string body, string discardLabel, string cancelLabel, string confirmLabel)
    {
        var sheet = new SheetWindow(owner, settings, heading).Text(body);
        // Left to right the buttons are discard, cancel and the default confirm. The returned
        // label is what tells the three apart, so the labels must differ.
        sheet.Button(discardLabel)
             .Button(cancelLabel, isCancel: true)
             .Button(confirmLabel, isDefault: true);
        sheet.ShowDialog();
        return sheet.Result;
    }
}
