/*
 * Decodes raw LZMA and LZMA2 streams held wholly in memory into an output array whose size the
 * caller gives. DecodeLzma reads one properties byte, resets the probabilities and runs a single
 * range-coded stream until the output is full or an end marker appears. DecodeLzma2 walks chunk
 * headers instead: stored chunks are copied straight across, and each compressed chunk may reset
 * the dictionary window, the properties or the state before the range decoder runs over that
 * chunk's bytes alone. All decoding shares one instance's cursor, range coder registers,
 * probability table, match state and four recent distances, and bad input ends in
 * InvalidDataException.
 */
using System;
using System.IO;

namespace PlaybookWizard.Core.Archive
{
    // LZMA/LZMA2 decoder for the playbook archives.
    // Reads straight out of the archive bytes; no spill to disk.
    internal class LzmaDecoder
    {
        byte[] inp;
        /// <summary>
        /// ip is the read cursor into inp, and inEnd is the exclusive limit of the current stream
        /// or chunk; reading past it throws.
        /// </summary>
        int ip, inEnd;
        uint range, code;

        /// <summary>
        /// op is the next write position in o, and dictStart is where the current dictionary
        /// begins, so no match may copy from before it.
        /// </summary>
        byte[] o;
        int op;
        int dictStart;

        int lc, lp, pb;
        /// <summary>
        /// Adaptive 11-bit probabilities (0..2048), one per context, laid out at the offsets below;
        /// the literal tables start at Literal with 768 entries for each literal context.
        /// </summary>
        ushort[] probs;
        int state;
        /// <summary>
        /// Recent match distances, stored one less than the real distance, which is why copies read
        /// from op - rep0 - 1.
        /// </summary>
        uint rep0, rep1, rep2, rep3;

        const int IsMatch = 0, IsRep = 192, IsRepG0 = 204, IsRepG1 = 216, IsRepG2 = 228,
                  IsRep0Long = 240, PosSlot = 432, SpecPos = 688, Align = 802, LenCoder = 818,
                  RepLenCoder = 1332, Literal = 1846;

        void InitRc(int start, int end)
        {
            // A stream needs at least five bytes: a zero byte, then four big-endian bytes that
            // seed code.
            Inp(start + 5 <= end);
            ip = start; inEnd = end;
            if (inp[ip] != 0) throw new InvalidDataException("LZMA data is damaged (wrong password?).");
            ip++;
            code = 0; range = 0xFFFFFFFF;
            for (int i = 0; i < 4; i++) code = (code << 8) | inp[ip++];
        }
        static void Inp(bool ok)
        {
            if (!ok) throw new InvalidDataException("LZMA data ends too early.");
        }
        static void Damaged(bool ok)
        {
            if (!ok) throw new InvalidDataException("LZMA data is damaged.");
        }
        byte NextIn()
        {
            if (ip >= inEnd) throw new InvalidDataException("LZMA data ends too early (wrong password?).");
            return inp[ip++];
        }
        /// <summary>
        /// Renormalizes when range drops below 2^24, then splits range in proportion to probs[i]; a
        /// 0 bit moves the probability 1/32 toward 2048, a 1 bit moves it 1/32 toward 0. With
        /// probs[i] = 1024 and range 0xFFFFFFFF, bound is 0x7FFFFC00, about half, and a 0 bit
        /// raises the probability to 1056.
        /// </summary>
        int Bit(int i)
        {
            if (range < 0x1000000)
            {
                range <<= 8;
                code = (code << 8) | NextIn();
            }
            uint bound = (range >> 11) * probs[i];
            if (code < bound)
            {
                range = bound;
                probs[i] += (ushort)((2048 - probs[i]) >> 5);
                return 0;
            }
            range -= bound;
            code -= bound;
            probs[i] -= (ushort)(probs[i] >> 5);
            return 1;
        }
        /// <summary>
        /// Reads bits most significant first, using m as the tree node index; m starts at 1, so the
        /// leading 1 is subtracted at the end, giving 0..7 for bits = 3.
        /// </summary>
        int Tree(int b, int bits)
        {
            int m = 1;
            for (int i = 0; i < bits; i++) m = (m << 1) | Bit(b + m);
            return m - (1 << bits);
        }
        /// <summary>
        /// Like Tree, but the first bit decoded is the lowest bit of the result.
        /// </summary>
        int Reverse(int b, int bits)
        {
            int m = 1, v = 0;
            for (int i = 0; i < bits; i++)
            {
                int bit = Bit(b + m);
                m = (m << 1) | bit;
                v |= bit << i;
            }
            return v;
        }
        /// <summary>
        /// Bits with a fixed even chance, decoded without touching probs.
        /// </summary>
        uint Direct(int bits)
        {
            uint v = 0;
            for (int i = 0; i < bits; i++)
            {
                if (range < 0x1000000)
                {
                    range <<= 8;
                    code = (code << 8) | NextIn();
                }
                range >>= 1;
                uint t = code >= range ? 1u : 0u;
                if (t == 1) code -= range;
                v = (v << 1) | t;
            }
            return v;
        }
        /// <summary>
        /// A first choice bit of 0 gives 0..7 from the per-posState low tree, a second choice bit
        /// of 0 gives 8..15 from the middle tree, otherwise 16..271 from the shared 8-bit tree; Run
        /// adds 2 afterwards.
        /// </summary>
        int Len(int b, int posState)
        {
            if (Bit(b) == 0) return Tree(b + 2 + (posState << 3), 3);
            if (Bit(b + 1) == 0) return 8 + Tree(b + 2 + 128 + (posState << 3), 3);
            return 16 + Tree(b + 2 + 256, 8);
        }

