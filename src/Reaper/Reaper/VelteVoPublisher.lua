-- VelteVo Publisher Script 1.17: the small script that runs inside REAPER for VelteVo's REAPER edition.
--
-- It runs in REAPER's deferred loop. VelteVo writes one batch of commands a file, cmd-NNNNNNNN.txt, into its
-- folder (<ApplicationData>/VelteVo/reaper); this script does them through REAPER's script API in sequence
-- order and deletes each file. It publishes state.json (at least twice a second, the app's heartbeat) and
-- catalogue.json (the project's markers and regions, on hello and whenever they change) in the same folder,
-- each written to a temporary file and renamed, so the app never reads half a file. Transport and tempo
-- reach the app through REAPER's own OSC control surface, not through this script.

local SCRIPT_VERSION = "1.17"
local PROTOCOL = 1

-- Main-section actions the commands need that have no function of their own in the script API.
local ACTION_RECORD = 1013             -- Transport: Record
local ACTION_METRONOME = 40364         -- Options: Toggle metronome
local ACTION_TIMECODE_SYNC = 40620     -- Transport: Toggle external timecode synchronization
local ACTION_MIDI_RESET = 40345        -- Send all-notes-off and all-sounds-off to all MIDI outputs/plug-ins
local ACTION_REFRESH_SURFACES = 41743  -- Control surface: Refresh all surfaces

local STATE_EVERY = 0.5       -- seconds between two state writes; the app counts the link up while < 3 s old
local CATALOGUE_EVERY = 1.0   -- seconds between two looks for changed markers and regions
local POLL_EVERY = 0.05       -- seconds between two looks for command files

local SEP = package.config:sub(1, 1)

--- The folder ReaperLink.Folder names: .NET's ApplicationData is %APPDATA% on Windows and
--- $XDG_CONFIG_HOME (else ~/.config) elsewhere.
local function app_folder()
  local base
  if reaper.GetOS():match("^Win") then
    base = os.getenv("APPDATA")
  else
    base = os.getenv("XDG_CONFIG_HOME")
    if not base or base:sub(1, 1) ~= "/" then base = (os.getenv("HOME") or "") .. "/.config" end
  end
  return base .. SEP .. "VelteVo" .. SEP .. "reaper"
end

local folder = app_folder()
reaper.RecursiveCreateDirectory(folder, 0)

local function path_of(name) return folder .. SEP .. name end

-- ---------------------------------------------------------------------------------------------
-- JSON: REAPER's Lua has no JSON library, and the two files need only objects, arrays, strings
-- and numbers.

local ESCAPES = { ['"'] = '\\"', ['\\'] = '\\\\', ['\n'] = '\\n', ['\r'] = '\\r', ['\t'] = '\\t' }

local function jstr(s)
  return '"' .. (tostring(s):gsub('[%c"\\]', function(c)
    return ESCAPES[c] or string.format("\\u%04x", c:byte())
  end)) .. '"'
end

--- Numbers always with a '.' decimal point, whatever the C locale says, and no NaN or infinity, which
--- JSON can't hold.
local function jnum(n)
  if n == nil or n ~= n or n == math.huge or n == -math.huge then return "null" end
  if math.type(n) == "integer" then return tostring(n) end
  return (string.format("%.15g", n):gsub(",", "."))
end

--- fields is a list of {name, encoded value}; a nil value leaves the field out.
local function jobject(fields)
  local parts = {}
  for _, f in ipairs(fields) do
    if f[2] ~= nil then parts[#parts + 1] = jstr(f[1]) .. ":" .. f[2] end
  end
  return "{" .. table.concat(parts, ",") .. "}"
end

local function jarray(items) return "[" .. table.concat(items, ",") .. "]" end

--- Writes under a temporary name, then renames. Windows won't rename over an existing file, so the old
--- one goes first there.
local function write_file(name, text)
  local target = path_of(name)
  local temp = target .. ".tmp"
  local f = io.open(temp, "wb")
  if not f then return false end
  f:write(text)
  f:close()
  if not os.rename(temp, target) then
    os.remove(target)
    if not os.rename(temp, target) then os.remove(temp); return false end
  end
  return true
end

-- ---------------------------------------------------------------------------------------------
-- What the script remembers between two ticks.

local seq = 0               -- the last command file handled
local last_error = ""       -- what went wrong in the last batch, "" when nothing did
local smooth = false        -- seeks while playing wait for the next bar line
local pending_seek = nil    -- a smooth seek waiting for its bar line
local stop_at = nil         -- {start, end}: stop when playback from inside the span reaches its end
local last_pos = nil        -- the play position of the previous tick
local last_playstate = nil
local last_state_at = -1
local last_catalogue_at = -1
local last_poll_at = -1
local last_catalogue = nil

local function playing() return reaper.GetPlayState() & 1 == 1 end

local function toggle_state(action)
  local s = reaper.GetToggleCommandState(action)
  if s < 0 then return nil end
  return s
end

--- Runs a toggle action only when its state differs from the one asked for.
local function set_toggle(action, on)
  local want = on and 1 or 0
  if reaper.GetToggleCommandState(action) ~= want then reaper.Main_OnCommand(action, 0) end
end

local function tempo_at(t)
  local num, denom, bpm = reaper.TimeMap_GetTimeSigAtTime(0, t)
  return bpm, num * 4 / denom, num, denom
end

--- The bar a time falls in, counted from 1 like REAPER's ruler, with the part of the bar gone as a fraction.
local function bar_at(t)
  local in_measure, measures, measure_beats, full_beats = reaper.TimeMap2_timeToBeats(0, t)
  return measures + 1 + in_measure / measure_beats, full_beats
end

-- ---------------------------------------------------------------------------------------------
-- The two published files.

local function write_state()
  local pos = reaper.GetPlayPosition()
  local cursor = reaper.GetCursorPosition()
  local bpm, per_bar = tempo_at(playing() and pos or cursor)
  write_file("state.json", jobject({
    { "protocol", jnum(PROTOCOL) },
    { "seq", jnum(seq) },
    { "heartbeat", jnum(reaper.time_precise()) },
    { "script", jstr(SCRIPT_VERSION) },
    { "reaper", jstr(reaper.GetAppVersion()) },
    { "playstate", jnum(reaper.GetPlayState()) },
    { "playpos", jnum(pos) },
    { "cursor", jnum(cursor) },
    { "tempo", jnum(bpm) },
    { "beatsPerBar", jnum(per_bar) },
    { "error", jstr(last_error) },
    { "sync", jnum(toggle_state(ACTION_TIMECODE_SYNC)) },
    { "smoothseek", jstr(smooth and "on" or "off") },
    { "metronome", jnum(toggle_state(ACTION_METRONOME)) },
  }))
  last_state_at = reaper.time_precise()
end

--- Every marker and region of the current project, in timeline order.
local function project_cues()
  local cues, i = {}, 0
  while true do
    local found, is_region, pos, region_end, name, number = reaper.EnumProjectMarkers3(0, i)
    if found == 0 then break end
    cues[#cues + 1] = { region = is_region, pos = pos, stop = region_end, name = name, number = number }
    i = i + 1
  end
  return cues
end

local function catalogue_text()
  local markers, regions = {}, {}
  for _, c in ipairs(project_cues()) do
    local bar, beats = bar_at(c.pos)
    if c.region then
      local end_bar, end_beats = bar_at(c.stop)
      regions[#regions + 1] = jobject({
        { "number", jnum(c.number) }, { "position", jnum(c.pos) }, { "end", jnum(c.stop) },
        { "beats", jnum(beats) }, { "endBeats", jnum(end_beats) },
        { "bar", jnum(bar) }, { "endBar", jnum(end_bar) }, { "name", jstr(c.name) },
      })
    else
      markers[#markers + 1] = jobject({
        { "number", jnum(c.number) }, { "position", jnum(c.pos) },
        { "beats", jnum(beats) }, { "bar", jnum(bar) }, { "name", jstr(c.name) },
      })
    end
  end
  local bpm, per_bar, num, denom = tempo_at(0)
  local _, project_path = reaper.EnumProjects(-1, "")
  project_path = project_path or ""
  local project = project_path:match("([^/\\]+)$") or ""
  return jobject({
    { "markers", jarray(markers) },
    { "regions", jarray(regions) },
    { "tempo", jnum(bpm) },
    { "beatsPerBar", jnum(per_bar) },
    { "timeSignature", jstr(string.format("%d/%d", num, denom)) },
    { "project", jstr((project:gsub("%.[Rr][Pp][Pp]$", ""))) },
    { "projectPath", jstr(project_path) },
  })
end

--- Writes the catalogue when it changed, or always when forced (a hello must see a fresh file).
local function publish_catalogue(force)
  local text = catalogue_text()
  if force or text ~= last_catalogue then
    if write_file("catalogue.json", text) then last_catalogue = text end
  end
  last_catalogue_at = reaper.time_precise()
end

-- ---------------------------------------------------------------------------------------------
-- The commands (ReaperAction.cs builds them; one a line).

local function find_cue(number, region)
  for _, c in ipairs(project_cues()) do
    if c.number == number and c.region == region then return c end
  end
  return nil
end

--- A seek while playing with smooth seek on waits for the next bar line; otherwise it moves now.
local function seek(t)
  if smooth and playing() then
    pending_seek = t
  else
    pending_seek = nil
    reaper.SetEditCurPos(t, true, true)
  end
end

--- REAPER's own bars: the same place in the bar, the given number of bars earlier, never before 0.
local function bars_before(t, bars)
  local in_measure, measures = reaper.TimeMap2_timeToBeats(0, t)
  return math.max(0, reaper.TimeMap2_beatsToTime(0, in_measure, measures - bars))
end

local function number_arg(s) return tonumber(s) end

local function switch_arg(s)
  if s == "on" or s == "1" then return true end
  if s == "off" or s == "0" then return false end
  return nil
end

local commands = {}

function commands.marker(a)
  local c = find_cue(number_arg(a), false)
  if not c then return "no marker " .. a end
  seek(c.pos)
end

function commands.region(a)
  local c = find_cue(number_arg(a), true)
  if not c then return "no region " .. a end
  seek(c.pos)
end

function commands.seek(a)
  local t = number_arg(a)
  if not t then return "bad seek " .. a end
  seek(t)
end

function commands.seekbars(a)
  local t, bars = a:match("^(%S+)%s+(%S+)$")
  t, bars = tonumber(t), tonumber(bars)
  if not t or not bars then return "bad seekbars " .. a end
  seek(bars_before(t, bars))
end

--- Moves the play position to the given place at once, past any smooth seek.
function commands.nudge(a)
  local t = number_arg(a)
  if not t then return "bad nudge " .. a end
  pending_seek = nil
  reaper.SetEditCurPos(t, false, true)
end

function commands.play()
  if not playing() then reaper.OnPlayButton() end
end

function commands.stop()
  pending_seek = nil
  reaper.OnStopButton()
end

function commands.record() reaper.Main_OnCommand(ACTION_RECORD, 0) end

function commands.midireset() reaper.Main_OnCommand(ACTION_MIDI_RESET, 0) end

--- The surfaces' refresh makes REAPER's OSC surface send the play state, the position and the tempo again.
function commands.resend() reaper.Main_OnCommand(ACTION_REFRESH_SURFACES, 0) end

commands.refresh = commands.resend

function commands.loop(a)
  if a == "off" then reaper.GetSetRepeat(0); return end
  local s, e = a:match("^(%S+)%s+(%S+)$")
  s, e = tonumber(s), tonumber(e)
  if not s or not e then return "bad loop " .. a end
  reaper.GetSet_LoopTimeRange(true, true, s, e, false)
  reaper.GetSetRepeat(1)
end

function commands.stopat(a)
  if a == "off" then stop_at = nil; return end
  local s, e = a:match("^(%S+)%s+(%S+)$")
  s, e = tonumber(s), tonumber(e)
  if not s or not e then return "bad stopat " .. a end
  stop_at = { s, e }
end

function commands.smooth(a)
  local on = switch_arg(a)
  if on == nil then return "bad smooth " .. a end
  smooth = on
  if not on then pending_seek = nil end
end

function commands.sync(a)
  local on = switch_arg(a)
  if on == nil then return "bad sync " .. a end
  set_toggle(ACTION_TIMECODE_SYNC, on)
end

function commands.metronome(a)
  local on = switch_arg(a)
  if on == nil then return "bad metronome " .. a end
  set_toggle(ACTION_METRONOME, on)
end

function commands.hello() publish_catalogue(true) end

-- The state written after every batch answers pos; bye leaves nothing armed behind the app.
function commands.pos() end

function commands.bye()
  stop_at = nil
  pending_seek = nil
end

local function run_line(line)
  local word, rest = line:match("^%s*(%S+)%s*(.-)%s*$")
  if not word then return nil end
  local command = commands[word]
  if not command then return "unknown command " .. word end
  return command(rest)
end

--- Handles every waiting cmd file, lowest number first. A file still being written is named .tmp and waits.
local function handle_commands()
  local files = {}
  reaper.EnumerateFiles(folder, -1) -- forgets REAPER's cached listing of the folder
  local i = 0
  while true do
    local name = reaper.EnumerateFiles(folder, i)
    if not name then break end
    local n = name:match("^cmd%-(%d+)%.txt$")
    if n then files[#files + 1] = { tonumber(n), name } end
    i = i + 1
  end
  if #files == 0 then return false end
  table.sort(files, function(a, b) return a[1] < b[1] end)
  for _, file in ipairs(files) do
    local path = path_of(file[2])
    local f = io.open(path, "rb")
    if f then
      local text = f:read("a") or ""
      f:close()
      local batch_error = ""
      for line in text:gmatch("[^\r\n]+") do
        local ok, problem = pcall(run_line, line)
        if not ok then problem = tostring(problem) end
        if problem and batch_error == "" then batch_error = problem end
      end
      last_error = batch_error
      seq = math.max(seq, file[1])
    end
    os.remove(path)
  end
  return true
end

-- ---------------------------------------------------------------------------------------------
-- The transport watch: stop at an armed end and smooth seeks on the bar line.

local function watch_transport()
  local pos = reaper.GetPlayPosition()
  if playing() and last_pos then
    if stop_at and last_pos >= stop_at[1] and last_pos < stop_at[2] and pos >= stop_at[2] then
      local stop_end = stop_at[2]
      stop_at = nil
      reaper.OnStopButton()
      reaper.SetEditCurPos(stop_end, false, false)
      pos = stop_end
    elseif pending_seek then
      local _, before = reaper.TimeMap2_timeToBeats(0, last_pos)
      local _, now = reaper.TimeMap2_timeToBeats(0, pos)
      if now ~= before then
        reaper.SetEditCurPos(pending_seek, true, true)
        pending_seek = nil
        pos = reaper.GetPlayPosition()
      end
    end
  end
  if pending_seek and not playing() then
    reaper.SetEditCurPos(pending_seek, true, true)
    pending_seek = nil
  end
  last_pos = pos
end

local function tick()
  local now = reaper.time_precise()
  local handled = false
  if now - last_poll_at >= POLL_EVERY then
    last_poll_at = now
    handled = handle_commands()
  end
  watch_transport()
  if now - last_catalogue_at >= CATALOGUE_EVERY then publish_catalogue(false) end
  local playstate = reaper.GetPlayState()
  if handled or playstate ~= last_playstate or now - last_state_at >= STATE_EVERY then
    last_playstate = playstate
    write_state()
  end
end

local function loop()
  local ok, problem = pcall(tick)
  if not ok then last_error = tostring(problem) end
  reaper.defer(loop)
end

loop()
