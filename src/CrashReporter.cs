/*
 * Connects the process to a native crash handler and passes it crash context. Register or
 * AttachToExistingHandler runs first. Each one checks that the interop DLL and handler executable
 * exist, connects through ICrashpadInterop and stores the client id. Register also sets
 * annotations, redirects stderr, registers a Windows Error Reporting module and returns the
 * handler's IPC pipe name. The stored client id is the shared state: while it is empty, the
 * methods that write crash data only log a warning. DumpStatus and GetCrashIpcPipename call
 * through without that check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Play.Games.CrashReport
{
    public class DatabaseStats
    {
        public int NumPending;
        public int NumUploaded;
        public int NumSkipped;
    }

    public interface ICrashReporter
    {
        string ClientId { get; }
        string CrashReportingDll { get; }
        string Register(string crashpadHandlerExePath, string productName, string hpeVersion, IReadOnlyDictionary<string, string> annotations, List<string> attachments, string productSubType, string logFileName, bool loadLibrary);
        bool AttachToExistingHandler(string crashpadHandlerExePath, string pipeName, string productName, string hpeVersion);
        void RecordCrash(Exception e);
        void RecordSimulatedCrash(string comments, Exception e);
        void UpdateAnnotation(string key, string value);
        DatabaseStats DumpStatus();
        string GetCrashIpcPipename(bool retry=true);
    }

    public class CrashReporter : ICrashReporter
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly ICrashpadInterop _crashpadInterop;
        /// <summary>
        /// Empty until Register or AttachToExistingHandler fetches the native client id. Empty
        /// means not connected, and the crash-data methods return early. It is volatile so that
        /// readers on other threads see the latest write.
        /// </summary>
        private volatile string _clientId = "";

        public const string CrashReportProductId = "Battlestar";
        public const string CrashReportProductIdLowRetention = "Battlestar_Sensitive";
        /// <summary>
        /// This caps the bytes encoded for the signature annotation. 180 bytes make 60 Base64
        /// groups, so the signature is at most 240 characters.
        /// </summary>
        private const int MaxBase64EncoderLength = 180;

        public CrashReporter(ICrashpadInterop crashpadInterop)
        {
            _crashpadInterop = Require.NotNull(crashpadInterop);
        }

        public string Register(string crashpadHandlerExePath, string productName, string hpeVersion, IReadOnlyDictionary<string, string> annotations, List<string> attachments, string productSubType,
            string logFileName, bool loadLibrary)
        {
            var crashReportingDllPath = GetDllPathOrThrow(crashpadHandlerExePath);

            // The DLL is loaded by full path from the handler's directory before any P/Invoke into
            // it. The name-based imports can then bind to the module that is already loaded.
            if (loadLibrary)
            {
                Kernel32NativeMethods.Instance.LoadLibrary(crashReportingDllPath);
            }

            // A false result throws before _clientId is set, so the reporter stays uninitialized.
            if (!_crashpadInterop.RegisterCrashHandler(productName, hpeVersion, CrashReportProductId, crashpadHandlerExePath, annotations, attachments))
            {
                throw new InvalidOperationException("Failed registering crash handler.");
            }

            _log.Info($"Registered crash handler ver={hpeVersion} ");
            _log.Info($"Global annotations:");
            foreach (var annotation in annotations)
            {
                _log.Info($"{annotation.Key}: {annotation.Value}");
            }

            if (string.IsNullOrWhiteSpace(logFileName) || !_crashpadInterop.RedirectStderr(productName, logFileName))
            {
                _log.Error($"Error redirecting crash reporter stderr to {logFileName}");
            }

            // These go through the interop directly because _clientId is still empty here.
            // UpdateAnnotation would return without writing.
            _crashpadInterop.UpdateAnnotation("ptype", productSubType);
            _crashpadInterop.UpdateAnnotation("client_version", hpeVersion);

            _clientId = _crashpadInterop.GetClientId();
            RegisterWerModule(crashReportingDllPath);
            return GetCrashIpcPipename(true);
        }

        /// <summary>
        /// Joins a handler that is already running, identified by its pipe name. It always loads
        /// the DLL, but it sets no annotations, stderr redirect or WER module. Interop failures
        /// return false; missing files still throw from GetDllPathOrThrow.
        /// </summary>
        public bool AttachToExistingHandler(string crashpadHandlerExePath, string pipeName, string productName, string hpeVersion)
        {
            _log.Info($"Attaching to existing crash handler with pipe: {pipeName}");
            if (string.IsNullOrEmpty(pipeName))
            {
                _log.Error($"Cannot attach to crash handler: pipe name is null or empty.");
                return false;
            }

            var crashReportingDllPath = GetDllPathOrThrow(crashpadHandlerExePath);
            Kernel32NativeMethods.Instance.LoadLibrary(crashReportingDllPath);

            if (!_crashpadInterop.AttachExistingCrashHandlerWithVersion(pipeName, productName, hpeVersion))
            {
                _log.Error($"Failed to attach to existing crash handler via interop.");
                return false;
            }

            _log.Info($"Successfully attached to existing crash handler.");

            _clientId = _crashpadInterop.GetClientId();
            return true;
        }

        /// <summary>
        /// Builds the DLL path from the executable's directory: C:\app\handler.exe gives
        /// C:\app\CrashReporting.dll. If GetDirectoryName returns null, only the DLL name remains
        /// and it resolves against the current directory. The DLL is checked first, so when both
        /// files are missing the DLL message is thrown.
        /// </summary>
        private string GetDllPathOrThrow(string crashpadHandlerExePath)
        {
            var dllPath = Path.Combine(Path.GetDirectoryName(crashpadHandlerExePath) ?? "",
                                       CrashReportingDll);
            if (!File.Exists(dllPath))
            {
                _log.Error($"Couldn't find crash interop library, fall back to run without crash reporting.");
                throw new InvalidOperationException("Couldn't find crash interop library, fall back to run without crash reporting.");
            }

            if (!File.Exists(crashpadHandlerExePath))
            {
                _log.Error($"Couldn't find crashpad executable, not register crash reporting.");
                throw new InvalidOperationException("Couldn't find crashpad executable, not register crash reporting.");
            }

            return dllPath;
        }

        public void RecordCrash(Exception e)
        {
            UpdateCrashData(null, e);
        }

        /// <summary>
        /// Fills the crash annotations, triggers a simulated report, then clears the annotations so
        /// the simulated data is not left set. The guard is repeated here because
        /// SendSimulatedCrashReport has no check of its own.
        /// </summary>
        public void RecordSimulatedCrash(string comments, Exception e)
        {
            if (string.IsNullOrEmpty(_clientId))
            {
                _log.Warn($"RecordSimulatedCrash: Not initialized");
                return;
            }
            UpdateCrashData(comments, e);
            _crashpadInterop.SendSimulatedCrashReport();
            ClearCrashData();
        }

        private void UpdateCrashData(string comments, Exception e)
        {
            if (string.IsNullOrEmpty(_clientId))
            {
                _log.Warn($"UpdateCrashData: Not initialized");
                return;
            }

            // Uses the first non-empty value from comments, the exception message and a fixed
            // fallback. For example, null comments and the message "disk full" give "disk full".
            // The exception must not be null, because its Message and ToString are read.
            var userComments = !string.IsNullOrEmpty(comments) ? comments :
                !string.IsNullOrEmpty(e.Message) ? e.Message : "Error message not available.";

            _crashpadInterop.UpdateAnnotation("comments", userComments);

            string errorDetails = e.ToString();
            _crashpadInterop.UpdateAnnotation("signature", ComputeBase64Hash(errorDetails));
            _crashpadInterop.UpdateStackTraces(errorDetails);
        }

        private void ClearCrashData()
        {
            if (string.IsNullOrEmpty(_clientId))
            {
                _log.Warn($"ClearCrashData: Not initialized");
                return;
            }

            _crashpadInterop.UpdateAnnotation("comments", "");
            _crashpadInterop.UpdateAnnotation("signature", "");
            _crashpadInterop.UpdateStackTraces("");
        }

        public void UpdateAnnotation(string key, string value)
        {
            if (string.IsNullOrEmpty(_clientId))
            {
                _log.Warn($"UpdateAnnotation: Not initialized");
                return;
            }
            _crashpadInterop.UpdateAnnotation(key, value);
        }

        public string ClientId => _clientId;

        public string CrashReportingDll => CrashpadInterop.CrashReportingDll;

        /// <summary>
        /// Returns null, not zeros, when the native call reports false or throws, so callers must
        /// check for null. The out arguments write straight into the new object's fields.
        /// </summary>
        public DatabaseStats DumpStatus()
        {
            var stats = new DatabaseStats();

            try
            {
                if (_crashpadInterop.DumpStatus(out stats.NumPending, out stats.NumUploaded, out stats.NumSkipped))
                    return stats;

                _log.Error($"Error calling dump status");
            }
            catch (Exception ex)
            {
                _log.Error($"Error calling dump status: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Base64-encodes the UTF-8 bytes, truncated to the first MaxBase64EncoderLength bytes. A
        /// 10-byte input gives 16 characters. Inputs that share their first 180 bytes give equal
        /// signatures.
        /// </summary>
        private static string ComputeBase64Hash(string inputString)
        {
            var inputBytes = Encoding.UTF8.GetBytes(inputString);
            return Convert.ToBase64String(inputBytes, 0, Math.Min(inputBytes.Length, MaxBase64EncoderLength));
        }

        /// <summary>
        /// Recurses at most once. The first failure retries with retry false, and a second failure
        /// returns an empty string instead of throwing.
        /// </summary>
        public string GetCrashIpcPipename(bool retry = true)
        {
            try
            {
                return _crashpadInterop.GetCrashIpcPipename();
            }
            catch (Exception e)
            {
                _log.Error($"Failed getting crash handler pipename: {e}");
                return retry ? GetCrashIpcPipename(false) : "";
            }
        }

        private void RegisterWerModule(string dllPath)
        {
            _log.Info($"Setting {dllPath} in registry as a WER Exception Module");
            // Stores a DWORD 0 whose value name is the full DLL path, under the current user hive
            // in the 64-bit view. Registering the same path again rewrites the same entry. Both
            // steps only warn on failure.
            var result = RegistryUtils.SetRegistryValue(@"Software\Microsoft\Windows\Windows Error Reporting\RuntimeExceptionHelperModules",
                dllPath, 0, RegistryValueKind.DWord, RegistryHive.CurrentUser, RegistryView.Registry64);
            if (!result)
            {
                _log.Warn($"Could not set registry value in WER Exception Module");
            }

            _log.Info($"Registering BSS for WER crash handling with: {dllPath}");
            if (!_crashpadInterop.RegisterWerModule(dllPath))
            {
                _log.Warn($"Could not register BSS for WER crash handling");
            }
        }
    }
}
