/*
 * Describes the native crash reporting calls that CrashReporter uses through an interface. Several
 * operations come in two forms. The raw form mirrors the native signature: parallel arrays with
 * counts, caller-supplied byte buffers or pointer outputs. The managed form, which CrashpadInterop
 * builds on the raw one, takes dictionaries and returns strings or dictionaries.
 */
using System.Collections.Generic;

namespace Google.Play.Games.CrashReport
{
    public interface ICrashpadInterop
    {
        void UpdateAnnotation(string key, string value);

        void UpdateStackTraces(string value);

        bool RedirectStderr(string productName, string filename);

        bool DumpStatus(out int numPending, out int numUploaded, out int numSkipped);

        bool RegisterCrashHandler(string productName,
                                  string hpeVersion,
                                  string productId,
                                  string handlerPath,
                                  string[] processAnnotationsKeys,
                                  string[] processAnnotationsValues,
                                  uint processAnnotationsSize,
                                  string[] processAttachments,
                                  uint processAttachmentsSize);

        bool RegisterCrashHandler(string productName,
                                  string hpeVersion,
                                  string productId,
                                  string handlerPath,
                                  IReadOnlyDictionary<string, string> processAnnotations,
                                  IList<string> processAttachments);

        /// <summary>
        /// Fills a caller-supplied buffer of bufsize bytes; GetCrashIpcPipename wraps it and
        /// returns a string.
        /// </summary>
        void GetIpcPipeName(byte[] buf, uint bufsize);
        string GetCrashIpcPipename();

        void GetClientId(byte[] buf, uint bufsize);
        string GetClientId();

        uint GetAnnotations(out nint keysArray, out nint valuesArray);
        IDictionary<string, string> GetAnnotations();

        bool RegisterWerModule(string dllPath);

        void SendSimulatedCrashReport();

        bool AttachExistingCrashHandlerWithVersion(string pipeName, string productName, string hpeVersion);
    }
}
