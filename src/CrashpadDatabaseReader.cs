/*
 * Reads the binary metadata file of a crash report database directory into CrashReportInfo values,
 * without calling the native library. ReadReportsAsync loads the whole file into memory and
 * validates a 16-byte header. It then decodes fixed 56-byte records into RawRecord objects and
 * resolves each record's two string offsets against the trailing string table through
 * ReadNullTerminatedString. A missing or short file, an unknown header or a record count larger
 * than the file gives an empty list. Other exceptions are logged as warnings, and the list built
 * so far is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

namespace Google.Play.Games.CrashReport
{
    public static class CrashpadDatabaseReader
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public enum ReportState
        {
            Pending = 0,
            Uploading = 1,
            Completed = 2,
        }

        public readonly struct CrashReportInfo
        {
            public Guid Uuid { get; init; }
            public string FilePath { get; init; }
            public string RemoteId { get; init; }
            public DateTime CreationTime { get; init; }
            public DateTime LastUploadAttemptTime { get; init; }
            public int UploadAttempts { get; init; }
            public ReportState State { get; init; }
            public bool Uploaded { get; init; }
            public bool UploadExplicitlyRequested { get; init; }
        }

        /// <summary>
        /// Holds the fields as stored on disk, before string offsets are resolved and times are
        /// converted.
        /// </summary>
        private class RawRecord
        {
            public Guid Uuid { get; set; }
            public uint FilePathIndex { get; set; }
            public uint IdIndex { get; set; }
            public long CreationTime { get; set; }
            public long LastUploadAttemptTime { get; set; }
            public int UploadAttempts { get; set; }
            public int State { get; set; }
            public byte Attributes { get; set; }
        }

        private const uint MagicCpad = 0x44415043; // 'CPAD'

        public static async Task<List<CrashReportInfo>> ReadReportsAsync(string crashpadDir, CancellationToken cancellationToken = default)
        {
            var reports = new List<CrashReportInfo>();
            var metadataPath = Path.Combine(crashpadDir, "metadata");

            if (!File.Exists(metadataPath))
                return reports;

            try
            {
                byte[] fileBytes;
                // FileShare.ReadWrite allows the read while another process keeps the file open
                // for writing.
                using (var fs = new FileStream(metadataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, true))
                {
                    fileBytes = new byte[fs.Length];
                    await fs.ReadAsync(fileBytes, 0, fileBytes.Length, cancellationToken);
                }

                using (var ms = new MemoryStream(fileBytes))
                using (var br = new BinaryReader(ms))
                {
                    if (fileBytes.Length < 16)
                        return reports;

                    uint magic = br.ReadUInt32();
                    uint version = br.ReadUInt32();
                    uint numRecords = br.ReadUInt32();
                    br.ReadUInt32(); // Reserved

                    // Only version 1 is parsed; any other magic or version yields an empty list
                    // rather than an error.
                    if (magic != MagicCpad || version != 1)
                        return reports;

                    // The long arithmetic keeps a large count from overflowing. For example, 3
                    // records need at least 16 + 168 = 184 bytes; a shorter file returns nothing.
                    long expectedMinSize = 16 + ((long)numRecords * 56);
                    if (fileBytes.Length < expectedMinSize)
                        return reports;

                    var rawRecords = new List<RawRecord>();
                    for (int i = 0; i < numRecords; i++)
                    {
                        // Each record holds a 16-byte UUID, two 4-byte string offsets, two 8-byte
                        // Unix-second times, 4-byte attempts, 4-byte state and a 1-byte flags
                        // field, plus padding, for 56 bytes in total.
                        var raw = new RawRecord();
                        
                        raw.Uuid = new Guid(br.ReadBytes(16));
                        
                        raw.FilePathIndex = br.ReadUInt32();
                        raw.IdIndex = br.ReadUInt32();
                        raw.CreationTime = br.ReadInt64();
                        raw.LastUploadAttemptTime = br.ReadInt64();
                        raw.UploadAttempts = br.ReadInt32();
                        raw.State = br.ReadInt32();
                        raw.Attributes = br.ReadByte();
                        
                        // Skip 7 bytes padding: Attributes + 7 = 8 bytes
                        br.BaseStream.Seek(7, SeekOrigin.Current);
                        
                        rawRecords.Add(raw);
                    }

                    // Now read string table from offset 16 + 56*numRecords
                    var stringBytes = br.ReadBytes((int)(fileBytes.Length - br.BaseStream.Position));

                    // Offsets index into stringBytes, which starts right after the last record.
                    foreach (var r in rawRecords)
                    {
                        string filePath = ReadNullTerminatedString(stringBytes, r.FilePathIndex);
                        string remoteId = ReadNullTerminatedString(stringBytes, r.IdIndex);

                        // Times are whole Unix seconds converted to UTC; an out-of-range value
                        // throws into the catch below. Flag bit 1 means uploaded, and bit 2 means
                        // the upload was explicitly requested. State is cast without a range
                        // check.
                        reports.Add(new CrashReportInfo
                        {
                            Uuid = r.Uuid,
                            FilePath = filePath,
                            RemoteId = remoteId,
                            CreationTime = DateTimeOffset.FromUnixTimeSeconds(r.CreationTime).UtcDateTime,
                            LastUploadAttemptTime = DateTimeOffset.FromUnixTimeSeconds(r.LastUploadAttemptTime).UtcDateTime,
                            UploadAttempts = r.UploadAttempts,
                            State = (ReportState)r.State,
                            Uploaded = (r.Attributes & 1) != 0,
                            UploadExplicitlyRequested = (r.Attributes & 2) != 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Error reading Crashpad database metadata: {ex.Message}");
            }

            return reports;
        }

        /// <summary>
        /// Decodes UTF-8 from offset up to the first zero byte or the end of the table. For the
        /// table "a\0bc\0", offset 2 gives "bc", and offset 5 or more gives an empty string.
        /// </summary>
        private static string ReadNullTerminatedString(byte[] bytes, uint offset)
        {
            if (offset >= bytes.Length)
                return string.Empty;

            int length = 0;
            while (offset + length < bytes.Length && bytes[offset + length] != 0)
            {
                length++;
            }

            return System.Text.Encoding.UTF8.GetString(bytes, (int)offset, length);
        }
    }
}
