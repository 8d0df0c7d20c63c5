/*
 * Assembles a metadata file from byte arrays that are joined in the given order: a 16-byte header,
 * fixed 56-byte records and a string table of null-terminated UTF-8 strings. All numbers are
 * written little-endian by BinaryWriter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Google.Play.Games.CrashReport.Tests
{
    /// <summary>
    /// Writes a crash database "metadata" file from a header, 56-byte records and a string table.
    /// </summary>
    internal static class Metadata
    {
        public static byte[] Header(uint numRecords, uint magic = 0x44415043, uint version = 1) =>
            Bytes(w => { w.Write(magic); w.Write(version); w.Write(numRecords); w.Write(0u); });

        /// <summary>
        /// The 16-byte uuid, two 4-byte offsets, two 8-byte times, two 4-byte ints, one attribute
        /// byte and 7 zero bytes make 56 bytes.
        /// </summary>
        public static byte[] Record(Guid uuid, uint pathIndex, uint idIndex, long created, long lastAttempt, int attempts, int state, byte attributes) =>
            Bytes(w =>
            {
                w.Write(uuid.ToByteArray());
                w.Write(pathIndex);
                w.Write(idIndex);
                w.Write(created);
                w.Write(lastAttempt);
                w.Write(attempts);
                w.Write(state);
                w.Write(attributes);
                w.Write(new byte[7]);
            });

        /// <summary>
        /// Each string gets a trailing zero, so ("a.dmp", "b") puts "b" at offset 6.
        /// </summary>
        public static byte[] Strings(params string[] strings) => Encoding.UTF8.GetBytes(string.Concat(strings.Select(s => s + "\0")));

        public static void Write(string dir, params byte[][] parts)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "metadata"), parts.SelectMany(p => p).ToArray());
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            using var ms = new MemoryStream();
            // The inner using disposes the writer before ToArray runs, which flushes it first.
            // MemoryStream.ToArray still works after the stream is closed.
            using (var w = new BinaryWriter(ms))
                write(w);
            return ms.ToArray();
        }
    }
}
