/*
 * Exception type with the usual message and inner-exception constructors, each passing straight to
 * Exception.
 */
using System;
using System.Runtime.Serialization;

namespace GallaTor.Data
{
    public class DatabaseNotAvailableException : Exception
    {
        public DatabaseNotAvailableException()
        {
        }

        public DatabaseNotAvailableException(string message) : base(message)
        {
        }

        public DatabaseNotAvailableException(string message, Exception innerException) : base(message, innerException)
        {
        }

#pragma warning disable SYSLIB0051 // Le type ou le membre est obsolète
        /// <summary>
        /// Formatter serialization constructor, marked obsolete with the SYSLIB0051 warning
        /// suppressed around it; it only forwards to the base.
        /// </summary>
        [Obsolete("This API supports obsolete formatter-based serialization. It should not be called or extended by application code.")]
        protected DatabaseNotAvailableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
#pragma warning restore SYSLIB0051 // Le type ou le membre est obsolète
    }
}
