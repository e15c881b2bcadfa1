using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace VelteVo;

/// Listens on every MIDI input through the Windows multimedia MIDI API (winmm), a native DLL that
/// ships with every Windows install. Incoming notes, control changes and program changes become
/// triggers, or, while learning, are handed to the capture handler.
public sealed class MidiControl : Observable, IDisposable
{
    // The Win32 MIDI API, callback flag, and the Midi In MIM_DATA message (incoming data) — winmm.
    private const int CallbackFunction = 0x30000;
    /// <summary>
    /// Only this winmm message is handled; every other one reaching the callback is ignored there.
    /// </summary>
    private const int MIM_DATA = 963;
    [DllImport("winmm.dll")] private static extern int midiInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "midiInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int midiInGetDevCaps(nint device, out MidiInCaps caps, int size);
    [DllImport("winmm.dll")] private static extern int midiInOpen(out nint handle, int deviceId, MidiInProc proc, nint instance, int flags);
    [DllImport("winmm.dll")] private static extern int midiInStart(nint handle);
    [DllImport("winmm.dll")] private static extern int midiInStop(nint handle);
    [DllImport("winmm.dll")] private static extern int midiInClose(nint handle);

    /// <summary>
    /// winmm holds only a function pointer to a delegate of this type, so each instance must stay
    /// referenced for as long as its input is open.
    /// </summary>
    private delegate void MidiInProc(nint handle, int message, nint instance, nint param1, nint param2);

    /// One opened input: its handle, the delegate held so the GC keeps it alive while winmm
    /// calls it, and the name it was opened under. All access is under `_gate`.
    private readonly record struct OpenInput(nint Handle, MidiInProc Proc, string Name);
    private readonly Dictionary<int, OpenInput> _open = new();

    /// The rescan timer and Stop touch the open inputs from different threads.
    private readonly object _gate = new();
    private readonly List<MidiInProc> _procs = new();     // keeps the callbacks rooted for the duration of use
    /// Fired for every trigger while not learning. Set by the owner.
    public Action<MidiTrigger>? OnTrigger { get; set; }

    // MIDI-learn capture state.
    private Action<MidiTrigger>? _onLearn;
    private bool _learning;
    public bool Learning { get => _learning; private set => Set(ref _learning, value); }

    // Watchdog for device hot-swap: the inputs are re-listed every three seconds, new ones are
    // opened and vanished ones released.
    private System.Threading.Timer? _rescan;
    private bool _started;

    // Parser state: running status, SysEx skipping, pending system-common data bytes, the data
    // bytes of the message being read, and the last value of each controller (channel << 8 | number).
    private byte _runningStatus;
    private bool _inSysex;
    private int _sysCommonRemaining;
    private readonly List<byte> _dataBuffer = new();
    /// <summary>
    /// Key example: channel 2, controller 64 → (2 &lt;&lt; 8) | 64 = 576.
    /// </summary>
    private readonly Dictionary<int, int> _lastCc = new();

