-- A plain stand-in of REAPER (a host program that can't be had here) for VelteVo's Publisher Script.
--
-- It offers only the reaper.* members the script calls, over a small project (three markers, two regions,
-- 120 BPM in 4/4, a transport that moves while playing, a loop, a metronome, timecode sync), runs REAPER's
-- deferred loop, and sends the OSC that REAPER's own "veltevo" control surface sends to the app: /time,
-- /play, /stop and /tempo/raw, as floats, over UDP to 127.0.0.1 only.
--
-- Start (Debian: apt-get install lua5.4 lua-socket), from the repository's root:
--   lua5.4 stubs/reaper/host.lua [--script FILE] [--resource DIR] [--osc PORT] [--seconds N]
-- --script   the script to run (default: the bundled src/Reaper/Reaper/VelteVoPublisher.lua; when --resource
--            holds Scripts/__startup.lua and no --script is given, that runs instead, as REAPER does)
-- --resource REAPER's resource folder, what GetResourcePath answers (default: the current folder)
-- --osc      the app's OSC port (default 9000, ReaperLink.DefaultAppPort)
-- --seconds  quit after this long (default: run until killed)
-- The script finds the app's folder as REAPER's would: %APPDATA% on Windows, else $XDG_CONFIG_HOME or
-- ~/.config, then VelteVo/reaper. Set XDG_CONFIG_HOME to give it a folder of its own.

local socket = require("socket")

local SEP = package.config:sub(1, 1)
local WINDOWS = SEP == "\\"
local here = (arg[0]:match("^(.*)[/\\]") or ".")

local options = { osc = 9000, resource = "." }
do
  local i = 1
  while arg[i] do
    local key = arg[i]:match("^%-%-(%a+)$")
    if not key or not arg[i + 1] then error("usage: host.lua [--script FILE] [--resource DIR] [--osc PORT] [--seconds N]") end
    options[key] = arg[i + 1]
    i = i + 2
  end
end
local osc_port = tonumber(options.osc)
local quit_after = tonumber(options.seconds)

-- ---------------------------------------------------------------------------------------------
-- The project.

local TEMPO, NUM, DENOM = 120, 4, 4
local project_file = options.resource .. SEP .. "Stand-in Show.rpp"
-- Timeline order, markers and regions mixed, as EnumProjectMarkers3 lists them.
local cues = {
  { region = true, pos = 0, stop = 30, name = "Song A", number = 1 },
  { region = false, pos = 0, name = "Intro", number = 1 },
  { region = false, pos = 16, name = "Verse", number = 2 },
  { region = true, pos = 32, stop = 64, name = "Song B", number = 2 },
  { region = false, pos = 40, name = "Outro", number = 3 },
}

local transport = {
  playing = false, recording = false,
  pos = 0, cursor = 0,          -- pos is where playback is; the edit cursor stays put while playing
  repeat_on = false, loop_start = 0, loop_end = 0,
  metronome = false, sync = false, midi_resets = 0,
}
local last_tick = socket.gettime()

local function seconds_per_beat() return 60 / TEMPO end

--- Moves the play position on by the wall time gone, wrapping inside the loop while repeat is on.
local function advance(now)
  if transport.playing then
    transport.pos = transport.pos + (now - last_tick)
    local len = transport.loop_end - transport.loop_start
    if transport.repeat_on and len > 0 and transport.pos >= transport.loop_end then
      transport.pos = transport.loop_start + (transport.pos - transport.loop_start) % len
    end
  end
  last_tick = now
end

-- ---------------------------------------------------------------------------------------------
-- The OSC REAPER's surface sends: one message a datagram, float arguments.

local udp = assert(socket.udp())
assert(udp:setpeername("127.0.0.1", osc_port))

local function padded(s) return s .. string.rep("\0", 4 - #s % 4) end

local function send_osc(address, value)
  udp:send(padded(address) .. padded(",f") .. string.pack(">f", value))
end

local sent_playing = nil
local sent_time = nil

local function send_all()
  send_osc("/play", transport.playing and 1 or 0)
  send_osc("/stop", transport.playing and 0 or 1)
  send_osc("/time", transport.playing and transport.pos or transport.cursor)
  send_osc("/tempo/raw", TEMPO)
  sent_playing = transport.playing
end

--- Sends what changed: the transport on a start or stop, the time while playing or when the cursor moved.
local function send_changes()
  if sent_playing ~= transport.playing then
    send_osc("/play", transport.playing and 1 or 0)
    send_osc("/stop", transport.playing and 0 or 1)
    sent_playing = transport.playing
  end
  local t = transport.playing and transport.pos or transport.cursor
  if transport.playing or t ~= sent_time then
    send_osc("/time", t)
    sent_time = t
  end
end

-- ---------------------------------------------------------------------------------------------
-- The script API, only the members the Publisher Script calls.

local deferred = {}
local listing = {}

local function shell_quote(s)
  if WINDOWS then return '"' .. s .. '"' end
  return "'" .. s:gsub("'", "'\\''") .. "'"
end

local function list_folder(path)
  local names = {}
  local pipe = io.popen((WINDOWS and "dir /b " or "ls -1 ") .. shell_quote(path) .. (WINDOWS and " 2>nul" or " 2>/dev/null"))
  if pipe then
    for name in pipe:lines() do names[#names + 1] = name end
    pipe:close()
  end
  return names
end

local ACTIONS = {
  [1013] = function()                -- Transport: Record
    transport.playing, transport.recording, transport.pos = true, true, transport.cursor
  end,
  [40364] = function() transport.metronome = not transport.metronome end,
  [40620] = function() transport.sync = not transport.sync end,
  [40345] = function() transport.midi_resets = transport.midi_resets + 1 end,
  [41743] = function() send_all() end, -- Control surface: Refresh all surfaces
}

reaper = {}

function reaper.defer(fn) deferred[#deferred + 1] = fn end
function reaper.time_precise() return socket.gettime() end
function reaper.GetOS() return WINDOWS and "Win64" or "Other" end
function reaper.GetAppVersion() return "7.0/stand-in" end
function reaper.GetResourcePath() return options.resource end

function reaper.RecursiveCreateDirectory(path)
  os.execute((WINDOWS and "mkdir " or "mkdir -p ") .. shell_quote(path) .. (WINDOWS and " 2>nul" or ""))
  return 1
end

--- A negative index rereads the folder, as REAPER forgets its cached listing then.
function reaper.EnumerateFiles(path, index)
  if index < 0 then listing = list_folder(path); return nil end
  return listing[index + 1]
end

function reaper.GetPlayState()
  return (transport.playing and 1 or 0) | (transport.recording and 4 or 0)
end

function reaper.GetPlayPosition() return transport.playing and transport.pos or transport.cursor end
function reaper.GetCursorPosition() return transport.cursor end

function reaper.SetEditCurPos(time, moveview, seekplay)
  transport.cursor = time
  if transport.playing and seekplay then transport.pos = time end
end

function reaper.OnPlayButton()
  if not transport.playing then transport.playing, transport.pos = true, transport.cursor end
end

--- REAPER's default: on stop the play cursor goes back to the edit cursor.
function reaper.OnStopButton()
  transport.playing, transport.recording = false, false
end

function reaper.Main_OnCommand(command)
  local action = ACTIONS[command]
  if action then action() else io.stderr:write("stand-in: no action " .. tostring(command) .. "\n") end
end

function reaper.GetToggleCommandState(command)
  if command == 40364 then return transport.metronome and 1 or 0 end
  if command == 40620 then return transport.sync and 1 or 0 end
  return -1
end

--- The script sets only the loop range.
function reaper.GetSet_LoopTimeRange(_, _, start, stop)
  transport.loop_start, transport.loop_end = start, stop
end

--- The script only clears (0) or sets (1) repeat.
function reaper.GetSetRepeat(value) transport.repeat_on = value == 1 end

function reaper.TimeMap_GetTimeSigAtTime() return NUM, DENOM, TEMPO end

--- Beats since the bar, bars (from 0), beats a bar, all beats.
function reaper.TimeMap2_timeToBeats(_, time)
  local beats = time / seconds_per_beat()
  local measures = math.floor(beats / NUM)
  return beats - measures * NUM, measures, NUM, beats
end

function reaper.TimeMap2_beatsToTime(_, beats, measures)
  return ((measures or 0) * NUM + beats) * seconds_per_beat()
end

function reaper.EnumProjectMarkers3(_, index)
  local c = cues[index + 1]
  if not c then return 0 end
  return index + 1, c.region, c.pos, c.stop or 0, c.name, c.number, 0
end

--- The script asks only for the current project (-1).
function reaper.EnumProjects() return {}, project_file end

-- ---------------------------------------------------------------------------------------------
-- Start as REAPER does, then run the deferred loop.

local script = options.script
if not script then
  local startup = options.resource .. SEP .. "Scripts" .. SEP .. "__startup.lua"
  local f = io.open(startup, "r")
  if f then f:close(); script = startup
  else script = here .. SEP .. ".." .. SEP .. ".." .. SEP .. "src" .. SEP .. "Reaper" .. SEP .. "Reaper" .. SEP .. "VelteVoPublisher.lua" end
end

local started = socket.gettime()
dofile(script)
send_all()

while not quit_after or socket.gettime() - started < quit_after do
  local now = socket.gettime()
  advance(now)
  local due = deferred
  deferred = {}
  for _, fn in ipairs(due) do fn() end
  send_changes()
  socket.sleep(0.03)
end
