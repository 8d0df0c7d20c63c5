/*
 * Registers a crash handler for the product named on the command line, then drives one reporter
 * through a fixed sequence and prints each result: an annotation update, status before and after a
 * simulated crash, the reports in the database, and the current annotations. Register comes first
 * because it returns the pipe name that the last step hands to a second, separate reporter to
 * attach with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Play.Games.CrashReport;

// The host program's part: register the crash handler that sits beside this program, then run
// each job once and print what it gives.
// Usage: Example <productName> [key=value ...]
var productName = args.Length > 0 ? args[0] : "CrashReportExample";
// Each extra argument is split at its first '=' only, so "a=b=c" gives key "a" and value "b=c",
// and a bare "flag" gives value "". A repeated key makes ToDictionary throw.
var annotations = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
const string version = "1.0.0";
var handlerPath = Path.Combine(AppContext.BaseDirectory, "crashpad_handler.exe");
var logFileName = Path.Combine(Path.GetTempPath(), productName + "-crash.log");
// Where the stand-in CrashReporting.dll keeps the product's crash database.
var databaseDir = Path.Combine(Path.GetTempPath(), productName, "Crashpad");

var interop = new CrashpadInterop();
var reporter = new CrashReporter(interop);

var pipeName = reporter.Register(handlerPath, productName, version, annotations, new List<string>(), "example", logFileName, loadLibrary: true);
Console.WriteLine($"Registered: pipe {pipeName}, client id {reporter.ClientId}");

reporter.UpdateAnnotation("example_step", "after_register");

// DumpStatus can give null, so the ?. operators leave the counts blank instead of throwing.
var before = reporter.DumpStatus();
Console.WriteLine($"Status before: {before?.NumPending} pending, {before?.NumUploaded} uploaded, {before?.NumSkipped} skipped");

try
{
    throw new InvalidOperationException("Example failure");
}
catch (Exception e)
{
    // The exception is thrown and caught first, so it carries a stack trace when it is recorded.
    reporter.RecordSimulatedCrash("Simulated crash from the example", e);
}

var after = reporter.DumpStatus();
Console.WriteLine($"Status after: {after?.NumPending} pending, {after?.NumUploaded} uploaded, {after?.NumSkipped} skipped");

// The database directory is read directly, not through the reporter.
foreach (var report in await CrashpadDatabaseReader.ReadReportsAsync(databaseDir))
{
    Console.WriteLine($"Report {report.Uuid}: {report.State}, created {report.CreationTime:u}, {report.FilePath}");
}

Console.WriteLine("Annotations:");
foreach (var annotation in interop.GetAnnotations())
{
    Console.WriteLine($"  {annotation.Key} = {annotation.Value}");
}

// The new reporter has its own interop, so success here shows the handler is found by pipe name
// alone.
var attached = new CrashReporter(new CrashpadInterop()).AttachToExistingHandler(handlerPath, pipeName, productName, version);
Console.WriteLine($"Attach to {pipeName}: {(attached ? "succeeded" : "failed")}");
