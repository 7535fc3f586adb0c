/*
 * Load-failure exception that carries a second, nested exception alongside the primary one held in
 * InnerException. The nested exception sits in a field behind a settable property. It is written
 * to serialization data and read back under the same key. ToString prints both exceptions inside
 * labelled start and end sections.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        private Exception nestedException;
        /// <summary>
        /// Placeholders: {0} the runtime type, {1} the message, {2} the primary (inner) exception
        /// text, {3} the nested exception text.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must match the one GetObjectData writes, or GetValue cannot find the value
            // during deserialization.
            NestedException = (Exception) info.GetValue("NestedException", typeof (Exception));
        }
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }
        public Exception NestedException
        {
            get
            {
                return nestedException;
            }
            set
            {
                nestedException = value;
            }
        }
        public override string ToString()
        {
            // A null inner exception, nested exception or message prints as an empty section
            // instead of throwing.
            string innerException = (InnerException != null) ? InnerException.ToString() : string.Empty;
            string nestedException = (NestedException != null) ? NestedException.ToString() : string.Empty;
            string message = (Message != null) ? Message : string.Empty;
            return string.Format(formatString, GetType(), message, innerException, nestedException);
        }
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
