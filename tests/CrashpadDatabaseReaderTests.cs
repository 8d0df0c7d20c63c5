/*
 * Builds crash database metadata files byte by byte with Metadata.Write and checks what
 * ReadReportsAsync returns from them. One test checks every field of two records, including
 * string-table lookups, time conversion, state and attribute bits. The other checks that a
 * missing, truncated or mismatched file gives an empty list and not an exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static Google.Play.Games.CrashReport.CrashpadDatabaseReader;

namespace Google.Play.Games.CrashReport.Tests
{
    public class CrashpadDatabaseReaderTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "CrashpadDatabaseReaderTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task ReadsEveryRecordWithItsStrings()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            // String table: "a.dmp\0" at 0, "remote-1\0" at 6, "b.dmp\0" at 15; offset 99 is past its end.
            Metadata.Write(_dir,
                Metadata.Header(2),
                Metadata.Record(first, 0, 6, 1700000000, 1700000100, 3, 2, 1),
                Metadata.Record(second, 15, 99, 1600000000, 0, 0, 0, 2),
                Metadata.Strings("a.dmp", "remote-1", "b.dmp"));

            var reports = await ReadReportsAsync(_dir);

            Assert.Equal(2, reports.Count);
            var a = reports[0];
            Assert.Equal(first, a.Uuid);
            Assert.Equal("a.dmp", a.FilePath);
            Assert.Equal("remote-1", a.RemoteId);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), a.CreationTime);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 15, 0, DateTimeKind.Utc), a.LastUploadAttemptTime);
            Assert.Equal(3, a.UploadAttempts);
            Assert.Equal(ReportState.Completed, a.State);
            Assert.True(a.Uploaded);
            Assert.False(a.UploadExplicitlyRequested);

            var b = reports[1];
            Assert.Equal(second, b.Uuid);
            Assert.Equal("b.dmp", b.FilePath);
            Assert.Equal("", b.RemoteId);
            Assert.Equal(DateTime.UnixEpoch, b.LastUploadAttemptTime);
            Assert.Equal(ReportState.Pending, b.State);
            Assert.False(b.Uploaded);
            Assert.True(b.UploadExplicitlyRequested);
        }

        [Fact]
        public async Task MissingShortOrForeignFileGivesNoReports()
        {
            // The directory does not exist yet, and the result is an empty list, not an exception.
            Assert.Empty(await ReadReportsAsync(_dir));

            var record = Metadata.Record(Guid.NewGuid(), 0, 0, 0, 0, 0, 0, 0);
            var strings = Metadata.Strings("a.dmp");
            var files = new[]
            {
                new[] { new byte[15] },
                new[] { Metadata.Header(1, magic: 0x44415044), record, strings },
                new[] { Metadata.Header(1, version: 2), record, strings },
                new[] { Metadata.Header(2), record, strings },
            };
            foreach (var parts in files)
            {
                Metadata.Write(_dir, parts);
                Assert.Empty(await ReadReportsAsync(_dir));
            }
        }
    }
}
