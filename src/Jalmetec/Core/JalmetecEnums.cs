/*
 * Declares the Jalmetec edition's action, colour, timer and layout options, its live transport
 * actions, and the sink that receives a printed setlist's pages. The Reaper edition declares
 * same-named but separate types, mostly with matching members.
 */
using PdfSharp.Drawing;

namespace VelteVo.Jalmetec.Core
{
    /// <summary>
    /// Members number from zero in the order declared, so PlayStop is 0 and TakeOver 21; inserting
    /// one renumbers every member after it.
    /// </summary>
    public enum AppAction
    {
        PlayStop, StopStay, PreviousSong, NextSong, PreviousSection, NextSection,
        ToggleMode, ToggleMetronome, ToggleCountIn, ToggleRecord, ToggleQueuing,
        ToggleFullScreen, ToggleStrip, CustomWindow, ToggleAlwaysOnTop, ScanMarkers,
        ToggleSetlist, ToggleArrangementBar, ToggleLyrics, ToggleShowTimer,
        ResetShowTimer, TakeOver
    }

    public enum BackgroundChoice { Dark, Light, Black }

    /// <summary>
    /// Amber follows Custom, so Custom is 14 and Amber 15.
    /// </summary>
    public enum NamedColorKind
    {
        Automatic, White, Black, Gray, Red, Orange, Yellow, Green, Blue, Purple,
        Pink, Teal, Mint, Brown, Custom, Amber
    }

    public enum PlaybackTime { Elapsed, Remaining }

    public enum SelectionColorKind
    {
        Standard, None, SubtleGray, Blue, Green, Yellow, Orange, Red, Purple, Pink, Custom
    }

    public enum ShowTimerField { Total, Play, Gap, Remaining, Clock }

    public enum SongColumn { Title, Note1, Note2, Length }

    public enum TagColorKind { Red, Amber, Green, Blue, Custom }
}

namespace VelteVo.Jalmetec.Live
{
    public enum LiveActionKind
    {
        PreviousMarker, NextMarker, GoToMarker, Seek, Nudge, Play, Stop, Record, Loop,
        LoopOff, StopAtEnd, Quantize, LaunchMarker, Metronome
    }
}

namespace VelteVo.Jalmetec.Model
{
    // Receives the pages of a printed setlist.
    public interface IPageSink
    {
        void BeginPage(XSize size);
        void Text(string line, XFont font, double x, double y, double width, double height);
        void Rule(double x, double y, double width, double height);
        void EndPage();
    }

    public enum LengthMode { None, Marker, Manual }

    /// <summary>
    /// The Reaper edition's LoopBounds has Marker and Region instead of these.
    /// </summary>
    public enum LoopBounds { Locator, Bar }

    public enum PageFormat { A4, A3, A5, Letter, Legal, Tabloid, Widescreen, FourFive, TwoThree }
}

namespace VelteVo.Jalmetec.Views
{
    public enum SegueLink { Smooth, OffGrid }
}
