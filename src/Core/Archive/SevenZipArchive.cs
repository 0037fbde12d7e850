/*
 * Unpacks a 7z archive held wholly in memory into a folder. ExtractAll checks the 32-byte start
 * header, copies out the header it points to and, while that header is packed, decodes it through
 * the same folder path as file data. ReadStreams and ReadFolder turn the header into Streams and
 * Folder objects, which must be complete before Extract runs. Extract walks the file list,
 * decoding one folder at a time through Decode and cutting substreams off it in order. Every
 * header read goes through Reader, which throws InvalidDataException on any overrun, and Crc32
 * shares one lazily built table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PlaybookWizard.Core.Archive
{
    /// <summary>
    /// Reads the 7z container of a playbook archive: the signature header, the (possibly packed
    /// and encrypted) header, the folders with their coder chains, substreams and file names.
    /// Only the coders playbooks are made with are known: copy, LZMA, LZMA2 and 7z's AES-256.
    /// </summary>
    public static class SevenZipArchive
    {
        /// <summary>
        /// ExtractAll compares the archive's first six bytes against these one by one.
        /// </summary>
        static readonly byte[] Signature = { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C };

        // Property ids from the 7z format description.
        const int kEnd = 0, kHeader = 1, kArchiveProperties = 2, kAdditionalStreamsInfo = 3, kMainStreamsInfo = 4,
                  kFilesInfo = 5, kPackInfo = 6, kUnpackInfo = 7, kSubStreamsInfo = 8, kSize = 9, kCrc = 10,
                  kFolder = 11, kCodersUnpackSize = 12, kNumUnpackStream = 13, kEmptyStream = 14, kEmptyFile = 15,
                  kName = 17, kEncodedHeader = 23;

        /// <summary>
        /// Decode matches Id as dash-joined hex pairs; In and Out count the coder's streams and
        /// default to 1; Props go to the LZMA or AES coder.
        /// </summary>
        sealed class Coder
        {
            public byte[] Id, Props;
            public int In, Out;
        }

        /// <summary>
        /// Bind pair i says in stream BindIn[i] is fed by out stream BindOut[i]. Packed lists the
        /// in streams read straight from packed data, and FirstPack is the PackSizes index of the
        /// first of them. Sizes holds one unpacked size per out stream. SubCount stays 1 unless the
        /// header gives counts.
        /// </summary>
        sealed class Folder
        {
            public Coder[] Coders;
            public int[] BindIn, BindOut, Packed;
            public long[] Sizes;
            public uint? Crc;
            public int FirstPack, SubCount = 1;
        }

        /// <summary>
        /// PackPos is counted from the end of the 32-byte start header. SubSizes and SubCrcs are
        /// flat lists in folder order, indexed through SubIndex. The empty defaults give zero
        /// folders when a block lacks pack or unpack info.
        /// </summary>
        sealed class Streams
        {
            public long PackPos;
            public long[] PackSizes = new long[0];
            public Folder[] Folders = new Folder[0];
            public List<long> SubSizes = new List<long>();
            public List<uint?> SubCrcs = new List<uint?>();
        }

        /// <summary>Unpacks every file and folder of the archive in data into destDir.</summary>
        public static void ExtractAll(byte[] data, string password, string destDir)
        {
            // Anything shorter than 32 bytes can't hold the start header.
            if (data.Length < 32) throw new InvalidDataException("This file is not a 7z archive.");
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) throw new InvalidDataException("This file is not a 7z archive.");
            // The CRC stored at offset 8 covers bytes 12 to 31, the next header's offset, size and
            // CRC.
            if (Crc32(data, 12, 20) != BitConverter.ToUInt32(data, 8)) throw new InvalidDataException("The archive's start header is damaged.");
            var start = new Reader(data, 12);
            long offset = start.Int64(), size = start.Int64();
            uint crc = start.UInt32();
            // With no header at all, nothing is written and destDir isn't created.
            if (size == 0) return; // an empty archive
            // The bounds are written as subtractions so offset plus size can't overflow; both are
            // already non-negative, and passing here keeps the int casts below in range.
            if (offset > data.Length - 32 || size > data.Length - 32 - offset) throw new InvalidDataException("The archive is cut short.");
            byte[] header = new byte[size];
            Buffer.BlockCopy(data, 32 + (int)offset, header, 0, (int)size);
            if (Crc32(header, 0, header.Length) != crc) throw new InvalidDataException("The archive's header is damaged.");

            var r = new Reader(header, 0);
            int id = r.Byte();
            // A packed header is a streams description whose one folder unpacks to the real header.
            while (id == kEncodedHeader)
            {
                // Only folder 0 of the packed header's streams is decoded, and DecodeFolder checks
                // that folder's CRC.
                Streams hs = ReadStreams(r);
                if (hs.Folders.Length == 0) throw new InvalidDataException("The archive's header is damaged.");
                r = new Reader(DecodeFolder(data, hs, 0, password), 0);
                id = r.Byte();
            }
            if (id != kHeader) throw new InvalidDataException("The archive's header is damaged.");

            Streams main = new Streams();
            id = r.Byte();
            // Each archive property is a type byte followed by a sized body, skipped whole, up to
            // kEnd.
            if (id == kArchiveProperties)
            {
                while (r.Byte() != kEnd) r.Skip(r.Number());
                id = r.Byte();
            }
            // Additional streams are read only to move past them.
            if (id == kAdditionalStreamsInfo) { ReadStreams(r); id = r.Byte(); }
            // Without main streams info, main stays empty, so any file with data fails in Extract
            // when no folder is left.
            if (id == kMainStreamsInfo) { main = ReadStreams(r); id = r.Byte(); }
            // Without a files section the header must end here.
            if (id == kFilesInfo) Extract(r, data, main, password, destDir);
            else if (id != kEnd) throw new InvalidDataException("The archive's header is damaged.");
        }

        static Streams ReadStreams(Reader r)
        {
            var s = new Streams();
            int id = r.Byte();
            // Pack info: the packed data's start, the stream count, then sizes and optional CRCs,
            // the CRCs being read and dropped.
            if (id == kPackInfo)
            {
                s.PackPos = r.Number();
                s.PackSizes = new long[r.Count()];
                for (id = r.Byte(); id != kEnd; id = r.Byte())
                {
                    if (id == kSize) for (int i = 0; i < s.PackSizes.Length; i++) s.PackSizes[i] = r.Number();
                    else if (id == kCrc) ReadDigests(r, s.PackSizes.Length);
                    else throw new InvalidDataException("The archive's header is damaged.");
                }
                id = r.Byte();
            }
            if (id == kUnpackInfo)
            {
                if (r.Byte() != kFolder) throw new InvalidDataException("The archive's header is damaged.");
                s.Folders = new Folder[r.Count()];
                // A nonzero byte here means the folders are stored elsewhere.
                if (r.Byte() != 0) throw new NotSupportedException("The archive keeps its folders outside the header.");
                // For folders with 1 and 2 packed streams, FirstPack becomes 0 and 1, and pack
                // ends at 3.
                int pack = 0;
                for (int i = 0; i < s.Folders.Length; i++)
                {
                    s.Folders[i] = ReadFolder(r);
                    s.Folders[i].FirstPack = pack;
                    pack += s.Folders[i].Packed.Length;
                }
                // Each folder's packed streams must index into PackSizes.
                if (pack > s.PackSizes.Length) throw new InvalidDataException("The archive's header is damaged.");
                if (r.Byte() != kCodersUnpackSize) throw new InvalidDataException("The archive's header is damaged.");
                // Unpack sizes come after all folder descriptions, one per out stream of each
                // folder in turn.
                foreach (Folder f in s.Folders)
                    for (int i = 0; i < f.Sizes.Length; i++) f.Sizes[i] = r.Number();
                // Folder CRCs are optional and may be given for only some folders.
                for (id = r.Byte(); id != kEnd; id = r.Byte())
                {
                    if (id != kCrc) throw new InvalidDataException("The archive's header is damaged.");
                    uint?[] crcs = ReadDigests(r, s.Folders.Length);
                    for (int i = 0; i < crcs.Length; i++) s.Folders[i].Crc = crcs[i];
                }
                id = r.Byte();
            }
            if (id == kSubStreamsInfo)
            {
                id = r.Byte();
                if (id == kNumUnpackStream)
                {
                    // Without this attribute every folder keeps SubCount 1.
                    foreach (Folder f in s.Folders) f.SubCount = r.Count();
                    id = r.Byte();
                }
                // Each folder's last substream is what its other substreams leave over.
                bool sized = id == kSize;
                foreach (Folder f in s.Folders)
                {
                    // A folder with no substreams adds no entries to either list.
                    if (f.SubCount == 0) continue;
                    long left = Unpacked(f);
                    for (int i = 1; i < f.SubCount; i++)
                    {
                        long n = sized ? r.Number() : -1;
                        if (n < 0 || n > left) throw new InvalidDataException("The archive's header is damaged.");
                        s.SubSizes.Add(n);
                        left -= n;
                    }
                    s.SubSizes.Add(left);
                }
                // The next id is read only if the sizes consumed the one read before.
                if (sized) id = r.Byte();
                // A folder with one substream and a known CRC lends that CRC to it; every other
                // substream may have its own digest here.
                int unknown = 0;
                // For SubCounts 1 (CRC known), 1 (no CRC) and 3, unknown is 4.
                foreach (Folder f in s.Folders) if (f.SubCount != 1 || f.Crc == null) unknown += f.SubCount;
                uint?[] digests = new uint?[unknown];
                for (; id != kEnd; id = r.Byte())
                {
                    // Without a kCrc attribute, every digest stays null and those substreams go
                    // unchecked.
                    if (id == kCrc) digests = ReadDigests(r, unknown);
                    else r.Skip(r.Number());
                }
                int d = 0;
                foreach (Folder f in s.Folders)
                    for (int i = 0; i < f.SubCount; i++) s.SubCrcs.Add(f.SubCount == 1 && f.Crc != null ? f.Crc : digests[d++]);
                id = r.Byte();
            }
            else
            {
                // Without substreams info, each folder is one substream spanning its whole
                // unpacked output.
                foreach (Folder f in s.Folders)
                {
                    s.SubSizes.Add(Unpacked(f));
                    s.SubCrcs.Add(f.Crc);
                }
            }
            if (id != kEnd) throw new InvalidDataException("The archive's header is damaged.");
            return s;
        }

        static Folder ReadFolder(Reader r)
        {
            var f = new Folder { Coders = new Coder[r.Count()] };
            int ins = 0, outs = 0;
            for (int i = 0; i < f.Coders.Length; i++)
            {
                int flags = r.Byte();
                // The 0x80 flag marks alternative methods, which this reader refuses.
                if ((flags & 0x80) != 0) throw new NotSupportedException("The archive uses alternative coder methods.");
                // The low four flag bits give the id's length in bytes.
                var c = new Coder { Id = r.Bytes(flags & 0x0F), In = 1, Out = 1, Props = new byte[0] };
                // Flag 0x10 gives explicit in and out counts; flag 0x20 says a sized property blob
                // follows.
                if ((flags & 0x10) != 0) { c.In = r.Count(); c.Out = r.Count(); }
                if ((flags & 0x20) != 0) c.Props = r.Bytes(r.Count());
                ins += c.In;
                outs += c.Out;
                f.Coders[i] = c;
            }
            // One out stream is the folder's final output, so there are outs - 1 bind pairs.
            if (outs == 0) throw new InvalidDataException("The archive's header is damaged.");
            f.BindIn = new int[outs - 1];
            f.BindOut = new int[outs - 1];
            for (int i = 0; i < outs - 1; i++) { f.BindIn[i] = r.Count(); f.BindOut[i] = r.Count(); }
            // Packed inputs are the in streams no bind pair feeds; an AES-then-LZMA chain has 2
            // ins, 2 outs, 1 pair and so 1 packed stream.
            if (ins < outs - 1) throw new InvalidDataException("The archive's header is damaged.");
            f.Packed = new int[ins - (outs - 1)];
            if (f.Packed.Length == 1)
            {
                // The one packed stream is the input no bind pair feeds.
                for (int i = 0; i < ins; i++)
                    if (Array.IndexOf(f.BindIn, i) < 0) { f.Packed[0] = i; break; }
            }
            else for (int i = 0; i < f.Packed.Length; i++) f.Packed[i] = r.Count();
            // The sizes are filled in later by ReadStreams.
            f.Sizes = new long[outs];
            return f;
        }

        // The folder's final output is the one out stream that no bind pair consumes.
        static int MainOut(Folder f)
        {
            // The first out stream missing from BindOut wins; if every out is bound the header is
            // refused.
            for (int i = 0; i < f.Sizes.Length; i++)
                if (Array.IndexOf(f.BindOut, i) < 0) return i;
            throw new InvalidDataException("The archive's header is damaged.");
        }

        static long Unpacked(Folder f) { return f.Sizes[MainOut(f)]; }

        /// <summary>Bit vector "all defined" byte, then one little-endian CRC per defined item.</summary>
        static uint?[] ReadDigests(Reader r, int n)
        {
            // A nonzero first byte means all n are defined and no bit vector follows.
            bool[] defined = r.Byte() != 0 ? null : r.Bits(n);
            var o = new uint?[n];
            for (int i = 0; i < n; i++)
                if (defined == null || defined[i]) o[i] = r.UInt32();
            return o;
        }

        static byte[] DecodeFolder(byte[] data, Streams s, int index, string password)
        {
            Folder f = s.Folders[index];
            // Only single-input, single-output coders are known, so coder i owns in and out stream i.
            foreach (Coder c in f.Coders)
                if (c.In != 1 || c.Out != 1) throw new NotSupportedException("The archive uses a coder this program does not know.");
            // Decoding starts at the coder owning the main out stream and pulls its inputs
            // backwards through the bind pairs.
            byte[] o = Decode(data, s, f, MainOut(f), password, 0);
            if (f.Crc != null && Crc32(o, 0, o.Length) != f.Crc) throw new InvalidDataException("The archive's data is damaged (wrong password?).");
            return o;
        }

        static byte[] Decode(byte[] data, Streams s, Folder f, int coder, string password, int depth)
        {
            // A chain can't be longer than the number of coders, so the depth limit stops a bind
            // cycle from recursing forever.
            if (depth > f.Coders.Length || coder < 0 || coder >= f.Coders.Length) throw new InvalidDataException("The archive's header is damaged.");
            byte[] input;
            // A bound input is first produced by the coder whose out stream feeds it.
            int bind = Array.IndexOf(f.BindIn, coder);
            if (bind >= 0) input = Decode(data, s, f, f.BindOut[bind], password, depth + 1);
            else
            {
                int k = Array.IndexOf(f.Packed, coder);
                if (k < 0) throw new InvalidDataException("The archive's header is damaged.");
                // The position is 32 plus PackPos plus the sizes of all earlier packed streams;
                // each term is clamped to data.Length and the loop stops once past the end, so the
                // sum can't overflow.
                long pos = 32 + Math.Min(s.PackPos, data.Length);
                for (int i = 0; i < f.FirstPack + k && pos <= data.Length; i++) pos += Math.Min(s.PackSizes[i], data.Length);
                long len = s.PackSizes[f.FirstPack + k];
                if (pos > data.Length || len > data.Length - pos) throw new InvalidDataException("The archive is cut short.");
                input = new byte[len];
                // After the check above, pos and len both fit in int.
                Buffer.BlockCopy(data, (int)pos, input, 0, (int)len);
            }
            long size = f.Sizes[coder];
            // Each stream is built in one array, which an int indexes.
            if (size > int.MaxValue) throw new NotSupportedException("The archive holds a stream too large to unpack in memory.");
            Coder c = f.Coders[coder];
            // The id bytes are formatted as dash-joined hex, so the single byte 0x21 becomes "21".
            switch (BitConverter.ToString(c.Id))
            {
                case "00":
                    // Copy input longer than the declared size is cut to it.
                    if (input.Length < size) throw new InvalidDataException("The archive is cut short.");
                    Array.Resize(ref input, (int)size);
                    return input;
                case "03-01-01": return LzmaDecoder.DecodeLzma(c.Props, input, (int)size);
                case "21": return LzmaDecoder.DecodeLzma2(input, (int)size);
                case "06-F1-07-01":
                    byte[] plain = SevenZipAes.Decrypt(c.Props, input, password);
                    // The cipher works in 16-byte blocks; the padding past the real size is dropped.
                    if (plain.Length < size) throw new InvalidDataException("The archive is cut short.");
                    Array.Resize(ref plain, (int)size);
                    return plain;
                default: throw new NotSupportedException("The archive uses a coder this program does not know: " + BitConverter.ToString(c.Id));
            }
        }

        /// <summary>
        /// The file list is n entries, then attributes each with an id and a size; unknown ones are
        /// skipped by that size. emptyStream stays all false when absent.
        /// </summary>
        static void Extract(Reader r, byte[] data, Streams s, string password, string destDir)
        {
            int n = r.Count();
            bool[] emptyStream = new bool[n], emptyFile = null;
            string[] names = null;
            for (int id = r.Byte(); id != kEnd; id = r.Byte())
            {
                long size = r.Number();
                if (id == kEmptyStream) emptyStream = r.Bits(n);
                else if (id == kEmptyFile)
                {
                    // The empty-file vector covers only empty-stream entries, so its length is
                    // counted from the empty-stream flags read so far.
                    int empties = 0;
                    foreach (bool e in emptyStream) if (e) empties++;
                    emptyFile = r.Bits(empties);
                }
                else if (id == kName)
                {
                    // A nonzero byte here means the names are stored elsewhere.
                    if (r.Byte() != 0) throw new NotSupportedException("The archive keeps its file names outside the header.");
                    names = new string[n];
                    for (int i = 0; i < n; i++) names[i] = r.UnicodeZ();
                }
                else r.Skip(size);
            }
            if (names == null) throw new InvalidDataException("The archive holds files without names.");

            // The full root is what Target checks every path against.
            string root = Path.GetFullPath(destDir);
            // folder starts at -1 so the first file with data decodes folder 0.
            int folder = -1, sub = 0, emptyIndex = 0;
            long offset = 0;
            byte[] unpacked = null;
            for (int i = 0; i < n; i++)
            {
                // Every name is checked by Target before anything is written for it.
                string path = Target(root, names[i]);
                if (emptyStream[i])
                {
                    // An empty stream is a folder unless the empty-file bit says it's a 0-byte file.
                    bool isFile = emptyFile != null && emptyFile[emptyIndex];
                    // emptyIndex counts only entries with an empty stream, matching the empty-file
                    // vector.
                    emptyIndex++;
                    if (!isFile) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, new byte[0]);
                    continue;
                }
                // Files with data take the substreams in order, folder by folder.
                while (unpacked == null || sub >= s.Folders[folder].SubCount)
                {
                    if (++folder >= s.Folders.Length) throw new InvalidDataException("The archive's header is damaged.");
                    sub = 0;
                    offset = 0;
                    unpacked = s.Folders[folder].SubCount > 0 ? DecodeFolder(data, s, folder, password) : new byte[0];
                }
                // With SubCounts 2 and 3, substream 1 of folder 1 is entry 2 + 1 = 3.
                int at = SubIndex(s, folder) + sub;
                long len = s.SubSizes[at];
                // Sizes that run past the decoded folder are refused before any slice is taken.
                if (offset + len > unpacked.Length) throw new InvalidDataException("The archive's header is damaged.");
                if (s.SubCrcs[at] != null && Crc32(unpacked, (int)offset, (int)len) != s.SubCrcs[at])
                    throw new InvalidDataException("The archive's data is damaged: " + names[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileMode.Create overwrites a file already at that path.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) fs.Write(unpacked, (int)offset, (int)len);
                offset += len;
                sub++;
            }
        }

        static int SubIndex(Streams s, int folder)
        {
            // The sum of SubCounts of all earlier folders is that folder's first index in SubSizes
            // and SubCrcs.
            int n = 0;
            for (int i = 0; i < folder; i++) n += s.Folders[i].SubCount;
            return n;
        }

        /// <summary>The full path for name under root; a name that would land outside root is refused.</summary>
        static string Target(string root, string name)
        {
            // Empty names, names starting at a root and names with any colon are refused outright.
            if (name.Length == 0 || name[0] == '/' || name[0] == '\\' || name.IndexOf(':') >= 0)
                throw new InvalidDataException("The archive holds a file name that points outside its folder: " + name);
            string path = root;
            // Both separators split the name; empty and "." parts are dropped, and any ".."
            // refuses the whole name.
            foreach (string part in name.Split('/', '\\'))
            {
                if (part == "..") throw new InvalidDataException("The archive holds a file name that points outside its folder: " + name);
                if (part.Length > 0 && part != ".") path = Path.Combine(path, part);
            }
            // A name of only separators and dots gives root itself and is refused. Otherwise, for
            // root C:\out and name "a/b.txt", the path C:\out\a\b.txt must start with C:\out\
            // compared ordinally.
            if (path == root || !Path.GetFullPath(path).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("The archive holds a file name that points outside its folder: " + name);
            return path;
        }

        /// <summary>
        /// Built on the first Crc32 call and kept for all later ones.
        /// </summary>
        static uint[] _crcTable;

        internal static uint Crc32(byte[] b, int start, int count)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    // Each entry is its byte shifted through eight rounds of the reflected CRC-32
                    // polynomial.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                _crcTable = t;
            }
            // Starting from all ones and inverting at the end gives the usual CRC-32 value that 7z
            // stores.
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++) crc = _crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        /// <summary>Reads header fields; running past the end means the header is damaged.</summary>
        sealed class Reader
        {
            readonly byte[] _b;
            /// <summary>
            /// The next byte to read; every method advances it past what it returns.
            /// </summary>
            int _p;

            public Reader(byte[] b, int p) { _b = b; _p = p; }

            public int Byte()
            {
                if (_p >= _b.Length) throw new InvalidDataException("The archive's header is damaged.");
                return _b[_p++];
            }

            public byte[] Bytes(int n)
            {
                // Skip runs first, so bounds are checked before anything is copied.
                Skip(n);
                var o = new byte[n];
                Buffer.BlockCopy(_b, _p - n, o, 0, n);
                return o;
            }

            public void Skip(long n)
            {
                // Comparing against the bytes left, rather than adding to _p, keeps the check from
                // overflowing.
                if (n < 0 || n > _b.Length - _p) throw new InvalidDataException("The archive's header is damaged.");
                _p += (int)n;
            }

            public uint UInt32() { return BitConverter.ToUInt32(Bytes(4), 0); }

            public long Int64()
            {
                long v = BitConverter.ToInt64(Bytes(8), 0);
                // A negative offset or size is refused, so callers can treat both as non-negative.
                if (v < 0) throw new InvalidDataException("The archive's header is damaged.");
                return v;
            }

            /// <summary>
            /// 7z's variable-length number: each leading 1 bit of the first byte adds one more
            /// little-endian byte, and the first byte's remaining bits are the highest ones.
            /// </summary>
            public long Number()
            {
                // First byte 0x05 gives 5. First byte 0x81 followed by 0x34 gives 0x34 plus (0x81
                // & 0x3F) << 8, that is 308. First byte 0xFF takes eight following bytes and none
                // of its own bits.
                int first = Byte();
                ulong v = 0;
                for (int i = 0, mask = 0x80; i < 8; i++, mask >>= 1)
                {
                    if ((first & mask) == 0)
                    {
                        v |= (ulong)(first & (mask - 1)) << (8 * i);
                        break;
                    }
                    v |= (ulong)Byte() << (8 * i);
                }
                // A value past long.MaxValue, possible only with eight extra bytes, is refused.
                if (v > long.MaxValue) throw new InvalidDataException("The archive's header is damaged.");
                return (long)v;
            }

            /// <summary>A number used as a count of things still to read from this header.</summary>
            public int Count()
            {
                long v = Number();
                // Capping a count at the header's length keeps arrays sized from it bounded and in
                // int range.
                if (v > _b.Length) throw new InvalidDataException("The archive's header is damaged.");
                return (int)v;
            }

            /// <summary>n flags, highest bit of each byte first.</summary>
            public bool[] Bits(int n)
            {
                var o = new bool[n];
                int cur = 0;
                for (int i = 0; i < n; i++)
                {
                    // A new byte is read every eight flags, so n = 10 reads two bytes and ignores
                    // the second byte's last six bits.
                    if ((i & 7) == 0) cur = Byte();
                    o[i] = (cur & (0x80 >> (i & 7))) != 0;
                }
                return o;
            }

            /// <summary>A zero-terminated UTF-16LE string.</summary>
            public string UnicodeZ()
            {
                int start = _p;
                for (;;)
                {
                    // Bytes go in pairs, so only a whole zero code unit ends the string; a pair
                    // with only one zero byte doesn't.
                    int lo = Byte(), hi = Byte();
                    if (lo == 0 && hi == 0) break;
                }
                // The length leaves out the two terminator bytes the loop consumed.
                return Encoding.Unicode.GetString(_b, start, _p - start - 2);
            }
        }
    }
}