        /// <summary>
        /// The byte packs (pb * 5 + lp) * 9 + lc, so it must be below 225; 93 gives lc 3, lp 0, pb
        /// 2 and a table of 1846 + 768 * 8 = 7990 entries.
        /// </summary>
        void SetProps(int d)
        {
            if (d >= 9 * 5 * 5) throw new InvalidDataException("Bad LZMA properties.");
            lc = d % 9; d /= 9;
            lp = d % 5;
            pb = d / 5;
            probs = new ushort[Literal + (768 << (lc + lp))];
        }
        void ResetState()
        {
            // probabilities start at the middle (1024 of 2048)
            for (int i = 0; i < probs.Length; i++) probs[i] = 1024;
            state = 0;
            rep0 = rep1 = rep2 = rep3 = 0;
        }

        // Decodes into o starting at op until op reaches outEnd. dictStart is where matches may not reach back past.
        void Run(int outEnd, bool allowEnd)
        {
            int pbMask = (1 << pb) - 1, lpMask = (1 << lp) - 1;
            while (op < outEnd)
            {
                // Positions count from dictStart, so the position bits and the first-byte rule
                // start over after a dictionary reset.
                int posInSegment = op - dictStart;
                int posState = posInSegment & pbMask;
                if (Bit((state << 4) + posState) == 0)
                {
                    // The first byte of a segment has no previous byte, so its context uses 0.
                    int prev = posInSegment > 0 ? o[op - 1] : 0;
                    // The literal table is chosen by the top lc bits of the previous byte and the
                    // low lp bits of the position.
                    int lit = Literal + 768 * (((posInSegment & lpMask) << lc) + (prev >> (8 - lc)));
                    int sym = 1;
                    // Right after a match, the byte at distance rep0 steers decoding through two
                    // sub-tables until the first bit that differs from it, after which the plain
                    // tree finishes the byte.
                    if (state >= 7)
                    {
                        Damaged(rep0 < (uint)posInSegment);
                        int matchByte = o[op - (int)rep0 - 1];
                        do
                        {
                            int j = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            int bit = Bit(lit + ((1 + j) << 8) + sym);
                            sym = (sym << 1) | bit;
                            if (j != bit)
                            {
                                while (sym < 256) sym = (sym << 1) | Bit(lit + sym);
                                break;
                            }
                        } while (sym < 256);
                    }
                    else while (sym < 256) sym = (sym << 1) | Bit(lit + sym);
                    // sym has reached 256..511, so the cast keeps the eight decoded bits.
                    o[op++] = (byte)sym;
                    // After a literal, states 0..3 go to 0, states 4..9 drop by 3, and states
                    // 10..11 drop by 6.
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    continue;
                }

                int len;
                if (Bit(IsRep + state) != 0)
                {
                    if (Bit(IsRepG0 + state) == 0)
                    {
                        if (Bit(IsRep0Long + (state << 4) + posState) == 0)
                        {
                            // a single byte repeated at the previous distance
                            state = state < 7 ? 9 : 11;
                            Damaged(rep0 < (uint)posInSegment);
                            o[op] = o[op - (int)rep0 - 1];
                            op++;
                            continue;
                        }
                    }
                    else
                    {
                        // The chosen older distance moves to rep0, and the distances that were
                        // ahead of it each shift back one place.
                        uint dist;
                        if (Bit(IsRepG1 + state) == 0) dist = rep1;
                        else
                        {
                            if (Bit(IsRepG2 + state) == 0) dist = rep2;
                            else { dist = rep3; rep3 = rep2; }
                            rep2 = rep1;
                        }
                        rep1 = rep0;
                        rep0 = dist;
                    }
                    len = Len(RepLenCoder, posState);
                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    // A new distance is about to be decoded, so each recent distance shifts down
                    // one place.
                    rep3 = rep2; rep2 = rep1; rep1 = rep0;
                    len = Len(LenCoder, posState);
                    state = state < 7 ? 7 : 10;
                    // The distance slot table depends on the length, with every length from 5 up
                    // sharing the last table.
                    int slot = Tree(PosSlot + ((len < 4 ? len : 3) << 6), 6);
                    if (slot >= 4)
                    {
                        // Slots from 4 up set a base of (2 or 3) << extra; slot 10 gives extra 4
                        // and base 32, with the low four bits read reversed from SpecPos.
                        int extra = (slot >> 1) - 1;
                        rep0 = (uint)((2 | (slot & 1)) << extra);
                        if (slot < 14) rep0 += (uint)Reverse(SpecPos + (int)rep0 - slot - 1, extra);
                        else
                        {
                            unchecked { rep0 += Direct(extra - 4) << 4; }
                            rep0 += (uint)Reverse(Align, 4);
                        }
                    }
                    else rep0 = (uint)slot;
                    // An all-ones distance is the end marker, which is accepted only where the
                    // caller allows it.
                    if (rep0 == 0xFFFFFFFF)
                    {
                        if (allowEnd) return;
                        throw new InvalidDataException("Unexpected LZMA end marker.");
                    }
                }

                // copy a match byte by byte, so overlapping copies repeat
                len += 2;
                if (rep0 >= (uint)(op - dictStart)) throw new InvalidDataException("LZMA data is damaged (wrong password?).");
                int src = op - (int)rep0 - 1;
                Damaged(len <= outEnd - op);
                for (int i = 0; i < len; i++) o[op++] = o[src + i];
            }
        }

