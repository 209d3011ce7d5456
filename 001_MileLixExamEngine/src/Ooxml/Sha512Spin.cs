/*
 * Re-hashes a 64-byte SHA-512 digest in place with its own SHA-512 code: a constant table, a fixed
 * starting state, a one-block compression function and big-endian word conversion. Iterate loads
 * the digest as eight 64-bit words. Each round packs those words and the round counter into one
 * padded 128-byte block, compresses it from the starting state, and keeps the result for the next
 * round. The caller's array is written only once, after the last round.
 */
namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// The protection-password spin loop: the SHA-512 hash is re-hashed spinCount times with a
    /// little-endian counter appended after each hash.
    /// </summary>
    internal static class Sha512Spin
    {
        /// <summary>
        /// Eighty per-round constants; Compress adds K[i] in round i, so the table must keep
        /// exactly 80 entries.
        /// </summary>
        private static readonly ulong[] K =
        {
            0x428a2f98d728ae22UL, 0x7137449123ef65cdUL, 0xb5c0fbcfec4d3b2fUL, 0xe9b5dba58189dbbcUL,
            0x3956c25bf348b538UL, 0x59f111f1b605d019UL, 0x923f82a4af194f9bUL, 0xab1c5ed5da6d8118UL,
            0xd807aa98a3030242UL, 0x12835b0145706fbeUL, 0x243185be4ee4b28cUL, 0x550c7dc3d5ffb4e2UL,
            0x72be5d74f27b896fUL, 0x80deb1fe3b1696b1UL, 0x9bdc06a725c71235UL, 0xc19bf174cf692694UL,
            0xe49b69c19ef14ad2UL, 0xefbe4786384f25e3UL, 0x0fc19dc68b8cd5b5UL, 0x240ca1cc77ac9c65UL,
            0x2de92c6f592b0275UL, 0x4a7484aa6ea6e483UL, 0x5cb0a9dcbd41fbd4UL, 0x76f988da831153b5UL,
            0x983e5152ee66dfabUL, 0xa831c66d2db43210UL, 0xb00327c898fb213fUL, 0xbf597fc7beef0ee4UL,
            0xc6e00bf33da88fc2UL, 0xd5a79147930aa725UL, 0x06ca6351e003826fUL, 0x142929670a0e6e70UL,
            0x27b70a8546d22ffcUL, 0x2e1b21385c26c926UL, 0x4d2c6dfc5ac42aedUL, 0x53380d139d95b3dfUL,
            0x650a73548baf63deUL, 0x766a0abb3c77b2a8UL, 0x81c2c92e47edaee6UL, 0x92722c851482353bUL,
            0xa2bfe8a14cf10364UL, 0xa81a664bbc423001UL, 0xc24b8b70d0f89791UL, 0xc76c51a30654be30UL,
            0xd192e819d6ef5218UL, 0xd69906245565a910UL, 0xf40e35855771202aUL, 0x106aa07032bbd1b8UL,
            0x19a4c116b8d2d0c8UL, 0x1e376c085141ab53UL, 0x2748774cdf8eeb99UL, 0x34b0bcb5e19b48a8UL,
            0x391c0cb3c5c95a63UL, 0x4ed8aa4ae3418acbUL, 0x5b9cca4f7763e373UL, 0x682e6ff3d6b2b8a3UL,
            0x748f82ee5defb2fcUL, 0x78a5636f43172f60UL, 0x84c87814a1f0ab72UL, 0x8cc702081a6439ecUL,
            0x90befffa23631e28UL, 0xa4506cebde82bde9UL, 0xbef9a3f7b2c67915UL, 0xc67178f2e372532bUL,
            0xca273eceea26619cUL, 0xd186b8c721c0c207UL, 0xeada7dd6cde0eb1eUL, 0xf57d4f7fee6ed178UL,
            0x06f067aa72176fbaUL, 0x0a637dc5a2c898a6UL, 0x113f9804bef90daeUL, 0x1b710b35131c471bUL,
            0x28db77f523047d84UL, 0x32caab7b40c72493UL, 0x3c9ebe0a15c9bebcUL, 0x431d67c49c100d4cUL,
            0x4cc5d4becb3e42b6UL, 0x597f299cfc657e2aUL, 0x5fcb6fab3ad6faecUL, 0x6c44198c4a475817UL,
        };

        /// <summary>
        /// Chaining values every one-block hash starts from; Iterate copies them into h before each
        /// Compress, so this array itself is never modified.
        /// </summary>
        private static readonly ulong[] InitialState =
        {
            0x6a09e667f3bcc908UL, 0xbb67ae8584caa73bUL, 0x3c6ef372fe94f82bUL, 0xa54ff53a5f1d36f1UL,
            0x510e527fade682d1UL, 0x9b05688c2b3e6c1fUL, 0x1f83d9abfb41bd6bUL, 0x5be0cd19137e2179UL,
        };

        /// <summary>
        /// Requires hash to hold at least 64 bytes, and its first 64 are replaced. With spinCount
        /// zero or negative the loop never runs, so the same bytes are written back.
        /// </summary>
        public static void Iterate(byte[] hash, int spinCount)
        {
            // The inner message never grows: 64-byte digest + the 4-byte counter fit one block.
            var state = new ulong[8];
            for (var i = 0; i < 8; i++) state[i] = ReadBigEndian(hash, i * 8);

            // The first 16 words are the message block and the rest are the schedule that Compress
            // expands in place. Words 0-15 are fully rewritten each round, so schedule words left
            // from the last round never leak in.
            var block = new ulong[80];
            var h = new ulong[8];

            for (var iteration = 0; iteration < spinCount; iteration++)
            {
                for (var i = 0; i < 8; i++) block[i] = state[i];

                // Word 8 holds message bytes 64-67, the counter in little-endian order, followed
                // by the 0x80 padding byte. For iteration 1 it is 0x0100000080000000, the bytes 01
                // 00 00 00 80.
                var counter = (uint)iteration;
                block[8] = (ulong)(counter & 0xFF) << 56
                           | (ulong)((counter >> 8) & 0xFF) << 48
                           | (ulong)((counter >> 16) & 0xFF) << 40
                           | (ulong)(counter >> 24) << 32
                           | 0x80000000UL;

                // Zero padding up to the length word. Compress never touches words 9-14, so they
                // stay zero; clearing them each round just keeps the block explicit.
                for (var i = 9; i <= 14; i++) block[i] = 0UL;
                // The length is given in bits: 64 digest bytes plus 4 counter bytes make 68, and
                // 68 times 8 is 544. Word 14, the upper half of the length, stays zero.
                block[15] = 68UL * 8;

                // Each round hashes its own 68-byte message from scratch, so h must restart here;
                // carrying it over would chain the blocks into one longer hash.
                for (var i = 0; i < 8; i++) h[i] = InitialState[i];
                Compress(h, block);

                for (var i = 0; i < 8; i++) state[i] = h[i];
            }

            for (var i = 0; i < 8; i++) WriteBigEndian(hash, i * 8, state[i]);
        }

        private static void Compress(ulong[] s, ulong[] w)
        {
            // Expands the 16 message words to 80, each new word mixing four earlier ones; every
            // sum wraps modulo 2^64.
            for (var i = 16; i < 80; i++)
            {
                var s0 = RotateRight(w[i - 15], 1) ^ RotateRight(w[i - 15], 8) ^ (w[i - 15] >> 7);
                var s1 = RotateRight(w[i - 2], 19) ^ RotateRight(w[i - 2], 61) ^ (w[i - 2] >> 6);
                w[i] = w[i - 16] + s0 + w[i - 7] + s1;
            }

            var a = s[0];
            var b = s[1];
            var c = s[2];
            var d = s[3];
            var e = s[4];
            var f = s[5];
            var g = s[6];
            var h = s[7];

            // Each round uses one schedule word and one K constant and shifts the eight working
            // variables down by one position.
            for (var i = 0; i < 80; i++)
            {
                var sigma1 = RotateRight(e, 14) ^ RotateRight(e, 18) ^ RotateRight(e, 41);
                var ch = (e & f) ^ (~e & g);
                var temp1 = h + sigma1 + ch + K[i] + w[i];
                var sigma0 = RotateRight(a, 28) ^ RotateRight(a, 34) ^ RotateRight(a, 39);
                var maj = (a & b) ^ (a & c) ^ (b & c);
                var temp2 = sigma0 + maj;

                h = g;
                g = f;
                f = e;
                e = d + temp1;
                d = c;
                c = b;
                b = a;
                a = temp1 + temp2;
            }

            // Adding the working variables onto the incoming state leaves the block's hash in s,
            // which Iterate takes as the new digest.
            s[0] += a;
            s[1] += b;
            s[2] += c;
            s[3] += d;
            s[4] += e;
            s[5] += f;
            s[6] += g;
            s[7] += h;
        }

        /// <summary>
        /// Every call passes a count from 1 to 61, so both shift amounts stay within 0-63.
        /// </summary>
        private static ulong RotateRight(ulong value, int bits)
        {
            return (value >> bits) | (value << (64 - bits));
        }

        /// <summary>
        /// The first byte is the most significant, so bytes 01 02 03 04 05 06 07 08 give
        /// 0x0102030405060708.
        /// </summary>
        private static ulong ReadBigEndian(byte[] bytes, int offset)
        {
            ulong value = 0;
            for (var i = 0; i < 8; i++) value = (value << 8) | bytes[offset + i];
            return value;
        }

        /// <summary>
        /// Works from offset+7 backwards, taking the low byte each step, so the most significant
        /// byte lands at offset, which mirrors ReadBigEndian.
        /// </summary>
        private static void WriteBigEndian(byte[] bytes, int offset, ulong value)
        {
            for (var i = 7; i >= 0; i--)
            {
                bytes[offset + i] = (byte)value;
                value >>= 8;
            }
        }
    }
}
