using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails
{
    /// <summary>
    /// The start-up handle: a GCHandle to the text of the stage that is running, kept in 4 bytes
    /// and reached as gcroot* by Module1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }

    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Completed
        }
    }

    /// <summary>
    /// Names this module, for its ModuleHandle.
    /// </summary>
    internal class ThisModule
    {
    }
}

/// <summary>
/// How far the native runtime the module runs on has started.
/// </summary>
internal enum __enative_startup_state
{
    __uninitialized
}
