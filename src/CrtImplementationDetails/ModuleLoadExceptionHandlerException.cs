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
        /// Slots are type, message, primary (inner) exception, and nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must match the one written in GetObjectData.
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
        /// <summary>
        /// Null message, inner or nested exception is printed as an empty string, so formatting
        /// never fails on null.
        /// </summary>
        public override string ToString()
        {
            string innerException = (InnerException != null) ? InnerException.ToString() : string.Empty;
            string nestedException = (NestedException != null) ? NestedException.ToString() : string.Empty;
            object[] array = new object[4];
            array[0] = GetType();
            object[] array2 = array;
            int num = 1;
            string message = (Message != null) ? Message : string.Empty;
            array2[num] = message;
            object[] array3 = array;
            int num2 = 2;
            string str3 = (innerException != null) ? innerException : string.Empty;
            array3[num2] = str3;
            object[] array4 = array;
            int num3 = 3;
            string str4 = (nestedException != null) ? nestedException : string.Empty;
            array4[num3] = str4;
            return string.Format(formatString, array4);
        }
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as Exception so the constructor can cast it back.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
