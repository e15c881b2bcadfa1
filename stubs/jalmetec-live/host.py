#!/usr/bin/env python3
"""A plain stand-in for Jalmetec Live's Control Script host, which can't be had here.

It holds a small song (named cue points, tempo, signature, a transport whose position moves while
playing, loop, launch quantisation, metronome, record), offers only the host members VelteVo's
Control Script calls (a `Live` module, c_instance.song() and log_message, the song's members), loads
the script the way Live loads a remote script (a folder's __init__.py, create_instance(c_instance))
and calls update_display about ten times a second, as Live does. It stops after --seconds, on
Ctrl+C or SIGTERM, calling disconnect.

    python3 stubs/jalmetec-live/host.py                      # the script in src/Jalmetec/Live
    python3 stubs/jalmetec-live/host.py "<User Library>/Remote Scripts/VelteVo"
"""
import argparse
import importlib.util
import math
import os
import signal
import sys
import time
import types

TICK_SECONDS = 0.1
VERSION = (12, 1, 5)


class Quantization(object):
    """The launch quantisations the song can hold, as bars (0 = none)."""
    q_no_q = 0
    q_bar = 1


class Application(object):
    def get_major_version(self):
        return VERSION[0]

    def get_minor_version(self):
        return VERSION[1]

    def get_bugfix_version(self):
        return VERSION[2]


class CuePoint(object):
    def __init__(self, song, name, time):
        self._song = song
        self.name = name
        self.time = time

    def jump(self):
        self._song.jump_to(self.time)


class Song(object):
    def __init__(self):
        self.cue_points = [CuePoint(self, name, at) for name, at in
                           (("Intro", 0.0), ("Verse One", 16.0), ("Big Chorus", 48.0), ("Outro", 80.0))]
        self.tempo = 120.0
        self.signature_numerator = 4
        self.signature_denominator = 4
        self.is_playing = False
        self.record_mode = False
        self.current_song_time = 0.0
        self.loop = False
        self.loop_start = 0.0
        self.loop_length = 16.0
        self.metronome = False
        self.clip_trigger_quantization = Quantization.q_no_q
        # (beat at which to jump, target) while a quantised jump waits for its bar line.
        self._pending_jump = None

    def continue_playing(self):
        self.is_playing = True

    def stop_playing(self):
        self.is_playing = False
        self.record_mode = False
        self._pending_jump = None

    def jump_to(self, beats):
        bars = self.clip_trigger_quantization
        if self.is_playing and bars:
            length = bars * self.signature_numerator * 4.0 / self.signature_denominator
            self._pending_jump = ((math.floor(self.current_song_time / length) + 1) * length, beats)
        else:
            self.current_song_time = beats

    def advance(self, seconds):
        """Moves the playhead by the time that passed, taking a waiting jump and the loop."""
        if not self.is_playing:
            return
        now = self.current_song_time
        later = now + seconds * self.tempo / 60.0
        loop_end = self.loop_start + self.loop_length
        if self._pending_jump is not None and later >= self._pending_jump[0]:
            at, target = self._pending_jump
            self._pending_jump = None
            later = target + (later - at)
        elif self.loop and now < loop_end <= later:
            later = self.loop_start + (later - loop_end)
        self.current_song_time = later


class CInstance(object):
    def __init__(self, song):
        self._song = song

    def song(self):
        return self._song

    def log_message(self, text):
        print(text, file=sys.stderr, flush=True)


def load_script(path):
    """Imports a remote script folder's __init__.py (or a script file) as Live does."""
    if os.path.isdir(path):
        path = os.path.join(path, "__init__.py")
    spec = importlib.util.spec_from_file_location("VelteVo", path)
    module = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(module)
    return module


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    default = os.path.join(here, "..", "..", "src", "Jalmetec", "Live", "VelteVoRemoteScript.py")
    parser = argparse.ArgumentParser(description="Jalmetec Live stand-in")
    parser.add_argument("script", nargs="?", default=default,
                        help="a remote script folder (Remote Scripts/VelteVo) or script file")
    parser.add_argument("--seconds", type=float, default=None, help="quit after this long")
    args = parser.parse_args()

    live = types.ModuleType("Live")
    live.Application = types.SimpleNamespace(get_application=Application)
    live.Song = types.SimpleNamespace(Quantization=Quantization)
    sys.modules["Live"] = live

    song = Song()
    surface = load_script(args.script).create_instance(CInstance(song))
    surface.refresh_state()
    surface.build_midi_map(None)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("Jalmetec Live stand-in running %s" % os.path.abspath(args.script), flush=True)

    deadline = None if args.seconds is None else time.monotonic() + args.seconds
    last = time.monotonic()
    try:
        while deadline is None or time.monotonic() < deadline:
            time.sleep(TICK_SECONDS)
            now = time.monotonic()
            song.advance(now - last)
            last = now
            surface.update_display()
    except KeyboardInterrupt:
        pass
    finally:
        surface.disconnect()


if __name__ == "__main__":
    main()
