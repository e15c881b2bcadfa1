using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelteVo
{
    // Which player edition a show belongs to.
    public enum Edition
    {
        /// <summary>
        /// One value per host. Each host has its own VelteVo.Jalmetec or VelteVo.Reaper
        /// namespaces, with parallel but separate types.
        /// </summary>
        Jalmetec,
        Reaper
    }

    // Everything the player shell does to its hosted edition.
    public interface IEditionView
    {
        Edition Edition { get; }

        UserControl Element { get; }

        void Start(EditionStart start);

        void NewShow();

        void Stop();

        void LicenceChanged(bool allowed);

        bool ConfirmDiscard();

        bool ConfirmClose();

        void OpenPath(string path);

        string ChooseFileToOpen();

        void ReportError(string message);

        void HandlePreviewKeyDown(KeyEventArgs e);

        void HandlePreviewKeyUp(KeyEventArgs e);

        void HandleMenuShortcut(KeyEventArgs e);

        double MenuBarHeight { get; }

        (Color, Color, Color, bool) Chrome { get; }
    }

    public interface IEditionShell
    {
        void NewShow();
        void OpenShow();
        void Open(string path);
        void Exit();
    }
}
