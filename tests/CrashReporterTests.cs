/*
 * Tests the reporter end to end against the native library, one test at a time, and checks both
 * its return values and the files it leaves in a per-product folder under the temp directory.
 * Every test starts from a fresh product name, and Dispose removes that folder or file afterwards.
 * A hand-written interop at the end makes calls fail on purpose, to check how the reporter handles
 * failed or throwing calls without any native code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The native library keeps one state per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Google.Play.Games.CrashReport.Tests
{
    /// <summary>
    /// Runs the jobs through CrashReporter and CrashpadInterop joined to the stand-ins in stubs/,
    /// which the build puts beside the tests. Each test registers its own product.
    /// </summary>
    public class CrashReporterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-suffixed
        /// product and its own temp paths.
        /// </summary>
        private readonly string _product = "CrashReporterTests_" + Guid.NewGuid().ToString("N");
        private readonly string _handler = Path.Combine(AppContext.BaseDirectory, "crashpad_handler.exe");
        private readonly CrashpadInterop _interop = new CrashpadInterop();
        private readonly CrashReporter _reporter;

        public CrashReporterTests()
        {
            _reporter = new CrashReporter(_interop);
        }

        /// <summary>
        /// Root, Database and LogFile follow the layout the tests read back: the crash database
        /// sits at &lt;temp&gt;/&lt;product&gt;/Crashpad.
        /// </summary>
        private string Root => Path.Combine(Path.GetTempPath(), _product);
        private string Database => Path.Combine(Root, "Crashpad");
        private string LogFile => Path.Combine(Root, "crash.log");

        public void Dispose()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            // A test puts a plain file at Root, so Dispose removes a file there as well as a
            // directory.
            if (File.Exists(Root))
                File.Delete(Root);
        }

        /// <summary>
        /// Registers with version "1.2.3", two annotations, one attachment and product id "game". A
        /// null argument means the default log file or handler.
        /// </summary>
        private string Register(string logFileName = null, string handler = null) =>
            _reporter.Register(handler ?? _handler, _product, "1.2.3",
                new Dictionary<string, string> { ["build"] = "42", ["channel"] = "beta" },
                new List<string> { "/tmp/attachment.txt" }, "game", logFileName ?? LogFile, loadLibrary: true);

        /// <summary>
        /// The exception is thrown for real, so ToString includes a stack trace, which the dump and
        /// signature checks depend on.
        /// </summary>
        private static Exception Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException(message);
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void RegisterPublishesPipeNameAndClientId()
        {
            var pipeName = Register();

            Assert.StartsWith(@"\\.\pipe\crashpad_", pipeName);
            // Registration is expected to write the pipe name to Crashpad/pipe and the client id
            // to Crashpad/settings.
            Assert.Equal(pipeName, File.ReadAllText(Path.Combine(Database, "pipe")).Trim());
            // The client id is expected to be 36 characters long and to match the settings file.
            Assert.Equal(36, _reporter.ClientId.Length);
            Assert.Equal(_reporter.ClientId, File.ReadAllText(Path.Combine(Database, "settings")).Trim());
            // The log file holds a line about the redirect to itself, which shows standard error
            // was redirected there.
            Assert.Contains($"redirected to {LogFile}", File.ReadAllText(LogFile));
        }

        [Fact]
        public void RegisterRefusesMissingFilesAndFailedRegistration()
        {
            var onlyHandler = Path.Combine(Root, "only-handler");
            var onlyDll = Path.Combine(Root, "only-dll");
            Directory.CreateDirectory(onlyHandler);
            Directory.CreateDirectory(onlyDll);
            File.Copy(_handler, Path.Combine(onlyHandler, "crashpad_handler.exe"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CrashReporting.dll"), Path.Combine(onlyDll, "CrashReporting.dll"));

            // The handler is copied without the DLL beside it, so registration is expected to
            // throw.
            Assert.Throws<InvalidOperationException>(() => Register(handler: Path.Combine(onlyHandler, "crashpad_handler.exe")));
            // Only the DLL was copied here, so the handler path does not exist and registration is
            // expected to throw.
            Assert.Throws<InvalidOperationException>(() => Register(handler: Path.Combine(onlyDll, "crashpad_handler.exe")));

            // A file where the product's folder should be: the database can't be made.
            Directory.Delete(Root, true);
            // Root is now a file, so Root/Crashpad cannot be created and the failure comes from
            // registration itself.
            File.WriteAllText(Root, "");
            var e = Assert.Throws<InvalidOperationException>(() => Register());
            Assert.Equal("Failed registering crash handler.", e.Message);
        }

        [Fact]
        public void EmptyLogFileNameIsOnlyLogged()
        {
            // An empty log file name still gives a pipe name and a client id, so the redirect
            // failure does not stop registration.
            Assert.NotEmpty(Register(logFileName: ""));
            Assert.Equal(36, _reporter.ClientId.Length);
        }

        [Fact]
        public void AttachFindsThePipeThatRegistrationPublished()
        {
            var pipeName = Register();
            var attached = new CrashReporter(new CrashpadInterop());

            Assert.True(attached.AttachToExistingHandler(_handler, pipeName, _product, "1.2.3"));
            Assert.Equal(_reporter.ClientId, attached.ClientId);
        }

        [Fact]
        public void AttachRefusesEmptyOrUnknownPipeName()
        {
            Register();
            var attached = new CrashReporter(new CrashpadInterop());

            Assert.False(attached.AttachToExistingHandler(_handler, "", _product, "1.2.3"));
            Assert.False(attached.AttachToExistingHandler(_handler, @"\\.\pipe\crashpad_0_unknown", _product, "1.2.3"));
            // Failed attaches leave ClientId as the empty string, not null.
            Assert.Equal("", attached.ClientId);
        }

        [Fact]
        public void RecordCrashSetsCommentsAndSignature()
        {
            Register();
            // The message is 200 'é' characters, each 2 bytes in UTF-8, so byte counts and
            // character counts differ.
            var e = Thrown(new string('é', 200));

            _reporter.RecordCrash(e);

            var annotations = _interop.GetAnnotations();
            Assert.Equal(e.Message, annotations["comments"]);
            // The signature is the base64 of the first 180 UTF-8 bytes of e.ToString().
            // "System.InvalidOperationException: " is 34 bytes, which leaves 146 bytes, or 73 'é',
            // and 180 bytes encode to 240 base64 characters with no padding.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.ToString()), 0, 180), annotations["signature"]);
        }

        [Fact]
        public async Task SimulatedCrashAddsPendingReportAndClearsCrashData()
        {
            Register();
            var e = Thrown("boom");

            _reporter.RecordSimulatedCrash("user comments", e);

            // Exactly one report is expected, in state Pending, with its dump at
            // reports/<uuid>.dmp under the database.
            var report = Assert.Single(await CrashpadDatabaseReader.ReadReportsAsync(Database));
            Assert.Equal(CrashpadDatabaseReader.ReportState.Pending, report.State);
            Assert.Equal(Path.Combine(Database, "reports", report.Uuid + ".dmp"), report.FilePath);
            var dump = File.ReadAllText(report.FilePath);
            // The dump text is expected to hold the given comments and the full exception text.
            Assert.Contains("comments: user comments", dump);
            Assert.Contains(e.ToString(), dump);
            var annotations = _interop.GetAnnotations();
            // After the simulated report is sent, the comments and signature annotations are
            // expected to be empty again.
            Assert.Equal("", annotations["comments"]);
            Assert.Equal("", annotations["signature"]);
        }

        [Fact]
        public void UpdateAnnotationSetsAndReplacesAKey()
        {
            Register();

            _reporter.UpdateAnnotation("level", "3");
            _reporter.UpdateAnnotation("level", "4");

            Assert.Equal("4", _interop.GetAnnotations()["level"]);
        }

        [Fact]
        public void CallsBeforeRegistrationOnlyWarn()
        {
            // The interop shares the per-process native state with earlier tests, so the test only
            // checks that these calls change nothing.
            var unregistered = new CrashReporter(_interop);
            var before = _interop.GetAnnotations();

            unregistered.UpdateAnnotation("level", "3");
            unregistered.RecordCrash(Thrown("boom"));
            unregistered.RecordSimulatedCrash("user comments", Thrown("boom"));

            Assert.Equal(before, _interop.GetAnnotations());
        }

        [Fact]
        public void GetAnnotationsReturnsRegisteredAndReporterAnnotations()
        {
            Register();

            // Registration is expected to add "ptype" from the product id and "client_version"
            // from the version to the caller's annotations. The comparison is exact, so any extra
            // key fails the test.
            var expected = new Dictionary<string, string>
            {
                ["build"] = "42", ["channel"] = "beta", ["ptype"] = "game", ["client_version"] = "1.2.3",
            };
            Assert.Equal(expected, _interop.GetAnnotations());
        }

        [Fact]
        public void DumpStatusCountsPendingReports()
        {
            Register();
            _reporter.RecordSimulatedCrash("user comments", Thrown("boom"));

            var stats = _reporter.DumpStatus();

            Assert.Equal((1, 0, 0), (stats.NumPending, stats.NumUploaded, stats.NumSkipped));
        }

        [Fact]
        public void DumpStatusTellsUploadedFromSkipped()
        {
            Register();
            // Four records are written: Completed with attribute 1, Completed with 0, Uploading,
            // and Pending. The expected counts (2, 1, 1) mean Uploading counts as pending, and a
            // Completed report counts as uploaded only when attribute bit 1 is set.
            Metadata.Write(Database,
                Metadata.Header(4),
                Metadata.Record(Guid.NewGuid(), 0, 0, 0, 0, 1, (int)CrashpadDatabaseReader.ReportState.Completed, 1),
                Metadata.Record(Guid.NewGuid(), 0, 0, 0, 0, 1, (int)CrashpadDatabaseReader.ReportState.Completed, 0),
                Metadata.Record(Guid.NewGuid(), 0, 0, 0, 0, 1, (int)CrashpadDatabaseReader.ReportState.Uploading, 0),
                Metadata.Record(Guid.NewGuid(), 0, 0, 0, 0, 0, (int)CrashpadDatabaseReader.ReportState.Pending, 0),
                Metadata.Strings(""));

            var stats = _reporter.DumpStatus();

            Assert.Equal((2, 1, 1), (stats.NumPending, stats.NumUploaded, stats.NumSkipped));
        }

        [Fact]
        public void GetCrashIpcPipenameReadsTheRegisteredPipe()
        {
            var pipeName = Register();

            Assert.Equal(pipeName, _reporter.GetCrashIpcPipename());

            // A one-character pipe name comes back whole.
            File.WriteAllText(Path.Combine(Database, "pipe"), "p");
            // The pipe file now holds "p", and attaching with that name is expected to succeed.
            Assert.True(_reporter.AttachToExistingHandler(_handler, "p", _product, "1.2.3"));
            Assert.Equal("p", _reporter.GetCrashIpcPipename());
        }

        [Fact]
        public void FailingInteropCallsGiveNullStatusAndRetriedPipeName()
        {
            var failsOnce = new FailingInterop { PipeNameFailures = 1 };
            // One failure and then success takes two calls, so the reporter retries once.
            Assert.Equal(@"\\.\pipe\test", new CrashReporter(failsOnce).GetCrashIpcPipename());
            Assert.Equal(2, failsOnce.PipeNameCalls);

            var failsAlways = new FailingInterop { PipeNameFailures = int.MaxValue };
            // When every call throws, the reporter stops after two calls and returns "".
            Assert.Equal("", new CrashReporter(failsAlways).GetCrashIpcPipename());
            Assert.Equal(2, failsAlways.PipeNameCalls);

            // A false return and a DllNotFoundException are both expected to give a null status.
            Assert.Null(new CrashReporter(new FailingInterop()).DumpStatus());
            Assert.Null(new CrashReporter(new FailingInterop { DumpStatusThrows = true }).DumpStatus());
        }

        /// <summary>
        /// An interop whose status call fails and whose pipe-name call throws a given number of
        /// times; nothing else is called.
        /// </summary>
        private class FailingInterop : ICrashpadInterop
        {
            public int PipeNameFailures;
            public int PipeNameCalls;
            public bool DumpStatusThrows;

            /// <summary>
            /// The counter goes up before the comparison, so calls that throw are counted too.
            /// </summary>
            public string GetCrashIpcPipename() =>
                ++PipeNameCalls <= PipeNameFailures ? throw new InvalidOperationException("no pipe") : @"\\.\pipe\test";

            public bool DumpStatus(out int numPending, out int numUploaded, out int numSkipped)
            {
                // The out values are set first, so the false path leaves them assigned.
                numPending = numUploaded = numSkipped = 0;
                return DumpStatusThrows ? throw new DllNotFoundException() : false;
            }

            /// <summary>
            /// Every other member throws, so any call the reporter should not make fails the test.
            /// </summary>
            public void UpdateAnnotation(string key, string value) => throw new NotSupportedException();
            public void UpdateStackTraces(string value) => throw new NotSupportedException();
            public bool RedirectStderr(string productName, string filename) => throw new NotSupportedException();
            public bool RegisterCrashHandler(string productName, string hpeVersion, string productId, string handlerPath, string[] processAnnotationsKeys, string[] processAnnotationsValues, uint processAnnotationsSize, string[] processAttachments, uint processAttachmentsSize) => throw new NotSupportedException();
            public bool RegisterCrashHandler(string productName, string hpeVersion, string productId, string handlerPath, IReadOnlyDictionary<string, string> processAnnotations, IList<string> processAttachments) => throw new NotSupportedException();
            public void GetIpcPipeName(byte[] buf, uint bufsize) => throw new NotSupportedException();
            public void GetClientId(byte[] buf, uint bufsize) => throw new NotSupportedException();
            public string GetClientId() => throw new NotSupportedException();
            public uint GetAnnotations(out nint keysArray, out nint valuesArray) => throw new NotSupportedException();
            public IDictionary<string, string> GetAnnotations() => throw new NotSupportedException();
            public bool RegisterWerModule(string dllPath) => throw new NotSupportedException();
            public void SendSimulatedCrashReport() => throw new NotSupportedException();
            public bool AttachExistingCrashHandlerWithVersion(string pipeName, string productName, string hpeVersion) => throw new NotSupportedException();
        }
    }
}