        /// <summary>
        /// Only the first properties byte is read; decoding stops once outSize bytes are written,
        /// or earlier at an end marker.
        /// </summary>
        public static byte[] DecodeLzma(byte[] props, byte[] src, int outSize)
        {
            if (props.Length < 5) throw new InvalidDataException("Bad LZMA properties.");
            var d = new LzmaDecoder { inp = src, o = new byte[outSize], op = 0, dictStart = 0 };
            d.SetProps(props[0]);
            d.ResetState();
            d.InitRc(0, src.Length);
            d.Run(outSize, true);
            return d.o;
        }

        public static byte[] DecodeLzma2(byte[] src, int outSize)
        {
            var d = new LzmaDecoder { inp = src, o = new byte[outSize], op = 0, dictStart = 0 };
            int ip = 0;
            bool havePart = false;
            for (;;)
            {
                if (ip >= src.Length) throw new InvalidDataException("LZMA2 data ends too early (wrong password?).");
                // A control byte of 0 ends the LZMA2 stream.
                int control = src[ip++];
                if (control == 0) break;
                // Stored chunk: a big-endian 16-bit size plus one, and control 1 also starts a new
                // dictionary.
                if (control == 1 || control == 2)
                {
                    Inp(ip + 2 <= src.Length);
                    int size = ((src[ip] << 8) | src[ip + 1]) + 1;
                    ip += 2;
                    if (control == 1) d.dictStart = d.op; // reset dictionary
                    Inp(ip + size <= src.Length);
                    if (d.op + size > outSize) throw new InvalidDataException("LZMA2 data is damaged.");
                    Buffer.BlockCopy(src, ip, d.o, d.op, size);
                    d.op += size;
                    ip += size;
                    continue;
                }
                // Control values 3..0x7F are not valid chunk types.
                if (control < 0x80) throw new InvalidDataException("LZMA2 data is damaged (wrong password?).");
                Inp(ip + 4 <= src.Length);
                // Unpacked size is 21 bits (the control byte's low five bits and two bytes) plus
                // one, and packed size is 16 bits plus one; control 0xE0 with bytes 00 FF 01 00
                // gives 256 unpacked, 257 packed and mode 3.
                int unpacked = ((control & 0x1F) << 16) + (src[ip] << 8) + src[ip + 1] + 1;
                int packed = (src[ip + 2] << 8) + src[ip + 3] + 1;
                ip += 4;
                // Mode 0 keeps the state, 1 resets it, 2 also reads new properties, and 3
                // additionally starts a new dictionary.
                int mode = (control >> 5) & 3;
                if (mode == 3) d.dictStart = d.op; // reset dictionary
                if (mode >= 2) // new coder properties
                {
                    Inp(ip < src.Length);
                    d.SetProps(src[ip++]);
                    havePart = true;
                }
                // A compressed chunk cannot be decoded until some chunk has supplied properties.
                if (!havePart) throw new InvalidDataException("LZMA2 data is damaged.");
                if (mode >= 1) d.ResetState();
                Inp(ip + packed <= src.Length);
                if (d.op + unpacked > outSize) throw new InvalidDataException("LZMA2 data is damaged.");
                // Each compressed chunk starts a fresh range coder over exactly its packed bytes
                // and must fill exactly its unpacked size, so an end marker here is an error.
                d.InitRc(ip, ip + packed);
                d.Run(d.op + unpacked, false);
                ip += packed;
            }
            return d.o;
        }
    }
}
