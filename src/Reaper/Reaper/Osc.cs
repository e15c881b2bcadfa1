using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// Just enough OSC (Open Sound Control) to speak to REAPER: one or more address/arguments messages,
/// arguments being integers, floats, strings, booleans and nil.
/// </summary>
public static class Osc
{
    /// <summary>Encodes one OSC message (an address plus its arguments).</summary>
    public static byte[] Encode(string address, IReadOnlyList<OscArgument> args)
    {
        // The address is written as a zero-terminated string padded to a four-byte boundary; the
        // type tags and argument bytes follow it.
        var o = new List<byte>(Padded(address));
        var types = new StringBuilder(",");
        var body = new List<byte>();
        foreach (OscArgument a in args)
        {
            switch (a.Kind)
            {
                // The unchecked cast keeps the two's-complement bits, so -1 goes out as FF FF FF
                // FF.
                case OscArgument.Kinds.Int: types.Append('i'); body.AddRange(BigEndian(unchecked((uint)a.Int))); break;
                // A float is sent as its raw IEEE bits, most significant byte first.
                case OscArgument.Kinds.Float: types.Append('f'); body.AddRange(BigEndian(BitConverter.SingleToUInt32Bits(a.Float))); break;
                case OscArgument.Kinds.String: types.Append('s'); body.AddRange(Padded(a.String ?? "")); break;
                // True, False and nil exist only as type tags and add no bytes to the body.
                case OscArgument.Kinds.True: types.Append('T'); break;
                case OscArgument.Kinds.False: types.Append('F'); break;
                default: types.Append('N'); break;
            }
        }
        // The tag string is padded as well. For example ",if" is three bytes plus a zero, exactly
        // four.
        o.AddRange(Padded(types.ToString()));
        o.AddRange(body);
        return o.ToArray();
    }

    /// <summary>Decodes a packet into its messages: either one message or a bundle of messages.</summary>
    public static List<(string address, IReadOnlyList<OscArgument> args)> Decode(byte[] bytes)
    {
        var outList = new List<(string, IReadOnlyList<OscArgument>)>();
        // A packet counts as a bundle only if it starts with "#bundle" and is at least eight bytes
        // long.
        if (bytes.Length >= 8 && bytes.AsSpan(0, 7).SequenceEqual("#bundle"u8))
        {
            int p = 16; // past "#bundle\0" and the 8-byte time tag
            while (p + 4 <= bytes.Length)
            {
                // An element size with the top bit set turns negative here and ends the loop, as
                // does a size running past the packet.
                int size = unchecked((int)ReadUInt32(bytes, p));
                p += 4;
                if (size <= 0 || p + size > bytes.Length) break;
                // Each element is decoded in turn, so a bundle nested inside a bundle is unpacked
                // as well.
                outList.AddRange(Decode(bytes[p..(p + size)]));
                p += size;
            }
            return outList;
        }
        if (DecodeMessage(bytes) is { } msg) outList.Add(msg);
        return outList;
    }

    private static (string, IReadOnlyList<OscArgument>)? DecodeMessage(byte[] b)
    {
        int p = 0;
        // Without a terminated address there is no message, and the packet yields nothing.
        if (ReadString(b, p) is not { } addr) return null;
        string address = addr.s;
        p = addr.next;
        var args = new List<OscArgument>();
        if (p >= b.Length || b[p] != (byte)',') return (address, args); // no type tags: no arguments
        if (ReadString(b, p) is not { } types) return (address, args);
        p = types.next;
        // Skip(1) passes over the leading comma.
        foreach (char t in types.s.Skip(1))
        {
            switch (t)
            {
                case 'i':
                    // A truncated argument ends decoding, and the arguments read so far are still
                    // returned.
                    if (p + 4 > b.Length) return (address, args);
                    args.Add(OscArgument.OfInt(unchecked((int)ReadUInt32(b, p)))); p += 4; break;
                case 'f':
                    if (p + 4 > b.Length) return (address, args);
                    args.Add(OscArgument.OfFloat(BitConverter.UInt32BitsToSingle(ReadUInt32(b, p)))); p += 4; break;
                case 's':
                    if (ReadString(b, p) is not { } s) return (address, args);
                    args.Add(OscArgument.OfString(s.s)); p = s.next; break;
                case 'T': args.Add(new OscArgument(OscArgument.Kinds.True, 0, 0f, null)); break;
                case 'F': args.Add(new OscArgument(OscArgument.Kinds.False, 0, 0f, null)); break;
                case 'N': args.Add(new OscArgument(OscArgument.Kinds.Null, 0, 0f, null)); break;
                default: return (address, args); // a type we don't use: keep what we have
            }
        }
        return (address, args);
    }

    /// <summary>A string as OSC stores it: its text, a zero, then zeros to the next four-byte boundary.</summary>
    private static byte[] Padded(string s)
    {
        // At least one zero is always added. "abc" becomes 4 bytes and "abcd" becomes 8.
        var o = new List<byte>(Encoding.UTF8.GetBytes(s)) { 0 };
        while (o.Count % 4 != 0) o.Add(0);
        return o.ToArray();
    }

    /// <summary>
    /// OSC numbers are big-endian whatever the machine's byte order.
    /// </summary>
    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    private static uint ReadUInt32(byte[] b, int p) => ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];

    /// <summary>Reads an OSC string at <paramref name="p"/>, returning its text and the offset just past it.</summary>
    private static (string s, int next)? ReadString(byte[] b, int p)
    {
        if (p >= b.Length) return null;
        int end = Array.IndexOf(b, (byte)0, p);
        if (end < 0) return null;
        string s = Encoding.UTF8.GetString(b, p, end - p);
        // This assumes the string started on a four-byte boundary. A terminator at offset 5 gives
        // next 8, and one at 8 gives 12.
        int next = (end / 4 + 1) * 4;
        return (s, next);
    }
}
