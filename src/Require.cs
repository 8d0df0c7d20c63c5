/*
 * Returns a non-null argument unchanged, or throws ArgumentNullException naming the caller's
 * argument expression.
 */
using System;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        public static T NotNull<T>(T value, [CallerArgumentExpression(nameof(value))] string paramName = null) where T : class
        {
            return value ?? throw new ArgumentNullException(paramName);
        }
    }
}
