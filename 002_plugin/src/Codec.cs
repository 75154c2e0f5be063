/*
 * Packs a kind byte and up to four data bytes into a chat-safe code, and unpacks it again. Encode
 * draws a random four-byte nonce, hashes the shared key followed by that nonce with SHA-256, xors
 * the first six hash bytes over the body, and base32-encodes the nonce plus the masked body behind
 * Prefix. Decode repeats the same keystream to unmask the body. It rejects a body whose first byte
 * is not Magic or whose kind exceeds maxKind. Both sides must use the same prefix, key and
 * maxKind.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MoreGamemodes
{
	// The mod's own updates travel as chat messages. A code is the prefix then 16
	// characters of Crockford base32 over ten bytes: four nonce bytes, then the
	// body (magic, kind, d0..d3) xored with sha256(key | nonce).
	// That's obscurity, not secrecy: it keeps curious players off the wire format.
	internal sealed class Codec
	{
		const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
		const byte Magic = 0xA5;
		static readonly Random rng = new Random();
		public readonly string Prefix;
		readonly string key;
		readonly byte maxKind;

		public Codec(string prefix, string sharedKey, byte maxKind)
		{
			Prefix = prefix;
			key = sharedKey;
			this.maxKind = maxKind;
		}

		public string Encode(byte kind, byte d0, byte d1)
		{
			var pad = new byte[2];
			// This overload fills d2 and d3 with random bytes, so they carry no meaning for
			// callers.
			rng.NextBytes(pad);
			return Encode(kind, d0, d1, pad[0], pad[1]);
		}

		public string Encode(byte kind, byte d0, byte d1, byte d2, byte d3)
		{
			var nonce = new byte[4];
			rng.NextBytes(nonce);
			var body = new byte[6] { Magic, kind, d0, d1, d2, d3 };
			byte[] ks = KeyStream(nonce);
			var datum = new byte[10];
			Array.Copy(nonce, datum, 4);
			for (int i = 0; i < 6; i++) datum[4 + i] = (byte)(body[i] ^ ks[i]);
			// Ten bytes are 80 bits, exactly 16 five-bit characters, so no padded final character
			// is produced.
			return Prefix + Base32(datum);
		}

		public bool Decode(string message, out byte kind, out byte d0, out byte d1)
		{
			return Decode(message, out kind, out d0, out d1, out _, out _);
		}

		public bool Decode(string message, out byte kind, out byte d0, out byte d1, out byte d2, out byte d3)
		{
			kind = d0 = d1 = d2 = d3 = 0;
			if (message == null || !message.StartsWith(Prefix)) return false;
			byte[] b = FromBase32(message.Substring(Prefix.Length).Trim());
			// Sixteen characters give exactly 10 bytes. Other lengths, or any character outside
			// Alphabet, fail here.
			if (b == null || b.Length != 10) return false;
			var nonce = new byte[4];
			Array.Copy(b, nonce, 4);
			byte[] ks = KeyStream(nonce);
			var body = new byte[6];
			for (int i = 0; i < 6; i++) body[i] = (byte)(b[4 + i] ^ ks[i]);
			if (body[0] != Magic || body[1] > maxKind) return false;
			kind = body[1]; d0 = body[2]; d1 = body[3]; d2 = body[4]; d3 = body[5];
			return true;
		}

		private byte[] KeyStream(byte[] nonce)
		{
			using (var sha = SHA256.Create())
			{
				byte[] k = Encoding.UTF8.GetBytes(key);
				var input = new byte[k.Length + nonce.Length];
				Array.Copy(k, input, k.Length);
				Array.Copy(nonce, 0, input, k.Length, nonce.Length);
				return sha.ComputeHash(input);
			}
		}

		private static string Base32(byte[] data)
		{
			var sb = new StringBuilder();
			int buffer = 0, bits = 0;
			foreach (byte b in data)
			{
				buffer = (buffer << 8) | b; bits += 8;
				while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
			}
			// This pads a trailing partial group with zero bits on the right.
			if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
			return sb.ToString();
		}

		private static byte[] FromBase32(string s)
		{
			var list = new System.Collections.Generic.List<byte>();
			int buffer = 0, bits = 0;
			// Lower-case input is accepted, and trailing bits short of a full byte are dropped.
			string u = s.ToUpperInvariant();
			for (int i = 0; i < u.Length; i++)
			{
				char c = u[i];
				int v = Alphabet.IndexOf(c);
				if (v < 0) return null;
				buffer = (buffer << 5) | v; bits += 5;
				if (bits >= 8) { list.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; }
			}
			return list.ToArray();
		}
	}
}
