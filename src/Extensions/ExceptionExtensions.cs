/*
 * Follows an exception's InnerException chain down to its deepest, innermost exception.
 */
using System;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnerException(this Exception ex)
        {
            var x = ex;
            // Returns ex itself when it has no inner exception.
            while (x.InnerException != null)
            {
                x = x.InnerException;
            }

            return x;
        }
    }
}
