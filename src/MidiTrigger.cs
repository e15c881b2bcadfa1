namespace VelteVo;

/// <summary>A learned MIDI remote trigger: the message kind, its channel and its first data byte.</summary>
public readonly record struct MidiTrigger(MidiTriggerKind Kind, int Channel, int Data1);
