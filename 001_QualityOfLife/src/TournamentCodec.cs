using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mindnight;
using UnityEngine;

namespace QualityOfLife
{
    /// <summary>
    /// Wire format for tournament chat messages: the prefix, then a random
    /// 4 byte nonce and six bytes (magic, kind, four data bytes) XORed with a
    /// SHA-256 key stream over the shared key and the nonce, all written in
    /// Crockford base32 (no I, no L, no O, no U).
    /// </summary>
    internal sealed class QolCodec
    {
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private const byte Magic = 0x5A;

        public QolCodec(string prefix, string sharedKey, byte maxKind)
        {
            this.prefix = prefix;
            this.key = sharedKey;
            this.maxKind = maxKind;
        }

        public string Encode(byte kind, byte d0, byte d1, byte d2, byte d3)
        {
            byte[] nonce = new byte[4];
            rng.GetBytes(nonce);
            byte[] plain = { Magic, kind, d0, d1, d2, d3 };
            byte[] stream = KeyStream(nonce);
            byte[] raw = new byte[10];
            Array.Copy(nonce, raw, 4);
            for (int i = 0; i < 6; i++) raw[4 + i] = (byte)(plain[i] ^ stream[i]);

            StringBuilder sb = new StringBuilder(prefix);
            int acc = 0, bits = 0;
            foreach (byte b in raw)
            {
                acc = (acc << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(acc >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // 10 bytes = 80 bits = 16 symbols exactly, nothing left over.
            if (bits > 0) sb.Append(Alphabet[(acc << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>Returns false for anything that is not a well formed message at this prefix and kind range.</summary>
        public bool Decode(string message, out byte kind, out byte d0, out byte d1, out byte d2, out byte d3)
        {
            kind = d0 = d1 = d2 = d3 = 0;
            if (message == null || !message.StartsWith(prefix)) return false;
            List<byte> raw = new List<byte>();
            int acc = 0, bits = 0;
            foreach (char c in message.Substring(prefix.Length).Trim().ToUpperInvariant())
            {
                int digit = Alphabet.IndexOf(c);
                if (digit < 0) return false;
                acc = (acc << 5) | digit;
                bits += 5;
                if (bits >= 8)
                {
                    raw.Add((byte)((acc >> (bits - 8)) & 255));
                    bits -= 8;
                }
            }
            if (raw.Count != 10) return false;
            byte[] stream = KeyStream(raw.Take(4).ToArray());
            byte[] plain = new byte[6];
            for (int i = 0; i < 6; i++) plain[i] = (byte)(raw[4 + i] ^ stream[i]);
            if (plain[0] != Magic || plain[1] == 0 || plain[1] > maxKind) return false;
            kind = plain[1];
            d0 = plain[2];
            d1 = plain[3];
            d2 = plain[4];
            d3 = plain[5];
            return true;
        }

        // One-way key stream over the shared secret plus the per message nonce.
        private byte[] KeyStream(byte[] nonce)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] secret = Encoding.UTF8.GetBytes(key);
                byte[] input = new byte[secret.Length + nonce.Length];
                Array.Copy(secret, input, secret.Length);
                Array.Copy(nonce, 0, input, secret.Length, nonce.Length);
                return sha.ComputeHash(input);
            }
        }

        private readonly string prefix;
        private readonly string key;
        private readonly byte maxKind;
        private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    }
}
