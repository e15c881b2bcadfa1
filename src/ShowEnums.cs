namespace VelteVo
{
    public enum ArrangementLoop { None, Single, Joined }

    public enum MidiTriggerKind { NoteOn, ControlChange, ProgramChange }

    // The actions a paired controller can send.
    public enum PairActionKind
    {
        /// <summary>
        /// Members are numbered from Play as 0 in declaration order, so inserting one renumbers
        /// every later member.
        /// </summary>
        Play, PlaySong, Stop, StopInPlace, Select, Queue, CancelQueue, LaunchQueued,
        ReleaseLoop, Mode, ResetTimer, Queuing, RestartAt, CueSection, QueueSection,
        CancelSectionQueue, LaunchSection, PlaySection, CountIn, Metronome
    }

    // The stops of the guided tour.
    public enum TourStop
    {
        Lamps, Scan, Setlist, Bars, Window, Show, Timer, Record, Options,
        TimerBar, ArrangementBar, LyricsBar
    }
}
