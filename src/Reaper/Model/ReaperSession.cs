using PdfSharp.Drawing;

namespace VelteVo.Reaper.Model
{
    // Marker or region.
    public enum SongKind { Marker, Region }

    public enum PageFormat { A4, A3, A5, Letter, Legal, Tabloid, Widescreen, FourFive, TwoThree }

    public enum LengthMode { None, Marker, Manual }

    /// <summary>
    /// Members differ from the Jalmetec edition's LoopBounds, which has Locator and Bar instead.
    /// </summary>
    public enum LoopBounds { Marker, Region }

    // Receives the pages of a printed setlist.
    public interface IPageSink
    {
        void BeginPage(XSize size);
        void Text(string line, XFont font, double x, double y, double width, double height);
        void Rule(double x, double y, double width, double height);
        void EndPage();
    }
}

namespace VelteVo.Reaper.Core
{
    /// <summary>
    /// These Core enums are repeated in VelteVo.Jalmetec.Core as separate types, so a member
    /// changed here must also be changed there.
    /// </summary>
    public enum ShowTimerField { Total, Play, Gap, Remaining, Clock }
    public enum PlaybackTime { Elapsed, Remaining }
    public enum NamedColorKind
    {
        Automatic, White, Black, Gray, Red, Orange, Yellow, Green, Blue, Purple,
        /// <summary>
        /// Amber comes after Custom, so Custom is 14 and Amber 15. Adding a colour before Custom
        /// shifts both numbers.
        /// </summary>
        Pink, Teal, Mint, Brown, Custom, Amber
    }
    public enum SelectionColorKind
    {
        Standard, None, SubtleGray, Blue, Green, Yellow, Orange, Red, Purple, Pink, Custom
    }
    public enum BackgroundChoice { Dark, Light, Black }

    public enum SongColumn { Title, Note1, Note2, Length }

    public enum TagColorKind { Red, Amber, Green, Blue, Custom }

    public enum AppAction
    {
        PlayStop, StopStay, PreviousSong, NextSong, PreviousSection, NextSection,
        ToggleMode, ToggleMetronome, ToggleCountIn, ToggleRecord, ToggleQueuing,
        ToggleFullScreen, ToggleStrip, CustomWindow, ToggleAlwaysOnTop, ScanMarkers,
        ToggleSetlist, ToggleArrangementBar, ToggleLyrics, ToggleShowTimer,
        ResetShowTimer, TakeOver
    }
}

namespace VelteVo.Reaper.Reaper
{
    // Reaper's user actions, each sent to Reaper as a command.
    public enum ReaperActionKind
    {
        GoToMarker, GoToRegion, Seek, SeekBarsBefore, Nudge, Play, Stop, Record, Loop, LoopOff,
        StopAtEnd, StopAtEndOff, SmoothSeek, TimecodeSync, Metronome, MidiReset, ResendPosition
    }
}

namespace VelteVo.Reaper.Views
{
    public enum SegueLink { Smooth, OffGrid }
}
