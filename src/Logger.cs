using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line per message to standard error: the level, the enclosing type's name and the
    /// message.
    /// </summary>
    public class Logger
    {
        private readonly string _typeName;

        private Logger(string typeName)
        {
            _typeName = typeName;
        }

        /// <summary>
        /// Names the logger after the type whose initializer calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            return new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "");
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {_typeName}: {message}");
        }
    }
}
