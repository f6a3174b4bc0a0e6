using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace RevitParametricFacade.Core {
    /// Reads the preview picture out of an .rfa file.
    ///
    /// The picture is stored as a PNG inside the 'RevitPreview4.0' stream of the OLE compound file,
    /// so that stream is read and the embedded PNG is taken from it.
    public static class RfaThumbnail {
        public static Image Read(string path) {
            try {
                byte[] data = Stream(path, "RevitPreview4.0");
                if (data == null) return null;
                // Scans for the start of the PNG signature, because the picture does not begin at
                // the start of the stream.
                for (int i = 0; i + 8 < data.Length; i++) {
                    if (data[i] != 137 || data[i + 1] != 80 || data[i + 2] != 78 || data[i + 3] != 71 || data[i + 4] != 13 || data[i + 5] != 10) continue;
                    // The Bitmap copy keeps the picture usable after the memory stream is gone.
                    using (Image raw = Image.FromStream(new MemoryStream(data, i, data.Length - i))) return new Bitmap(raw);
                }
            } catch { }
            return null;
        }

        /// Pulls a named stream out of a compound file, because .NET has nothing to open one with.
        /// Where the stream is big enough its sectors are walked along the allocation table's chain;
        /// smaller streams live in the mini stream instead and are read that way.
        public static byte[] Stream(string path, string name) {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader br = new BinaryReader(fs)) {
                if (fs.Length < 512) return null;
                byte[] hdr = br.ReadBytes(512);
                // Compound file signature; any other file gives null.
                if (BitConverter.ToUInt64(hdr, 0) != 0xE11AB1A1E011CFD0UL) return null;
                // Sizes are stored as powers of two: a shift of 9 gives 512-byte sectors, 6 gives
                // 64-byte mini sectors.
                int ss = 1 << BitConverter.ToUInt16(hdr, 30);
                int ms = 1 << BitConverter.ToUInt16(hdr, 32);
                int dCount = BitConverter.ToInt32(hdr, 44);
                int dStart = BitConverter.ToInt32(hdr, 48);
                uint cutoff = BitConverter.ToUInt32(hdr, 56);
                int mfStart = BitConverter.ToInt32(hdr, 60);
                int difStart = BitConverter.ToInt32(hdr, 68);
                int difCount = BitConverter.ToInt32(hdr, 72);

                // The header fills the first sector, so sector n starts at (n + 1) * ss; with
                // 512-byte sectors, sector 0 is at 512.
                Func<int, byte[]> sector = (n) => { fs.Seek(((long)(n + 1)) * ss, SeekOrigin.Begin); return br.ReadBytes(ss); };
                // The sector allocation table is listed in the header and then continued through the
                // double-indirect sectors, so both are read.
                List<int> fatOf = new List<int>();
                // The header lists up to 109 allocation table sectors; negative entries are unused
                // and skipped.
                for (int i = 0; i < 109 && fatOf.Count < dCount; i++) { int v = BitConverter.ToInt32(hdr, 76 + i * 4); if (v >= 0) fatOf.Add(v); }
                int difPos = difStart;
                for (int g = 0; g < difCount && difPos >= 0 && fatOf.Count < dCount; g++) {
                    byte[] d = sector(difPos);
                    // The last four bytes of each double-indirect sector hold the next one, so
                    // with 512-byte sectors 127 entries are read per sector.
                    for (int i = 0; i < (ss / 4) - 1 && fatOf.Count < dCount; i++) { int v = BitConverter.ToInt32(d, i * 4); if (v >= 0) fatOf.Add(v); }
                    difPos = BitConverter.ToInt32(d, ss - 4);
                }
                int[] fat = new int[fatOf.Count * (ss / 4)];
                for (int i = 0; i < fatOf.Count; i++) Buffer.BlockCopy(sector(fatOf[i]), 0, fat, i * ss, ss);

                Func<int, long, byte[]> follow = (start, size) => {
                    MemoryStream bytes = new MemoryStream();
                    int at = start; int guard = 0;
                    // A negative next value ends the chain; the guard stops a chain that loops
                    // back on itself. A negative size reads until the chain ends.
                    while (at >= 0 && at < fat.Length && guard++ < 2000000 && (size < 0 || bytes.Length < size)) {
                        byte[] s = sector(at); bytes.Write(s, 0, s.Length);
                        at = fat[at];
                    }
                    byte[] b = bytes.ToArray();
                    if (size >= 0 && b.Length > size) Array.Resize(ref b, (int)size);
                    return b;
                };

                byte[] dir = follow(dStart, -1);
                int root = -1, start = -1; long size = -1; long rootSize = 0;
                // Directory entries are 128 bytes each: type 0 is unused, 5 is the root, 2 is a
                // stream.
                for (int off = 0; off + 128 <= dir.Length; off += 128) {
                    int nb = BitConverter.ToUInt16(dir, off + 64);
                    int ot = dir[off + 66];
                    if (ot == 0) continue;
                    // The stored name length counts the two-byte terminator, which is left out.
                    string nm = nb >= 2 ? Encoding.Unicode.GetString(dir, off, Math.Min(64, nb) - 2) : "";
                    int s0 = BitConverter.ToInt32(dir, off + 116);
                    long sz = BitConverter.ToUInt32(dir, off + 120);
                    if (ot == 5) { root = s0; rootSize = sz; }
                    else if (ot == 2 && nm == name) { size = sz; start = s0; }
                }
                if (size < 0) return null;

                // Streams at or above the cutoff live in regular sectors; smaller ones live in the
                // mini stream.
                if (size >= cutoff) return follow(start, size);

                // The root entry's chain holds the mini stream itself.
                byte[] ministream = follow(root, rootSize);
                byte[] mfBytes = follow(mfStart, -1);
                int[] mf = new int[mfBytes.Length / 4];
                Buffer.BlockCopy(mfBytes, 0, mf, 0, mf.Length * 4);
                MemoryStream mb = new MemoryStream();
                int at2 = start; int g2 = 0;
                while (at2 >= 0 && at2 < mf.Length && g2++ < 1000000 && mb.Length < size) {
                    // Mini sectors are offsets into the mini stream: with 64-byte mini sectors,
                    // mini sector 3 starts at byte 192.
                    int off = at2 * ms;
                    if (off + ms > ministream.Length) break;
                    mb.Write(ministream, off, ms);
                    at2 = mf[at2];
                }
                byte[] b2 = mb.ToArray();
                if (b2.Length > size) Array.Resize(ref b2, (int)size);
                return b2;
            }
        }
    }
}
