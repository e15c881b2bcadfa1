# VelteVo's Control Script for Jalmetec Live.
#
# LiveScriptInstaller writes this file as Remote Scripts/VelteVo/__init__.py; Live loads it as a
# control surface through create_instance and calls update_display on its own schedule (about ten
# times a second). The script owns UDP 127.0.0.1:11010 and speaks the app's protocol (LiveLink,
# LiveSync, LiveController): one UTF-8 command per datagram, numbers culture-invariant, beats F6.
# Live runs scripts on its main thread, so the socket never blocks: each tick reads every waiting
# command, then pushes whatever changed since the app was last told.

import socket

import Live

VERSION = "1.17"
PROTOCOL = 1
PORT = 11010
# The app measures positions in frames at 30 per second.
CLOCKS_PER_SECOND = 30


def create_instance(c_instance):
    return VelteVo(c_instance)


class VelteVo(object):
    def __init__(self, c_instance):
        self._c = c_instance
        self._sock = None
        self._bind_logged = False
        # The app that spoke last; reports go to it. Its ephemeral port changes when it restarts.
        self._peer = None
        # The last text of each report sent to the peer, so only changes are pushed.
        self._told = {}
        self._stop_at = None
        self._last_beats = None
        # The launch quantisation in force before "quant bar", for "quant restore".
        self._saved_quant = None
        self._open()

    # Members the host calls on every control surface.

    def disconnect(self):
        if self._sock is not None:
            if self._peer is not None:
                self._send("bye", self._peer)
            self._sock.close()
            self._sock = None

    def refresh_state(self):
        # A new peer or a refresh gets every report again.
        self._told = {}

    def build_midi_map(self, midi_map_handle):
        # This surface maps no MIDI; the host asks anyway.
        pass

    def update_display(self):
        if self._sock is None:
            self._open()
            if self._sock is None:
                return
        self._receive()
        self._watch_stop()
        if self._peer is not None:
            self._push()

    # The socket.

    def _open(self):
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        try:
            sock.bind(("127.0.0.1", PORT))
            sock.setblocking(False)
        except OSError as e:
            sock.close()
            # Another copy may hold the port; the next tick tries again, logged once.
            if not self._bind_logged:
                self._c.log_message("VelteVo: can't open UDP %d: %s" % (PORT, e))
                self._bind_logged = True
            return
        self._sock = sock
        self._c.log_message("VelteVo %s listening on 127.0.0.1:%d" % (VERSION, PORT))

    def _send(self, text, addr):
        try:
            self._sock.sendto(text.encode("utf-8"), addr)
        except OSError:
            pass

    def _receive(self):
        while self._sock is not None:
            try:
                data, addr = self._sock.recvfrom(4096)
            except (BlockingIOError, InterruptedError):
                return
            except ConnectionResetError:
                # Windows reports a peer that went away as a reset on the next receive.
                continue
            except OSError:
                return
            text = data.decode("utf-8", "replace").strip()
            try:
                self._handle(text, addr)
            except Exception as e:
                # A malformed command or one the host refuses must not stop the ones after it.
                self._c.log_message("VelteVo: %r failed: %s" % (text, e))

    # Commands.

    def _handle(self, text, addr):
        words = text.split()
        verb, args = words[0], words[1:]
        song = self._c.song()
        if verb == "bye":
            if addr == self._peer:
                self._peer = None
            return
        if addr != self._peer:
            self._peer = addr
            self.refresh_state()
        if verb == "hello":
            self._send("hello %s %d %s" % (VERSION, PROTOCOL, live_version()), addr)
        elif verb == "pos":
            self._tell("pos", self._position(), force=True)
        elif verb == "cues":
            self._tell_cues(force=True)
        elif verb == "play":
            song.continue_playing()
        elif verb == "stop":
            song.stop_playing()
        elif verb == "record":
            song.record_mode = args[0] == "1"
        elif verb == "jump":
            song.current_song_time = self._cues()[int(args[0])].time
        elif verb == "launch":
            # The host's cue jump waits for the launch quantisation while playing; stopped, it
            # moves at once and playback starts there.
            self._cues()[int(args[0])].jump()
            if not song.is_playing:
                song.continue_playing()
        elif verb == "seek":
            song.current_song_time = max(0.0, float(args[0]))
        elif verb == "nudge":
            song.current_song_time = max(0.0, song.current_song_time + float(args[0]))
        elif verb in ("prevcue", "nextcue"):
            self._step_cue(verb == "nextcue")
        elif verb == "loop":
            if args[0] == "off":
                song.loop = False
            else:
                start, end = float(args[0]), float(args[1])
                song.loop_start = start
                song.loop_length = end - start
                song.loop = True
        elif verb == "stopat":
            self._stop_at = None if args[0] == "off" else float(args[0])
        elif verb == "quant":
            if args[0] == "bar":
                if self._saved_quant is None:
                    self._saved_quant = song.clip_trigger_quantization
                song.clip_trigger_quantization = Live.Song.Quantization.q_bar
            elif self._saved_quant is not None:
                song.clip_trigger_quantization = self._saved_quant
                self._saved_quant = None
        elif verb == "metronome":
            song.metronome = args[0] == "1"
        else:
            self._c.log_message("VelteVo: unknown command %r" % text)

    def _step_cue(self, forward):
        now = self._c.song().current_song_time
        cues = self._cues()
        if forward:
            later = [c for c in cues if c.time > now]
            target = later[0] if later else None
        else:
            earlier = [c for c in cues if c.time < now]
            target = earlier[-1] if earlier else None
        if target is not None:
            target.jump()

    def _watch_stop(self):
        # Stops when playback carries the playhead onto the stop point, and leaves it exactly there.
        song = self._c.song()
        beats = song.current_song_time
        if (self._stop_at is not None and song.is_playing and self._last_beats is not None
                and self._last_beats < self._stop_at <= beats):
            song.stop_playing()
            song.current_song_time = self._stop_at
            self._stop_at = None
            beats = song.current_song_time
        self._last_beats = beats

    # Reports.

    def _cues(self):
        # Indices follow the cue points' order in the song, as the app's "Cue #" does.
        return sorted(self._c.song().cue_points, key=lambda c: c.time)

    def _position(self):
        song = self._c.song()
        beats = song.current_song_time
        clock = int(round(beats * 60.0 / song.tempo * CLOCKS_PER_SECOND))
        return "pos %d %.6f" % (clock, beats)

    def _tell(self, key, text, force=False):
        if force or self._told.get(key) != text:
            self._told[key] = text
            self._send(text, self._peer)

    def _tell_cues(self, force=False):
        lines = ["cue %d %.6f %s" % (i, c.time, c.name) for i, c in enumerate(self._cues())]
        if force or self._told.get("cues") != lines:
            self._told["cues"] = lines
            self._send("cues %d" % len(lines), self._peer)
            for line in lines:
                self._send(line, self._peer)

    def _push(self):
        song = self._c.song()
        self._tell("sig", "sig %d %d" % (song.signature_numerator, song.signature_denominator))
        self._tell("tempo", "tempo %.6f" % song.tempo)
        self._tell("metronome", "metronome %d" % bool(song.metronome))
        self._tell("record", "record %d" % bool(song.record_mode))
        self._tell_cues()
        self._tell("playing", "playing %d" % bool(song.is_playing))
        self._tell("pos", self._position())


def live_version():
    app = Live.Application.get_application()
    return "%d.%d.%d" % (app.get_major_version(), app.get_minor_version(), app.get_bugfix_version())
