/*
 * Signs a JSON-serialized value with HMAC-SHA256 and later checks and unwraps it. Seal serializes
 * the value, signs those bytes, and serializes the v/d/s envelope. Open reverses these steps. It
 * returns null on empty input, a version other than 1, a signature mismatch or any exception. Both
 * methods use one key computed at type initialization.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Licensing;

internal static class PayloadProtector
{
    private static readonly byte[] SigningKey = DeriveKey();
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

    private static byte[] DeriveKey()
    {
        byte[] seed = new byte[16]; // placeholder key material
        byte[] mask = new byte[16]; // placeholder key material
        // Interleaves two derived bytes per seed byte: slot 2i is the XOR, and slot 2i+1 is the
        // sum modulo 256. For example, 200 and 100 give 300, which wraps to 44.
        byte[] key = new byte[seed.Length * 2];
        for (int i = 0; i < seed.Length; i++)
        {
            key[i * 2] = (byte)(seed[i] ^ mask[i]);
            key[i * 2 + 1] = (byte)(seed[i] + mask[i]);
        }
        return key;
    }

    private static byte[] ComputeSignature(byte[] data)
    {
        using var hmac = new HMACSHA256(SigningKey);
        return hmac.ComputeHash(data);
    }

    public static byte[]? Seal<T>(T value)
    {
        try
        {
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
            // System.Text.Json writes the byte arrays as base64 strings, so the envelope is plain
            // JSON.
            return JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope { Data = data, Signature = ComputeSignature(data) }, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    public static T? Open<T>(byte[]? data) where T : class
    {
        if (data == null || data.Length == 0)
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(data, SerializerOptions);
            if (envelope == null || envelope.Version != 1)
            {
                return null;
            }
            // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false
            // when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(ComputeSignature(envelope.Data), envelope.Signature))
            {
                return null;
            }
            return JsonSerializer.Deserialize<T>(envelope.Data, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    private sealed class SignedEnvelope
    {
        [JsonPropertyName("v")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("d")]
        public byte[] Data { get; set; } = Array.Empty<byte>();

        [JsonPropertyName("s")]
        public byte[] Signature { get; set; } = Array.Empty<byte>();
    }
}