    public void Start()
    {
        if (_started) return;    // idempotent: reopening would leak callback delegates
        _started = true;
        OpenAllSources();
        // The first rescan comes three seconds after the inline open above; ticks run on pool
        // threads, hence the lock in OpenAllSources.
        _rescan = new System.Threading.Timer(_ => OpenAllSources(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    public void Stop()
    {
        // Disposed before the inputs are closed, so no further rescans are scheduled.
        _rescan?.Dispose();
        _rescan = null;
        lock (_gate)
        {
            foreach (var input in _open.Values)
            {
                // Each input is closed inside the loop's try, so one failing driver doesn't keep
                // the others open.
                try { midiInStop(input.Handle); midiInClose(input.Handle); }
                catch {}
            }
            _open.Clear();
            // Delegates are released only after their inputs are closed, so winmm is never left
            // pointing at a collected callback.
            _procs.Clear();
        }
        _started = false;
    }

    public void Dispose() => Stop();

    /// Starts capturing the next incoming message, which is handed to `handler` instead of being
    /// triggered as usual.
    public void BeginLearn(Action<MidiTrigger> handler) { _onLearn = handler; Learning = true; }
    public void CancelLearn() { _onLearn = null; Learning = false; }

    /// Opens every enumerated input not already open, and releases inputs that left the system or
    /// changed their name.
    private void OpenAllSources()
    {
        lock (_gate)
        {
            int count = midiInGetNumDevs();
            var latest = new Dictionary<int, string>();     // current enumeration, by index
            // winmm identifies inputs by position, so unplugging one can shift the others; the
            // name check below catches an index that now points at a different device.
            for (int i = 0; i < count; i++) latest[i] = DeviceName(i);

            // Drop any open input whose device vanished or whose name changed. When fewer inputs
            // of a name are listed than are open, which of them left is unknown, so all of that
            // name are released and reopened below.
            var openBefore = _open.Values.Select(x => x.Name).ToList();
            foreach (var (index, input) in _open.ToList())
            {
                if (!latest.TryGetValue(index, out var name) || name != input.Name
                    || openBefore.Count(n => n == input.Name) > latest.Values.Count(n => n == input.Name))
                {
                    try { midiInStop(input.Handle); midiInClose(input.Handle); }
                    catch {}
                    _procs.Remove(input.Proc);
                    _open.Remove(index);
                }
            }

            // Names currently opened, so same-named ports (multiple units) each get one input.
            var openNames = _open.Values.Select(x => x.Name).ToList();
            foreach (var (index, name) in latest)
            {
                if (_open.ContainsKey(index)) continue;
                // Opens this index unless inputs with this name already cover every listed device
                // of that name. Example: two units both named X at indices 0 and 1, index 0 open:
                // 1 open, 2 listed, so index 1 is opened too.
                int nameCount = openNames.Count(n => n == name);
                if (nameCount > 0 && latest.Values.Count(n => n == name) <= nameCount) continue;
                var proc = new MidiInProc(Callback);
                // Nonzero is an error code; the unused delegate is simply dropped.
                if (midiInOpen(out var handle, index, proc, IntPtr.Zero, CallbackFunction) != 0) continue;    // device busy or gone
                // A handle that opens but won't start is closed at once so it isn't held.
                if (midiInStart(handle) != 0) { midiInClose(handle); continue; }
                _procs.Add(proc);
                _open[index] = new OpenInput(handle, proc, name);
                // Counted at once so a later same-named index in this loop sees it.
                openNames.Add(name);
            }
        }
    }

    // The MIDIINCAPS layout; only the name is read.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiInCaps
    {
        public ushort ManufacturerId, ProductId;
        public uint DriverVersion;
        /// <summary>
        /// Fixed 32-character field. The struct must match the native layout or Name is read from
        /// the wrong offset; longer names arrive cut short.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Support;
    }
    private static int midiInGetDevCaps(int device, out MidiInCaps caps, int size)
        => midiInGetDevCaps((nint)device, out caps, size);
    private static string DeviceName(int device)
    {
        // Any failure yields an empty name, so all unreadable devices form one same-named group in
        // OpenAllSources.
        try { return midiInGetDevCaps(device, out var caps, Marshal.SizeOf<MidiInCaps>()) != 0 ? string.Empty : caps.Name ?? string.Empty; }
        catch { return string.Empty; }
    }

    // ── Parsing ──────────────────────────────────────────────────────────────

    /// winmm callback — runs on a driver thread. A short message packs its bytes into param1 (LSB
    /// status).
    private void Callback(nint handle, int message, nint instance, nint param1, nint param2)
    {
        if (message != MIM_DATA) return;
        // Only the low three bytes are used. Example: note on, channel 1, note 60, velocity 100
        // arrives as 0x643C90 → 0x90, 0x3C, 0x64.
        uint packed = (uint)param1.ToInt64();
        byte status = (byte)(packed & 0xFF);
        // Only as many bytes as the status defines are taken, so leftover upper bits never reach
        // the parser as data.
        byte[] bytes = ShortMessageLength(status) switch
        {
            1 => new[] { status },
            2 => new[] { status, (byte)((packed >> 8) & 0xFF) },
            _ => new[] { status, (byte)((packed >> 8) & 0xFF), (byte)((packed >> 16) & 0xFF) },
        };

        // Hop to the UI thread, where the parser state lives and the triggered actions run.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) { Process(bytes); return; }    // no application — parse inline
        // BeginInvoke returns at once, so the driver thread is never held up by trigger actions.
        dispatcher.BeginInvoke(() => Process(bytes));
    }

    /// Total byte length of a short MIDI message identified by its status byte.
    private static int ShortMessageLength(byte status) => status switch
    {
        >= 0xF8 => 1,                 // clock, start, stop, continue, active sensing, reset
        0xF1 or 0xF3 => 2,            // time-code quarter frame, song select
        0xF2 => 3,                    // song position
        >= 0xF6 => 1,                 // tune request, end of exclusive
        >= 0xF0 => 1,                 // SysEx start, undefined system-common
        _ => ((status & 0xF0) is 0xC0 or 0xD0) ? 2 : 3,
    };

    /// Feed every byte received on any input through one MIDI stream parser (running status,
    /// real-time bytes ignored). SysEx is walked through, never decoded.
    private void Process(byte[] bytes)
    {
        foreach (byte b in bytes)
        {
            // Real-time bytes may fall between a message's data bytes; skipping them without
            // clearing the buffer keeps that message intact.
            if (b >= 0xF8) continue;                  // real-time: clock/start/stop/active-sensing — no running-status effect
            if (b == 0xF0) { _inSysex = true; continue; }          // SysEx start
            if (b == 0xF7) { _inSysex = false; continue; }         // SysEx end
            // Until 0xF7 arrives, every byte below 0xF8 is dropped, status bytes included.
            if (_inSysex) continue;                                 // SysEx data byte — ignore
            if (b >= 0x80)
            {
                // New status. System-common (F1–F6, 0xF8+ no — those are real-time) cancel running
                // status and consume 0–2 data bytes we don't want; channel messages update it.
                if (b < 0xF0) _runningStatus = b;
                else { _runningStatus = 0; _sysCommonRemaining = SystemCommonDataBytes(b); }
                // Data bytes of an interrupted, incomplete message are discarded.
                _dataBuffer.Clear();
            }
            else if (_sysCommonRemaining > 0)
            {
                _sysCommonRemaining--;               // data byte of an ignored system-common message
            }
            else if (_runningStatus >= 0x80)
            {
                // With no running status, as after a system-common message, stray data bytes are
                // dropped.
                _dataBuffer.Add(b);
                DispatchIfComplete();
            }
        }
    }

    private void DispatchIfComplete()
    {
        // The running status stays set after a message completes, so further data without a new
        // status byte repeats the same kind.
        int kind = _runningStatus & 0xF0;
        int channel = _runningStatus & 0x0F;

        switch (kind)
        {
            case 0x80:            // note off — ignore
            case 0x90:            // note on
            case 0xA0:            // poly aftertouch — ignore
            case 0xB0:            // control change
            case 0xE0:            // pitch = 2 bytes
            {
                if (_dataBuffer.Count != 2) return;
                int number = _dataBuffer[0], value = _dataBuffer[1];
                _dataBuffer.Clear();
                // A note on with velocity 0 counts as a note off and fires nothing.
                if (kind == 0x90 && value > 0)
                    Emit(new MidiTrigger(MidiTriggerKind.NoteOn, channel, number));
                else if (kind == 0xB0)
                {
                    // Fires on a low→high transition (crossing 64). While learning, every high value fires
                    // — a toggle that never drops low again would otherwise be unlearnable;
                    // otherwise re-fire only after dropping below 64 (sustain-pedal semantics).
                    var key = (channel << 8) | number;
                    // A controller not seen before reads as 0, so its first value of 64 or more
                    // fires.
                    _lastCc.TryGetValue(key, out var last);
                    // Recorded on every message, learning or not, so the edge test always compares
                    // with the actual previous value.
                    _lastCc[key] = value;
                    // Example outside learning: values 0, 70, 90, 30, 100 fire at 70 and 100 only.
                    if (Learning ? value >= 64 : last < 64 && value >= 64)
                        Emit(new MidiTrigger(MidiTriggerKind.ControlChange, channel, number));
                }
                break;
            }
            case 0xC0:            // program change = 1 byte
            case 0xD0:            // channel pressure = 1 byte, ignored but must be consumed
            {
                if (_dataBuffer.Count != 1) return;
                byte program = _dataBuffer[0];
                _dataBuffer.Clear();
                if (kind == 0xC0)
                    Emit(new MidiTrigger(MidiTriggerKind.ProgramChange, channel, program));
                break;
            }
            default:
                _dataBuffer.Clear();
                break;
        }
    }

    /// While capturing (MIDI learn), the message goes to the capture handler instead of to the
    /// trigger table — so pressing a pad to *bind* it can't also fire that binding's action.
    private void Emit(MidiTrigger trigger)
    {
        if (Learning)
        {
            // State is cleared before the handler runs, so the handler may call BeginLearn again,
            // and each learn captures exactly one message.
            Learning = false;
            var handler = _onLearn;
            _onLearn = null;
            handler?.Invoke(trigger);
            return;
        }
        OnTrigger?.Invoke(trigger);
    }

    /// Data-byte count of an ignored system-common message (F1–F6) — these cancel running status
    /// (only 0xF8+ real-time bytes don't) and must have their data bytes consumed like channel
    /// messages, or they'd be read as trigger data.
    private static int SystemCommonDataBytes(byte status) => status switch
    {
        0xF1 or 0xF3 => 1,        // MTC quarter frame, song select
        0xF2 => 2,                // song position
        _ => 0,                   // 0xF6 tune request, 0xF7 EOX
    };
}
