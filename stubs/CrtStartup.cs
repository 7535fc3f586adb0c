// Stand-in for the Visual C++ runtime's managed start-up that a C++/CLI module links in: the flags, exit lists and domain handle that Module1's start-up and unload code use, and the module's start.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 does not declare it; the C# compiler honours this one and runs the method when the
    /// module loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

internal partial class Module1
{
	/// <summary>
	/// Set by the default domain's set-up (SetUpDefaultDomain); cleared by UninitializeDefaultDomain.
	/// </summary>
	internal static bool perProcessInitialized;

	/// <summary>
	/// Set once RunStartupStages has run every stage.
	/// </summary>
	internal static bool moduleInitialized;

	/// <summary>
	/// Set when the module's native part has been set up; cleared by UninitializeDefaultDomain.
	/// </summary>
	internal static bool nativeInitialized;

	/// <summary>
	/// The domains the module is loaded in.
	/// </summary>
	internal static int domainCount;

	/// <summary>
	/// Set when the module started the C runtime itself and must end it with _cexit. On this host
	/// the process has started it.
	/// </summary>
	internal static bool nativeStartedByModule;

	/// <summary>
	/// The process exit list: its capacity, and its start and end, encoded. The list holds
	/// delegate*&lt;void&gt; entries; Mono 6.8 cannot compile a method that names a pointer to them.
	/// </summary>
	internal static uint __exit_list_size;

	internal unsafe static void* __onexitbegin_m;

	internal unsafe static void* __onexitend_m;

	/// <summary>
	/// Why a native loader last entered the module; uint.MaxValue while none has.
	/// </summary>
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// The module's start, as a C++/CLI module's: the stages run under a LanguageSupport handle that
	/// carries the text of the running stage into a ModuleLoadException.
	/// </summary>
	[ModuleInitializer]
	internal unsafe static void ModuleStart()
	{
		LanguageSupport languageSupport;
		LanguageSupportCreate(&languageSupport);
		try
		{
			LanguageSupportInitialize(&languageSupport);
		}
		finally
		{
			LanguageSupportDestroy(&languageSupport);
		}
	}

	/// <summary>
	/// Whether the module runs in the process's default domain.
	/// </summary>
	internal static bool HasPerProcess()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	/// <summary>
	/// Whether the native part is left to this start-up: no native loader has entered the module.
	/// </summary>
	internal static bool HasNative()
	{
		return __native_dllmain_reason == uint.MaxValue;
	}

	/// <summary>
	/// The default domain's set-up: the process exit list.
	/// </summary>
	internal static void SetUpDefaultDomain()
	{
		_initatexit_m();
		perProcessInitialized = true;
		nativeInitialized = true;
	}

	/// <summary>
	/// The start-up stages, each under the text its failure is reported with.
	/// </summary>
	internal unsafe static void RunStartupStages(LanguageSupport* handle)
	{
		isDefaultDomain = HasPerProcess();
		if (NeedsInitialization())
		{
			processInitState = Progress.State.Started;
			InitializeDefaultDomain(handle);
			processInitState = Progress.State.Completed;
		}
		domainInitState = Progress.State.Started;
		HandleSetTarget((gcroot*)handle, "The C++ module failed to load during appdomain initialization.\n");
		_initatexit_app_domain();
		domainInitialized = 1;
		domainInitState = Progress.State.Completed;
		InitializeUninitializer(handle);
		moduleInitialized = true;
	}

	/// <summary>
	/// The process's tear-down, run by the last domain to unload.
	/// </summary>
	internal unsafe static void UninitializeProcess()
	{
		UninitializeDefaultDomain(null);
	}

	/// <summary>
	/// Keeps value as the domain handle; GetDomainHandleTarget gives it back and FreeDomainHandle
	/// lets it go.
	/// </summary>
	internal unsafe static void AllocDomainHandle(object value)
	{
		domainHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal unsafe static object GetDomainHandleTarget()
	{
		return (domainHandle != null) ? GCHandle.FromIntPtr(new IntPtr(domainHandle)).Target : null;
	}

	internal unsafe static void FreeDomainHandle()
	{
		if (domainHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(domainHandle)).Free();
			domainHandle = null;
		}
	}

	/// <summary>
	/// The app domain's exit list, run when the domain unloads; _exit_callback runs the process's.
	/// </summary>
	internal unsafe static void _app_exit_callback()
	{
		ExitListRun(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal unsafe static void _exit_callback()
	{
		ExitListRun(ref __onexitbegin_m, ref __onexitend_m);
	}

	/// <summary>
	/// Runs an exit list's functions, newest first, then frees it and releases the domain it held.
	/// </summary>
	internal unsafe static void ExitListRun(ref void* begin, ref void* end)
	{
		if (begin == null)
		{
			return;
		}
		void** first = (void**)DecodePointer(begin);
		for (void** last = (void**)DecodePointer(end); last > first; last--)
		{
			((delegate*<void>)DecodePointer(last[-1]))();
		}
		Marshal.FreeHGlobal(new IntPtr(first));
		begin = null;
		end = null;
		ReleaseDomain();
	}
}
