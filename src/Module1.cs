/*
 * Binds Windows, C runtime, zlib and zip functions, and builds on them an XML data model that is
 * read and written through raw byte offsets: growable byte buffers, typed data values, counted
 * arrays of tags, elements, attributes and chunks, a word dictionary, a navigator over chunk data,
 * and a buffered stream over a plain file or a zip entry. Many of these types begin with a buffer
 * whose data pointer sits at offset 0 and whose byte size sits at offset 4, which is why helpers
 * cast them to bXMLBuffer*. Arrays keep their logical count at offset 8, apart from their
 * capacity. Words are stored once in a document dictionary and are referred to by index. The
 * remaining members track module load and unload: LanguageSupportInitialize counts the domain and
 * runs the startup stages, and DomainUnload or Cleanup removes that count and tears down process
 * state when it drops to zero.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each of these statics at one address for its lifetime, so native
	/// code may hold pointers to them. The Progress.State fields are put back to their defaults by
	/// the matching Reset methods.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int domainUninitialized;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress.State vtableInitState;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static bool isDefaultDomain;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress.State nativeInitState;

	/// <summary>
	/// domainInitialized gates DomainUnload. There, domainUninitialized is swapped to 1 with
	/// Interlocked.Exchange, so the unload work runs at most once.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int domainInitialized;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress.State processInitState;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress.State domainInitState;

	/// <summary>
	/// This field counts the slots in the block whose encoded start is kept in
	/// __onexitbegin_app_domain. _initatexit_app_domain sets 32 slots over 128 bytes and starts the
	/// end pointer equal to the start, which marks an empty list.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal unsafe static void* __onexitbegin_app_domain;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal unsafe static void* __onexitend_app_domain;

	/// <summary>
	/// Holds the raw value of a GCHandle, or null when none exists. GetDomainHandle turns the value
	/// back into a GCHandle.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal unsafe static void* domainHandle;

	/// <summary>
	/// AddDomainRef raises this count and ReleaseDomainRef lowers it. ReleaseDomainRef frees the
	/// domain handle when the count reaches zero.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int domainRefCount;

	/// <summary>
	/// EncodePointer and DecodePointer scramble and restore pointer values. The exit-list starts
	/// below are stored only in encoded form.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[System.Security.SecurityCritical]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* DecodePointer(void* Ptr);

	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[System.Security.SecurityCritical]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _encoded_null();

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[System.Security.SecurityCritical]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	public static extern unsafe void* EncodePointer(void* Ptr);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* realloc(void* p0, uint p1);

	/// <summary>
	/// zlib's compress2 takes a destination, the destination length passed in and out, a source,
	/// the source length and a level from 0 to 9. compressBound gives the largest output that a
	/// given input size can need.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("zlib1.dll")]
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int compress2(byte* p0, uint* p1, byte* p2, uint p3, int p4);

	[System.Runtime.InteropServices.DllImport("zlib1.dll")]
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern uint compressBound(uint p0);

	/// <summary>
	/// The destination capacity goes in through the length pointer, and the number of bytes filled
	/// comes back through the same pointer.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("zlib1.dll")]
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int uncompress(byte* p0, uint* p1, byte* p2, uint p3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* malloc(uint p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void free(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("USER32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int MessageBoxW(HWND__* p0, char* p1, char* p2, uint p3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void GetSystemTime(_SYSTEMTIME* p0);

	/// <summary>
	/// StreamClose passes the Win32 handle stored at offset 8 of a file stream to this function. It
	/// then sets that field to -1, the value that StreamIsOpen reads as no handle.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CloseHandle(void* p0);

	/// <summary>
	/// The zip and unzip entry points carry no DllImport and are marked Unmanaged with PreserveSig.
	/// Their int results are status codes, and the stream code treats 0 as success.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int zipWriteInFileInZip(void* p0, void* p1, uint p2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzGoToFirstFile(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzGetCurrentFileInfo(void* p0, unz_file_info_s* p1, sbyte* p2, uint p3, void* p4, uint p5, sbyte* p6, uint p7);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int zipCloseFileInZip(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzOpenCurrentFile(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* CreateFileW(char* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int zipClose(void* p0, sbyte* p1);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int zipOpenNewFileInZip(void* p0, sbyte* p1, zip_fileinfo* p2, void* p3, uint p4, void* p5, uint p6, sbyte* p7, int p8, int p9);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzClose(void* p0);

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzGetGlobalInfo(void* p0, unz_global_info_s* p1);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* zipOpen(sbyte* p0, int p1);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzCloseCurrentFile(void* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* unzOpen(sbyte* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int SystemTimeToFileTime(_SYSTEMTIME* p0, _FILETIME* p1);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint SetFilePointer(void* p0, int p1, int* p2, uint p3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint GetFileSize(void* p0, uint* p1);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int FileTimeToDosDateTime(_FILETIME* p0, ushort* p1, ushort* p2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int unzReadCurrentFile(void* p0, void* p1, uint p2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _gcvt_s(sbyte* p0, uint p1, double p2, int p3);

	/// <summary>
	/// towupper upper-cases one UTF-16 unit under the C runtime locale. TextCompare uses it for
	/// case-insensitive ordering, while DictionaryFind folds only ASCII a to z on its own.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern ushort towupper(ushort p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _itow_s(int p0, char* p1, uint p2, int p3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe double _wtof(char* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _wtoi(char* p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _amsg_exit(int p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
	[System.Runtime.InteropServices.DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// The logical tag count is an int at offset 8, kept separate from the buffer's byte size at
	/// offset 4.
	/// </summary>
	internal unsafe static int TagArrayCount(bXMLTagArray* f)
	{
		return *(int*)((byte*)f + 8);
	}

	/// <summary>
	/// The tag is added only when TagArrayFind reports a negative index, so each tag appears at
	/// most once. Returns 1 when the tag was added and 0 for a duplicate.
	/// </summary>
	internal unsafe static int TagArrayAddUnique(bXMLTagArray* f, int tag)
	{
		int added = 0;
		if (TagArrayFind(f, tag) < 0)
		{
			TagArrayAdd(f, tag);
			added = 1;
		}
		return added;
	}

	/// <summary>
	/// The buffer is resized only when it holds bytes. The count is then zeroed, which leaves an
	/// empty array ready for reuse.
	/// </summary>
	internal unsafe static void TagArrayClear(bXMLTagArray* f)
	{
		if (0u != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, 0u);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// The attribute's data record starts at offset 4, and those 4 bytes are counted here. Its heap
	/// bytes come from DataExtraSize. A text attribute of 5 characters with storage gives 5 * 2 + 4
	/// = 14.
	/// </summary>
	internal unsafe static ulong AttribSize(bXMLAttrib* f)
	{
		return DataExtraSize((bXMLData*)((byte*)f + 4)) + 4uL;
	}

	/// <summary>
	/// Pointer and size are zeroed before any resize, so BufferResize starts from an empty buffer.
	/// A size of 0 leaves the buffer with no storage.
	/// </summary>
	internal unsafe static bXMLBuffer* BufferInit(bXMLBuffer* f, uint size)
	{
		*(int*)f = 0;
		*(int*)((byte*)f + 4) = 0;
		if (size != 0)
		{
			BufferResize(f, size);
		}
		return f;
	}

	/// <summary>
	/// Storage is freed only when both the size and the pointer are nonzero. Both are zeroed
	/// afterwards, so a second call does nothing. BufferFree below behaves the same way.
	/// </summary>
	internal unsafe static void BufferDestroy(bXMLBuffer* f)
	{
		if (*(int*)((byte*)f + 4) != 0)
		{
			uint data = (uint)(*(int*)f);
			if (data != 0)
			{
				free((void*)data);
				*(int*)f = 0;
				*(int*)((byte*)f + 4) = 0;
			}
		}
	}

	/// <summary>
	/// Returns the data pointer plus offset when offset is below the byte size. For any offset at
	/// or past the end, it returns the base pointer itself, which is null for an empty buffer. With
	/// size 8, offset 4 gives base + 4 and offset 8 gives base. Callers that must tell these cases
	/// apart also check the size, as NavGotoChild does.
	/// </summary>
	internal unsafe static byte* BufferAt(bXMLBuffer* f, uint offset)
	{
		int data = *(int*)f;
		int result = data;
		if (offset < (uint)(*(int*)((byte*)f + 4)))
		{
			result = data + (int)offset;
		}
		return (byte*)result;
	}

	/// <summary>
	/// The size is in bytes. Array helpers turn slot indexes into byte offsets with shifts, such as
	/// index &lt;&lt; 2 for 4-byte slots.
	/// </summary>
	internal unsafe static uint BufferSize(bXMLBuffer* f)
	{
		return (uint)(*(int*)((byte*)f + 4));
	}

	internal unsafe static void BufferFree(bXMLBuffer* f)
	{
		if (*(int*)((byte*)f + 4) != 0)
		{
			uint data = (uint)(*(int*)f);
			if (data != 0)
			{
				free((void*)data);
				*(int*)f = 0;
				*(int*)((byte*)f + 4) = 0;
			}
		}
	}

	/// <summary>
	/// The int at offset 8 marks a compressed chunk, and the long at offset 16 is its used length.
	/// An uncompressed buffer larger than that length is first cut down to it, so only the used
	/// bytes go through BufferCompress at level 6. For example, a 65536-byte buffer with length
	/// 1000 is trimmed to 1000 bytes before compression. A chunk that is already marked is left as
	/// it is.
	/// </summary>
	internal unsafe static void ChunkCompress(bXMLChunk* f)
	{
		if (*(int*)((byte*)f + 8) == 0)
		{
			ulong length = (ulong)(*(long*)((byte*)f + 16));
			if (BufferSize((bXMLBuffer*)f) > length)
			{
				BufferResize((bXMLBuffer*)f, (uint)length);
			}
			BufferCompress((bXMLBuffer*)f, 6);
		}
		*(int*)((byte*)f + 8) = 1;
	}

	/// <summary>
	/// After BufferUncompress, the used length at offset 16 is reset to the inflated byte size and
	/// the mark is cleared. An uncompressed chunk is left unchanged.
	/// </summary>
	internal unsafe static void ChunkUncompress(bXMLChunk* f)
	{
		if (*(int*)((byte*)f + 8) != 0)
		{
			BufferUncompress((bXMLBuffer*)f);
			*(ulong*)((byte*)f + 16) = BufferSize((bXMLBuffer*)f);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// While the chunk is compressed, this is the compressed byte count, not the length at offset
	/// 16.
	/// </summary>
	internal unsafe static ulong ChunkSize(bXMLChunk* f)
	{
		return BufferSize((bXMLBuffer*)f);
	}

	internal unsafe static void TextDestroy(bXMLText* f)
	{
		BufferDestroy((bXMLBuffer*)f);
	}

	/// <summary>
	/// Adds 16 to pos. The chunk argument does not affect the result.
	/// </summary>
	internal unsafe static ulong ChunkDataOffset(bXMLChunk* f, ulong pos)
	{
		return pos + 16;
	}

	/// <summary>
	/// The growth step depends on the current count, not the requested one. Below 5 the capacity is
	/// exact; the step then becomes 10, 100, 5000, 10000 and 100000 as the count reaches 5, 50,
	/// 500, 5000 and 50000. Capacity is the next multiple of step strictly above count, at 4 bytes
	/// per slot. With a current count of 60 the step is 100, so a count of 61 gives 100 slots (400
	/// bytes) and a count of 200 gives 300 slots. A count of 0 asks for 0 bytes.
	/// </summary>
	internal unsafe static void ElementArraySetCount(bXMLElementArray* f, int count)
	{
		int step = 1;
		int current = *(int*)((byte*)f + 8);
		if (current >= 50000)
		{
			step = 100000;
		}
		else if (current >= 5000)
		{
			step = 10000;
		}
		else if (current >= 500)
		{
			step = 5000;
		}
		else if (current >= 50)
		{
			step = 100;
		}
		else if (current >= 5)
		{
			step = 10;
		}
		int capacity = 0;
		if (count != 0)
		{
			if (step > 1)
			{
				capacity = (count / step + 1) * step;
			}
			else
			{
				capacity = count;
			}
		}
		uint bytes = (uint)(capacity << 2);
		if (bytes != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, bytes);
		}
		*(int*)((byte*)f + 8) = count;
	}

	/// <summary>
	/// Uses the same growth rule as ElementArraySetCount, for 4-byte attribute pointers. With a
	/// current count of 3 the step is 1, so a count of 4 gives exactly 4 slots, or 16 bytes.
	/// </summary>
	internal unsafe static void AttribArraySetCount(bXMLAttribArray* f, int count)
	{
		int step = 1;
		int current = *(int*)((byte*)f + 8);
		if (current >= 50000)
		{
			step = 100000;
		}
		else if (current >= 5000)
		{
			step = 10000;
		}
		else if (current >= 500)
		{
			step = 5000;
		}
		else if (current >= 50)
		{
			step = 100;
		}
		else if (current >= 5)
		{
			step = 10;
		}
		int capacity = 0;
		if (count != 0)
		{
			if (step > 1)
			{
				capacity = (count / step + 1) * step;
			}
			else
			{
				capacity = count;
			}
		}
		uint bytes = (uint)(capacity << 2);
		if (bytes != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, bytes);
		}
		*(int*)((byte*)f + 8) = count;
	}

	/// <summary>
	/// A data record is a type byte at offset 0, a 4-byte value or storage pointer at offset 4, and
	/// an element count at offset 8. All zero means type 0, text, with no storage.
	/// </summary>
	internal unsafe static bXMLData* DataInit(bXMLData* f)
	{
		*(byte*)f = 0;
		*(int*)((byte*)f + 4) = 0;
		*(int*)((byte*)f + 8) = 0;
		return f;
	}

	/// <summary>
	/// Heap bytes are counted only for the types that own storage, and only while the pointer at
	/// offset 4 is set. Type 0 uses 2 bytes per character, type 4 uses 8 per element and type 5
	/// uses 4 per element. A type 4 record with 3 elements gives 24, and scalar types give 0. The
	/// types exclude each other, so at most one branch adds to the size.
	/// </summary>
	internal unsafe static ulong DataExtraSize(bXMLData* f)
	{
		ulong size = 0uL;
		byte type = *(byte*)f;
		if (type == 0 && *(int*)((byte*)f + 4) != 0)
		{
			size = (uint)(*(int*)((byte*)f + 8) << 1);
		}
		if (type == 4 && *(int*)((byte*)f + 4) != 0)
		{
			size = size + (uint)(*(int*)((byte*)f + 8) << 3);
		}
		if (type == 5 && *(int*)((byte*)f + 4) != 0)
		{
			size = size + (uint)(*(int*)((byte*)f + 8) << 2);
		}
		return size;
	}

	internal unsafe static void DataDestroy(bXMLData* f)
	{
		DataClear(f);
	}

	internal unsafe static byte DataType(bXMLData* f)
	{
		return *(byte*)f;
	}

	/// <summary>
	/// Only types 0, 4 and 5 can be empty, and only the count at offset 8 decides it. Scalar types
	/// always return 0.
	/// </summary>
	internal unsafe static int DataIsEmpty(bXMLData* f)
	{
		byte type = *(byte*)f;
		int result = 0;
		if ((type == 0 || type == 4 || type == 5) && *(int*)((byte*)f + 8) == 0)
		{
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Types 0, 4 and 5 keep a heap pointer at offset 4, which is released with delete. For the
	/// other types that field holds the value itself and must not be freed. Afterwards the record
	/// reads as empty text.
	/// </summary>
	internal unsafe static void DataClear(bXMLData* f)
	{
		byte type = *(byte*)f;
		if (type == 0 || type == 4 || type == 5)
		{
			uint data = (uint)(*(int*)((byte*)f + 4));
			if (data != 0)
			{
				delete((void*)data);
				*(int*)((byte*)f + 4) = 0;
			}
		}
		*(byte*)f = 0;
		*(int*)((byte*)f + 4) = 0;
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// Scalars count as one value. Text and array types report the count at offset 8.
	/// </summary>
	internal unsafe static int DataCount(bXMLData* f)
	{
		return *(byte*)f switch
		{
			4 => *(int*)((byte*)f + 8), 
			5 => *(int*)((byte*)f + 8), 
			0 => *(int*)((byte*)f + 8), 
			_ => 1, 
		};
	}

	/// <summary>
	/// The target is cleared before the source's type byte is copied into it. Text and array types
	/// pass the source's pointer and count to their setters. The scalar cases clear again and write
	/// the value. A float goes through a double and back, so its value is unchanged. An unknown
	/// type byte is copied with an empty payload.
	/// </summary>
	internal unsafe static bXMLData* DataAssign(bXMLData* f, bXMLData* other)
	{
		DataClear(f);
		byte type = *(byte*)other;
		*(byte*)f = type;
		switch (type)
		{
		case 0:
			DataSetText(f, (char*)(*(int*)((byte*)other + 4)), 0);
			break;
		case 1:
		{
			double value = *(float*)((byte*)other + 4);
			DataClear(f);
			*(byte*)f = 1;
			*(float*)((byte*)f + 4) = (float)value;
			break;
		}
		case 2:
		{
			int value = *(int*)((byte*)other + 4);
			DataClear(f);
			*(byte*)f = 2;
			*(int*)((byte*)f + 4) = value;
			break;
		}
		case 3:
		{
			int value = *(int*)((byte*)other + 4);
			DataClear(f);
			*(byte*)f = 3;
			*(int*)((byte*)f + 4) = value;
			break;
		}
		case 4:
			DataSetRealArray(f, *(int*)((byte*)other + 4), *(int*)((byte*)other + 8));
			break;
		case 5:
			DataSetIntArray(f, *(int*)((byte*)other + 4), *(int*)((byte*)other + 8));
			break;
		}
		return f;
	}

	/// <summary>
	/// Type 2 stores the int directly in the value field. DataSetIndex uses the same layout with
	/// type 3.
	/// </summary>
	internal unsafe static void DataSetInt(bXMLData* f, int data)
	{
		DataClear(f);
		*(byte*)f = 2;
		*(int*)((byte*)f + 4) = data;
	}

	/// <summary>
	/// The value is narrowed to a 32-bit float at offset 4, so 0.1 reads back as about
	/// 0.1000000015.
	/// </summary>
	internal unsafe static void DataSetFloat(bXMLData* f, double data)
	{
		DataClear(f);
		*(byte*)f = 1;
		*(float*)((byte*)f + 4) = (float)data;
	}

	internal unsafe static void DataSetIndex(bXMLData* f, int data)
	{
		DataClear(f);
		*(byte*)f = 3;
		*(int*)((byte*)f + 4) = data;
	}

	/// <summary>
	/// Releases the word buffer at offset 16 and zeroes the word count at offset 0, the 64-bit
	/// field at 8 and the compressed flag at 24. The case flag at offset 28 is kept.
	/// </summary>
	internal unsafe static void DictionaryClear(bXMLDictionary* f)
	{
		BufferFree((bXMLBuffer*)((byte*)f + 16));
		*(long*)((byte*)f + 8) = 0L;
		*(int*)f = 0;
		*(int*)((byte*)f + 24) = 0;
	}

	/// <summary>
	/// Returns -1 while the flag at offset 24 marks the buffer compressed, when the buffer has no
	/// storage, or when the count at offset 0 is 0. Callers that add words decompress first, as
	/// DictionaryAdd does. Words sit back to back as null-terminated UTF-16 strings, and the result
	/// is the index of the first match.
	/// </summary>
	internal unsafe static int DictionaryFind(bXMLDictionary* f, char* word)
	{
		int result = -1;
		if (*(int*)((byte*)f + 24) != 0)
		{
			return -1;
		}
		char* entry = (char*)BufferAt((bXMLBuffer*)((byte*)f + 16), 0u);
		if (entry == null)
		{
			return -1;
		}
		int index = 0;
		int count = *(int*)f;
		if (0 < count)
		{
			while (result < 0)
			{
				int ignoreCase = *(int*)((byte*)f + 28);
				// distance is the word's address measured from the current entry and is recomputed
				// at each entry. Advancing entry alone therefore walks both strings in step.
				nint distance = (nint)word - (nint)entry;
				char left;
				char right;
				while (true)
				{
					ushort leftCode = *(ushort*)entry;
					ushort rightCode = *(ushort*)((byte*)entry + distance);
					// When the flag at offset 28 is set, only ASCII a to z are folded to upper
					// case, by subtracting 32. All other characters still compare exactly.
					if (ignoreCase != 0)
					{
						if (leftCode >= 97 && leftCode <= 122)
						{
							leftCode = (ushort)(leftCode - 32);
						}
						if (rightCode >= 97 && rightCode <= 122)
						{
							rightCode = (ushort)(rightCode - 32);
						}
					}
					left = (char)leftCode;
					right = (char)rightCode;
					if (left == 0 || right == 0 || left != right)
					{
						break;
					}
					entry++;
				}
				// A match needs both strings to end together. Trace the entries "a" and "bc"
				// against the word "BC" with folding on. Entry 0 fails on A against B, so the scan
				// skips to its terminator and index becomes 1. Then b, c and the two terminators
				// match, and the result is 1.
				if (left == 0 && right == 0)
				{
					result = index;
				}
				else
				{
					// On a mismatch, the rest of the entry is skipped up to its terminator. The
					// increment below steps past the terminator to the next entry.
					while (*entry != 0)
					{
						entry++;
					}
					index++;
					entry++;
				}
				// The search stops once every counted entry has been tried.
				if (index >= count)
				{
					break;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// A compressed dictionary is decompressed and unmarked first, because DictionaryFind does not
	/// search compressed data. An existing word keeps its index and a new word is appended. Adding
	/// the same word twice returns the same index.
	/// </summary>
	internal unsafe static int DictionaryAdd(bXMLDictionary* f, char* word)
	{
		if (*(int*)((byte*)f + 24) != 0)
		{
			BufferUncompress((bXMLBuffer*)((byte*)f + 16));
			*(int*)((byte*)f + 24) = 0;
		}
		int index = DictionaryFind(f, word);
		if (index < 0)
		{
			index = DictionaryAppend(f, word);
		}
		return index;
	}

	/// <summary>
	/// Returns the byte size of the word buffer, whether it is compressed or not.
	/// </summary>
	internal unsafe static ulong DictionarySize(bXMLDictionary* f)
	{
		return BufferSize((bXMLBuffer*)((byte*)f + 16));
	}

	/// <summary>
	/// The version is kept as a float record at offset 0. The encoding is kept as a text record at
	/// offset 12, right after the 12-byte first record.
	/// </summary>
	internal unsafe static void HeaderSet(bXMLHeader* f, double version, char* encoding)
	{
		DataSetFloat((bXMLData*)f, version);
		DataSetText((bXMLData*)((byte*)f + 12), encoding, 0);
	}

	/// <summary>
	/// The root element pointer is at offset 4 and the dictionary at offset 8. A root adds 32 plus
	/// its ElementExtraSize to the dictionary's buffer size. Without a root, only the dictionary
	/// counts.
	/// </summary>
	internal unsafe static ulong DocSize(bXMLDoc* f)
	{
		ulong rootSize = 0uL;
		uint root = (uint)(*(int*)((byte*)f + 4));
		if (root != 0)
		{
			rootSize = ElementExtraSize((bXMLElement*)root) + 32;
		}
		return DictionarySize((bXMLDictionary*)((byte*)f + 8)) + rootSize;
	}

	/// <summary>
	/// Walks from the last slot down to the first. Each non-null element is destroyed and deleted,
	/// and its slot is nulled. The buffer is then emptied and the count zeroed.
	/// </summary>
	internal unsafe static void ElementArrayClear(bXMLElementArray* f)
	{
		int index = *(int*)((byte*)f + 8) - 1;
		while (index >= 0)
		{
			if (index < *(int*)((byte*)f + 8))
			{
				void** slot = (void**)BufferAt((bXMLBuffer*)f, (uint)(index << 2));
				uint item = (uint)(*(int*)slot);
				if (item != 0)
				{
					bXMLElement* element = (bXMLElement*)item;
					ElementDestroy(element);
					delete(element);
					*(int*)slot = 0;
				}
			}
			else
			{
				unreachableElement = 0;
			}
			index--;
		}
		if (0u != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, 0u);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// Each typed adder creates the attribute through ElementAddAttrib and then overwrites its data
	/// record at offset 4 with the value. The name id is passed through unchanged.
	/// </summary>
	internal unsafe static bXMLAttrib* ElementAddTextAttrib(bXMLElement* f, int name, char* data)
	{
		bXMLAttrib* attrib = ElementAddAttrib(f, name, 0, 0);
		DataSetText((bXMLData*)((byte*)attrib + 4), data, 0);
		return attrib;
	}

	internal unsafe static bXMLAttrib* ElementAddIntAttrib(bXMLElement* f, int name, int data)
	{
		bXMLAttrib* attrib = ElementAddAttrib(f, name, 0, 0);
		DataSetInt((bXMLData*)((byte*)attrib + 4), data);
		return attrib;
	}

	internal unsafe static bXMLAttrib* ElementAddFloatAttrib(bXMLElement* f, int name, double data)
	{
		bXMLAttrib* attrib = ElementAddAttrib(f, name, 0, 0);
		DataSetFloat((bXMLData*)((byte*)attrib + 4), data);
		return attrib;
	}

	internal unsafe static bXMLAttrib* ElementAddIndexAttrib(bXMLElement* f, int name, int data)
	{
		bXMLAttrib* attrib = ElementAddAttrib(f, name, 0, 0);
		DataSetIndex((bXMLData*)((byte*)attrib + 4), data);
		return attrib;
	}

	/// <summary>
	/// On the first increment from zero, ElementExpand is called with 1 before the counter changes.
	/// </summary>
	internal unsafe static void ElementIncrement(bXMLElement* f)
	{
		if (*(int*)f == 0)
		{
			ElementExpand(f, 1);
		}
		*(int*)f = *(int*)f + 1;
	}

	/// <summary>
	/// Tears down the array the same way as ElementArrayClear, except that only each attribute's
	/// data record is destroyed before the attribute is deleted.
	/// </summary>
	internal unsafe static void AttribArrayClear(bXMLAttribArray* f)
	{
		int index = *(int*)((byte*)f + 8) - 1;
		while (index >= 0)
		{
			if (index < *(int*)((byte*)f + 8))
			{
				void** slot = (void**)BufferAt((bXMLBuffer*)f, (uint)(index << 2));
				uint item = (uint)(*(int*)slot);
				if (item != 0)
				{
					bXMLAttrib* attrib = (bXMLAttrib*)item;
					DataDestroy((bXMLData*)((byte*)attrib + 4));
					delete(attrib);
					*(int*)slot = 0;
				}
			}
			else
			{
				unreachableAttrib = 0;
			}
			index--;
		}
		if (0u != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, 0u);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// Releases only the data record's storage. The attribute itself stays allocated.
	/// </summary>
	internal unsafe static void AttribDestroy(bXMLAttrib* f)
	{
		DataDestroy((bXMLData*)((byte*)f + 4));
	}

	/// <summary>
	/// Both hooks do nothing at this level. The hook is empty, and the filter returns 1, which
	/// accepts every element.
	/// </summary>
	internal unsafe static void FileElementHook(bXMLFile* f, bXMLElement* xml)
	{
	}

	internal unsafe static int FileElementFilter(bXMLFile* f, bXMLElement* xml)
	{
		return 1;
	}

	/// <summary>
	/// The document pointer is at offset 96, and nothing happens without a document. The word goes
	/// into the document's dictionary at offset 8. Its index goes into the file's tag array at
	/// offset 8 only once, so repeated words add nothing.
	/// </summary>
	internal unsafe static void FileAddTag(bXMLFile* f, char* txt)
	{
		uint doc = (uint)(*(int*)((byte*)f + 96));
		if (doc != 0)
		{
			TagArrayAddUnique((bXMLTagArray*)((byte*)f + 8), DictionaryAdd((bXMLDictionary*)(doc + 8u), txt));
		}
	}

	/// <summary>
	/// The name text at offset 80 changes only while the stream at offset 24 is closed. Renaming an
	/// open file has no effect.
	/// </summary>
	internal unsafe static void FileSetName(bXMLFile* f, char* file)
	{
		if (StreamIsOpen((bXMLFileStream*)((byte*)f + 24)) == 0)
		{
			TextAssign((bXMLText*)((byte*)f + 80), file);
		}
	}

	internal unsafe static int FileRead(bXMLFile* f)
	{
		int result = 0;
		if (*(int*)((byte*)f + 96) == 0)
		{
			bXMLDoc* memory = (bXMLDoc*)@new(56u);
			bXMLDoc* doc = null;
			bool constructed = false;
			try
			{
				if (memory != null)
				{
					doc = DocInit(memory, 0, 0);
				}
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					delete(memory);
				}
			}
			*(int*)((byte*)f + 96) = (int)doc;
		}
		bXMLFileStream* stream = (bXMLFileStream*)((byte*)f + 24);
		if (StreamOpen(stream, 1) != 0)
		{
			result = DocReadBinary((bXMLDoc*)(*(int*)((byte*)f + 96)), stream);
			StreamClose(stream);
		}
		return result;
	}

	/// <summary>
	/// The previous document is destroyed only when the flag at offset 100 says this file owns it
	/// and it is not doc itself. The new flag then decides ownership of doc.
	/// </summary>
	internal unsafe static void FileSetDoc(bXMLFile* f, bXMLDoc* doc, int mine)
	{
		if (*(int*)((byte*)f + 100) != 0)
		{
			uint current = (uint)(*(int*)((byte*)f + 96));
			if (current != 0 && current != (uint)doc)
			{
				bXMLDoc* old = (bXMLDoc*)current;
				DocDestroy(old);
				delete(old);
			}
		}
		*(int*)((byte*)f + 96) = (int)doc;
		*(int*)((byte*)f + 100) = mine;
	}

	/// <summary>
	/// Returns the document at offset 96. It is null until FileRead or FileSetDoc stores one.
	/// </summary>
	internal unsafe static bXMLDoc* FileGetDoc(bXMLFile* f)
	{
		return (bXMLDoc*)(*(int*)((byte*)f + 96));
	}

	/// <summary>
	/// Tears down the array the same way as ElementArrayClear, using ChunkDestroy and delete on
	/// each chunk.
	/// </summary>
	internal unsafe static void ChunkArrayClear(bXMLChunkArray* f)
	{
		int index = *(int*)((byte*)f + 8) - 1;
		while (index >= 0)
		{
			if (index < *(int*)((byte*)f + 8))
			{
				void** slot = (void**)BufferAt((bXMLBuffer*)f, (uint)(index << 2));
				uint item = (uint)(*(int*)slot);
				if (item != 0)
				{
					bXMLChunk* chunk = (bXMLChunk*)item;
					ChunkDestroy(chunk);
					delete(chunk);
					*(int*)slot = 0;
				}
			}
			else
			{
				unreachableChunk = 0;
			}
			index--;
		}
		if (0u != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, 0u);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// Uses the same growth rule for chunk pointers. A current count of 5000 picks step 10000, so a
	/// count of 5001 gives (0 + 1) * 10000 slots, or 40000 bytes.
	/// </summary>
	internal unsafe static void ChunkArraySetCount(bXMLChunkArray* f, int count)
	{
		int step = 1;
		int current = *(int*)((byte*)f + 8);
		if (current >= 50000)
		{
			step = 100000;
		}
		else if (current >= 5000)
		{
			step = 10000;
		}
		else if (current >= 500)
		{
			step = 5000;
		}
		else if (current >= 50)
		{
			step = 100;
		}
		else if (current >= 5)
		{
			step = 10;
		}
		int capacity = 0;
		if (count != 0)
		{
			if (step > 1)
			{
				capacity = (count / step + 1) * step;
			}
			else
			{
				capacity = count;
			}
		}
		uint bytes = (uint)(capacity << 2);
		if (bytes != BufferSize((bXMLBuffer*)f))
		{
			BufferResize((bXMLBuffer*)f, bytes);
		}
		*(int*)((byte*)f + 8) = count;
	}

	/// <summary>
	/// The navigator's chunk pointer is at offset 12 and its position inside that chunk is at
	/// offset 16. With no chunk, the count is 0.
	/// </summary>
	internal unsafe static int NavChildCount(bXMLNav* f)
	{
		int result = 0;
		uint chunk = (uint)(*(int*)((byte*)f + 12));
		if (chunk != 0)
		{
			result = ChunkChildCount((bXMLChunk*)chunk, (ulong)(*(long*)((byte*)f + 16)));
		}
		return result;
	}

	/// <summary>
	/// Refs are 16-byte records in the buffer at offset 24, with the name at 0, the id at 4 and a
	/// 64-bit position at 8. The record count is at offset 32. A from at or past the count is reset
	/// to -1. The index of the record found is written to offset 36.
	/// </summary>
	internal unsafe static bXMLRef* NavFindRef(bXMLNav* f, int name, int id, int from)
	{
		bXMLRef* result = null;
		int count = *(int*)((byte*)f + 32);
		if (count == 0)
		{
			return null;
		}
		if (from >= count)
		{
			from = -1;
		}
		bXMLBuffer* refs = (bXMLBuffer*)((byte*)f + 24);
		// When from is below the int at offset 40, the middle record's id only picks the scan
		// direction. A larger id scans backward from the last record; otherwise the scan runs
		// forward from the first. Both scans check every record, so a match is found whatever the
		// order. With repeated name and id pairs, the backward scan returns the last one and the
		// forward scan the first.
		if (from < *(int*)((byte*)f + 40))
		{
			int middle = count / 2;
			if (id > *(int*)(BufferAt(refs, (uint)(middle * 16)) + 4))
			{
				bXMLRef* item = (bXMLRef*)BufferAt(refs, (uint)((*(int*)((byte*)f + 32) - 1) * 16));
				count = *(int*)((byte*)f + 32);
				for (int index = 0; index < count; index++)
				{
					if (*(int*)((byte*)item + 4) == id && *(int*)item == name)
					{
						result = item;
						*(int*)((byte*)f + 36) = count - 1 - index;
						break;
					}
					item = (bXMLRef*)((byte*)item - 16);
				}
			}
			else
			{
				bXMLRef* item = (bXMLRef*)BufferAt(refs, 0u);
				count = *(int*)((byte*)f + 32);
				for (int index = 0; index < count; index++)
				{
					if (*(int*)((byte*)item + 4) == id && *(int*)item == name)
					{
						result = item;
						*(int*)((byte*)f + 36) = index;
						break;
					}
					item = (bXMLRef*)((byte*)item + 16);
				}
			}
		}
		else
		{
			// From a start point, the search goes backward from from - 1 down to 0. Only if that
			// fails does it go forward from from to the end, so the nearest records before from
			// are preferred.
			bXMLRef* item = (bXMLRef*)BufferAt(refs, (uint)((from - 1) * 16));
			for (int index = from - 1; index >= 0; index--)
			{
				if (*(int*)((byte*)item + 4) == id && *(int*)item == name)
				{
					result = item;
					*(int*)((byte*)f + 36) = index;
					break;
				}
				item = (bXMLRef*)((byte*)item - 16);
			}
			item = (bXMLRef*)BufferAt(refs, (uint)(from * 16));
			if (result == null)
			{
				count = *(int*)((byte*)f + 32);
				for (int index = from; index < count; index++)
				{
					if (*(int*)((byte*)item + 4) == id && *(int*)item == name)
					{
						result = item;
						*(int*)((byte*)f + 36) = index;
						break;
					}
					item = (bXMLRef*)((byte*)item + 16);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Appends a record at the old count. Capacity in records is ((count + 1) / step + 1) * step.
	/// The step is 16 below 64 records, then 128, 512, 2048 and 65536 from 64, 256, 1024 and 32768.
	/// The first record gives (1 / 16 + 1) * 16 = 16 records, or 256 bytes; at 70 records the
	/// capacity is 128 records, or 2048 bytes. The buffer is resized only when that byte size
	/// changes.
	/// </summary>
	internal unsafe static void NavAddRef(bXMLNav* f, int name, int id, ulong pos)
	{
		int step = 16;
		int count = *(int*)((byte*)f + 32);
		if (count >= 32768)
		{
			step = 65536;
		}
		else if (count >= 1024)
		{
			step = 2048;
		}
		else if (count >= 256)
		{
			step = 512;
		}
		else if (count >= 64)
		{
			step = 128;
		}
		int index = count;
		*(int*)((byte*)f + 32) = count + 1;
		uint bytes = (uint)(((count + 1) / step + 1) * step * 16);
		bXMLBuffer* refs = (bXMLBuffer*)((byte*)f + 24);
		if (bytes != BufferSize(refs))
		{
			BufferResize(refs, bytes);
		}
		bXMLRef* item = (bXMLRef*)BufferAt(refs, (uint)(index * 16));
		*(int*)item = name;
		*(long*)((byte*)item + 8) = (long)pos;
		*(int*)((byte*)item + 4) = id;
	}

	/// <summary>
	/// The search starts from the ref index held at offset 36 of nav, while NavFindRef records the
	/// found index at offset 36 of f. On a match, nav is moved to the stored position. When nothing
	/// matches, the result is 0 and nav is untouched.
	/// </summary>
	internal unsafe static int NavGotoRef(bXMLNav* f, int name, int id, bXMLNav* nav)
	{
		int result = 0;
		bXMLRef* item = NavFindRef(f, name, id, *(int*)((byte*)nav + 36));
		if (item != null)
		{
			NavMoveTo(f, (ulong)(*(long*)((byte*)item + 8)), nav);
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// nav starts at f's chunk and position, then steps into the child with each tag of the path in
	/// turn. A position of 0 means there is no such child. The result is 1 only when every tag
	/// matched, and an empty path gives 1 with nav at f's place. On a miss, nav stays at the last
	/// element matched and the result is 0.
	/// </summary>
	internal unsafe static int NavGotoPath(bXMLNav* f, bXMLTagArray* path, bXMLNav* nav)
	{
		int result = 0;
		uint chunk = (uint)(*(int*)((byte*)f + 12));
		if (chunk == 0)
		{
			return 0;
		}
		*(int*)((byte*)nav + 12) = (int)chunk;
		*(long*)((byte*)nav + 16) = *(long*)((byte*)f + 16);
		int failed = 0;
		int index = 0;
		while (failed == 0)
		{
			if (index >= TagArrayCount(path))
			{
				result = 1;
				break;
			}
			int* tag = TagArrayAt(path, index);
			ulong pos = ChunkChildByTag((bXMLChunk*)(*(int*)((byte*)nav + 12)), *tag, (ulong)(*(long*)((byte*)nav + 16)));
			if (pos != 0)
			{
				NavMoveTo(nav, pos, nav);
			}
			else
			{
				failed = 1;
			}
			index++;
		}
		return result;
	}

	internal unsafe static int NavGotoChild(bXMLNav* f, int which, bXMLNav* nav)
	{
		int result = 0;
		if (*(int*)((byte*)f + 12) == 0)
		{
			return 0;
		}
		// Child positions may be cached as 8-byte values in the buffer at offset 44. BufferAt
		// returns the base pointer for an offset past the end, so the size check below stops child
		// 5 of a 3-entry cache from reading entry 0. A cached 0 counts as no child, and the chunk
		// is not asked.
		ulong* cached = (ulong*)BufferAt((bXMLBuffer*)((byte*)f + 44), (uint)(which << 3));
		ulong pos;
		if (cached != null && (uint)(which << 3) < BufferSize((bXMLBuffer*)((byte*)f + 44)))
		{
			pos = *cached;
		}
		else
		{
			pos = ChunkChild((bXMLChunk*)(*(int*)((byte*)f + 12)), which, (ulong)(*(long*)((byte*)f + 16)));
		}
		if (pos != 0)
		{
			NavMoveTo(f, pos, nav);
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// A stream is closed only when the file handle at offset 8 is -1 and both the unzip handle at
	/// offset 12 and the zip handle at offset 16 are null.
	/// </summary>
	internal unsafe static int StreamIsOpen(bXMLFileStream* f)
	{
		int result;
		if (*(int*)((byte*)f + 8) == -1 && *(int*)((byte*)f + 12) == 0 && *(int*)((byte*)f + 16) == 0)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Closes the current entry of the zip at offset 16 and returns 1 when that call reports 0. The
	/// archive itself stays open.
	/// </summary>
	internal unsafe static int StreamCloseZipEntry(bXMLFileStream* f)
	{
		int result = 0;
		uint zip = (uint)(*(int*)((byte*)f + 16));
		if (zip != 0 && zipCloseFileInZip((void*)zip) == 0)
		{
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Only one kind of handle is closed, checked in the order unzip, zip, plain file. An unzip or
	/// zip handle is cleared only when its close returns 0; otherwise the stream still reads as
	/// open. A file handle is always reset to -1, and the result is CloseHandle's own return value.
	/// The positions at offsets 24, 32, 40 and 48 and the mode at 20 are then zeroed and the buffer
	/// is freed. A stream that is already closed returns 0.
	/// </summary>
	internal unsafe static int StreamClose(bXMLFileStream* f)
	{
		int result = 0;
		uint handle = (uint)(*(int*)((byte*)f + 8));
		if (handle != uint.MaxValue || *(int*)((byte*)f + 12) != 0 || *(int*)((byte*)f + 16) != 0)
		{
			uint unzip = (uint)(*(int*)((byte*)f + 12));
			if (unzip != 0)
			{
				unzCloseCurrentFile((void*)unzip);
				if (unzClose((void*)(*(int*)((byte*)f + 12))) == 0)
				{
					*(int*)((byte*)f + 12) = 0;
					result = 1;
				}
			}
			else
			{
				uint zip = (uint)(*(int*)((byte*)f + 16));
				if (zip != 0)
				{
					zipCloseFileInZip((void*)zip);
					if (zipClose((void*)(*(int*)((byte*)f + 16)), null) == 0)
					{
						*(int*)((byte*)f + 16) = 0;
						result = 1;
					}
				}
				else
				{
					result = CloseHandle((void*)handle);
					*(int*)((byte*)f + 8) = -1;
				}
			}
			*(long*)((byte*)f + 40) = 0L;
			*(long*)((byte*)f + 32) = 0L;
			*(long*)((byte*)f + 24) = 0L;
			*(long*)((byte*)f + 48) = 0L;
			*(int*)((byte*)f + 20) = 0;
			BufferFree((bXMLBuffer*)f);
		}
		return result;
	}

	/// <summary>
	/// The long at offset 32 is the file offset where the buffer begins, and the long at 48 is the
	/// read cursor inside it. Moving the start forward by the current buffer size makes the next 64
	/// KiB read continue just after the old data. After a full first fill, a 70000-byte file is
	/// read from offset 65536 and the buffer is trimmed to 4464 bytes. At the end of the file the
	/// buffer becomes 0 bytes.
	/// </summary>
	internal unsafe static void StreamFillBuffer(bXMLFileStream* f)
	{
		bXMLBuffer* buffer = (bXMLBuffer*)f;
		*(long*)((byte*)f + 32) = *(long*)((byte*)f + 32) + BufferSize(buffer);
		*(long*)((byte*)f + 48) = 0L;
		if (BufferSize(buffer) != 65536u)
		{
			BufferResize(buffer, 65536u);
		}
		uint read = StreamReadAt(f, (ulong)(*(long*)((byte*)f + 32)), BufferAt(buffer, 0u), 65536u);
		if (read < 65536u)
		{
			BufferResize(buffer, read);
		}
	}

	/// <summary>
	/// Returns 0 when the cursor is still at the end of the buffer after a refill, which is how the
	/// end of the file shows.
	/// </summary>
	internal unsafe static uint StreamRead(bXMLFileStream* f, void* data, uint len)
	{
		uint total = 0u;
		bXMLBuffer* buffer = (bXMLBuffer*)f;
		if ((ulong)(*(long*)((byte*)f + 48)) >= BufferSize(buffer))
		{
			StreamFillBuffer(f);
		}
		if ((ulong)(*(long*)((byte*)f + 48)) >= BufferSize(buffer))
		{
			return 0u;
		}
		byte* target = (byte*)data;
		// A refill that reads nothing at the end of the file ends the loop. The return value can
		// then be below the requested length.
		while ((ulong)((long)len + *(long*)((byte*)f + 48)) > BufferSize(buffer))
		{
			if (len <= 0u || BufferSize(buffer) == 0u)
			{
				return total;
			}
			// Copies what is left of the buffer, then refills it the same way StreamFillBuffer
			// does. With the cursor at 65000 of 65536 and len 1000, 536 bytes come from this
			// buffer and 464 from the next, which leaves the cursor at 464.
			uint position = (uint)(*(long*)((byte*)f + 48));
			uint available = BufferSize(buffer) - position;
			uint copied = BufferRead(buffer, target, position, available);
			total = copied + total;
			len = len - copied;
			target = target + copied;
			*(long*)((byte*)f + 32) = *(long*)((byte*)f + 32) + BufferSize(buffer);
			*(long*)((byte*)f + 48) = 0L;
			if (BufferSize(buffer) != 65536u)
			{
				BufferResize(buffer, 65536u);
			}
			uint read = StreamReadAt(f, (ulong)(*(long*)((byte*)f + 32)), BufferAt(buffer, 0u), 65536u);
			if (read < 65536u)
			{
				BufferResize(buffer, read);
			}
		}
		// The rest of the request fits in the buffer, so it is copied and the cursor moves past
		// it.
		if (len > 0u)
		{
			total = BufferRead(buffer, target, (uint)(*(long*)((byte*)f + 48)), len) + total;
			*(long*)((byte*)f + 48) = *(long*)((byte*)f + 48) + len;
		}
		return total;
	}

	/// <summary>
	/// When both bits of 48 are set in the mode at offset 20, the UTF-16 characters are written as
	/// stored, 2 bytes each. Otherwise each character is cut to its low byte in a temporary array.
	/// The write starts at the position at offset 24 and covers the length times the character
	/// size, so the terminator in the temporary array is not written.
	/// </summary>
	internal unsafe static void StreamWriteText(bXMLFileStream* f, bXMLText* txt)
	{
		int length = TextLength(txt);
		int mode = *(int*)((byte*)f + 20) & 48;
		uint charSize = (mode != 48) ? 1u : 2u;
		int owned = 0;
		byte* bytes;
		if (mode != 48)
		{
			bytes = (byte*)@new((uint)(length + 1));
			owned = 1;
			for (int i = 0; i < length; i++)
			{
				char* ch = TextAt(txt, i);
				bytes[i] = (byte)(*(ushort*)ch);
			}
			bytes[length] = 0;
		}
		else
		{
			bytes = (byte*)TextChars(txt, 0);
		}
		StreamWriteAt(f, (ulong)(*(long*)((byte*)f + 24)), bytes, charSize * (uint)length);
		if (owned != 0)
		{
			delete(bytes);
		}
	}

	/// <summary>
	/// Bit 1 of the mode at offset 20 chooses a read; otherwise the call writes, at the position at
	/// offset 24. Afterwards the buffer start at offset 32 is set to that position and the cursor
	/// at 48 is reset.
	/// </summary>
	internal unsafe static uint StreamTransfer(bXMLFileStream* f, void* buf, uint data)
	{
		uint result;
		long* position = (long*)((byte*)f + 24);
		if ((*(int*)((byte*)f + 20) & 1) == 1)
		{
			result = StreamReadAt(f, (ulong)(*position), buf, data);
		}
		else
		{
			result = StreamWriteAt(f, (ulong)(*position), buf, data);
		}
		*(long*)((byte*)f + 32) = *position;
		*(long*)((byte*)f + 48) = 0L;
		return result;
	}

	/// <summary>
	/// The length is in UTF-16 units and is kept at offset 8, apart from the buffer's byte size.
	/// </summary>
	internal unsafe static int TextLength(bXMLText* f)
	{
		return *(int*)((byte*)f + 8);
	}

	/// <summary>
	/// Only the length decides this, not whether storage exists.
	/// </summary>
	internal unsafe static int TextIsEmpty(bXMLText* f)
	{
		return (*(int*)((byte*)f + 8) == 0) ? 1 : 0;
	}

	internal unsafe static void TextClear(bXMLText* f)
	{
		if (BufferSize((bXMLBuffer*)f) != 0)
		{
			BufferResize((bXMLBuffer*)f, 0u);
		}
		*(int*)((byte*)f + 8) = 0;
	}

	/// <summary>
	/// The append and assign forms return the same text pointer, so calls can be chained.
	/// </summary>
	internal unsafe static bXMLText* TextAppend(bXMLText* f, [MarshalAs(UnmanagedType.U2)] char other)
	{
		TextConcat(f, other);
		return f;
	}

	internal unsafe static bXMLText* TextAppend(bXMLText* f, char* other)
	{
		TextConcat(f, other);
		return f;
	}

	internal unsafe static bXMLText* TextAssign(bXMLText* f, char* other)
	{
		TextSet(f, other);
		return f;
	}

	/// <summary>
	/// The comparison is case-sensitive, and TextCompare returns 0 for equal texts.
	/// </summary>
	internal unsafe static int TextEquals(bXMLText* f, char* other)
	{
		return (TextCompare(f, other, 0) == 0) ? 1 : 0;
	}

	/// <summary>
	/// A text with no buffer pointer equals a null other and sorts before any non-null string. A
	/// text with a pointer sorts after a null other. Otherwise UTF-16 units are compared one by
	/// one, upper-cased with towupper when igCase is set.
	/// </summary>
	internal unsafe static int TextCompare(bXMLText* f, char* other, int igCase)
	{
		int result = 0;
		char* text = (char*)BufferAt((bXMLBuffer*)f, 0u);
		if (text == null)
		{
			if (other == null)
			{
				return 0;
			}
			return -1;
		}
		if (other == null)
		{
			return 1;
		}
		while (true)
		{
			ushort leftCode = *(ushort*)text;
			if (leftCode == 0)
			{
				break;
			}
			ushort rightCode = *(ushort*)other;
			if (rightCode == 0)
			{
				break;
			}
			char left = (char)leftCode;
			char right = (char)rightCode;
			if (igCase != 0)
			{
				left = (char)towupper(left);
				right = (char)towupper(right);
			}
			if (left < right)
			{
				return -1;
			}
			if (left > right)
			{
				return 1;
			}
			text++;
			other++;
		}
		// When one string is a prefix of the other, the shorter one sorts first. "ab" against
		// "abc" gives -1, and "abc" against "ab" gives 1.
		if (*(ushort*)text != 0)
		{
			if (*(ushort*)other == 0)
			{
				result = 1;
			}
		}
		else if (*(ushort*)other != 0)
		{
			result = -1;
		}
		return result;
	}

	/// <summary>
	/// A quote (34) is looked for first at the start, which needs at least 2 characters, and only
	/// then at the end. TextTrim is called with 1 and 1 when either is found. Returns 1 in that case.
	/// </summary>
	internal unsafe static int TextUnquote(bXMLText* f)
	{
		int result = 0;
		int length = *(int*)((byte*)f + 8);
		bool quoted = false;
		if (length >= 2)
		{
			char* first = (char*)BufferAt((bXMLBuffer*)f, 0u);
			if (first != null)
			{
				quoted = *(ushort*)first == 34;
			}
			else
			{
				unreachableChar = '\0';
			}
		}
		if (!quoted)
		{
			// A lone quote of length 1 reaches TextTrim through this end check, because the start
			// check needs two characters.
			int last = length - 1;
			char* end = null;
			if (last >= 0 && last <= *(int*)((byte*)f + 8))
			{
				end = (char*)BufferAt((bXMLBuffer*)f, (uint)(last << 1));
			}
			if (end != null)
			{
				quoted = *(ushort*)end == 34;
			}
			else
			{
				unreachableChar = '\0';
			}
		}
		if (quoted)
		{
			TextTrim(f, 1, 1);
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Returns true when __native_dllmain_reason is uint.MaxValue, or when __native_vcclrit_reason
	/// is anything other than uint.MaxValue. Otherwise it is false only while the dllmain reason is
	/// 0 or 1.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanInitializeManaged()
	{
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	/// <summary>
	/// The thrown exception carries both the exception that stopped the load and the one raised
	/// while cleaning up after it.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Rebuilds the 16-byte native GUID field by field, in memory order: a 32-bit value, two 16-bit
	/// values and eight single bytes.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static Guid ToGuid(_GUID* guid)
	{
		Guid result = new Guid((uint)(*(int*)guid), *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
		return result;
	}

	/// <summary>
	/// Only touches GC.KeepAlive and returns 0.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True while the per-process part exists and has not run. Also true while the native part
	/// exists, has not run, and native startup is still marked uninitialized.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		return HasPerProcess() && !perProcessInitialized || HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitialized()
	{
		return moduleInitialized;
	}

	/// <summary>
	/// These reset methods put the load and unload flags and the stage states back to their zero
	/// values.
	/// </summary>
	internal static void ResetDomainInitialized()
	{
		domainInitialized = 0;
	}

	internal static void ResetDomainUninitialized()
	{
		domainUninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ResetProcessInitState()
	{
		processInitState = default(Progress.State);
	}

	internal static void ResetNativeInitState()
	{
		nativeInitState = default(Progress.State);
	}

	internal static void ResetDomainInitState()
	{
		domainInitState = default(Progress.State);
	}

	internal static void ResetVtableInitState()
	{
		vtableInitState = default(Progress.State);
	}

	/// <summary>
	/// Each stage first stores its failure message as the handle's string target. If the stage then
	/// throws, LanguageSupportInitialize reports the message of the stage that failed.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void InitializeDefaultDomain(LanguageSupport* handle)
	{
		HandleSetTarget((gcroot*)handle, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		SetUpDefaultDomain();
	}

	/// <summary>
	/// DomainUnload is registered here, so the domain count taken at load is given back when the
	/// domain goes away.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void InitializeUninitializer(LanguageSupport* handle)
	{
		HandleSetTarget((gcroot*)handle, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	[SecurityCritical]
	internal static void RunAppExitCallbacks()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callbacks and clears the per-process and native flags. _cexit runs only when
	/// this module started the native runtime. The startup state is then set back to uninitialized,
	/// so a later load can start it again.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int UninitializeDefaultDomain(void* cookie)
	{
		_exit_callback();
		perProcessInitialized = false;
		if (nativeStartedByModule)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			nativeStartedByModule = false;
		}
		nativeInitialized = false;
		return 0;
	}

	/// <summary>
	/// Acts only for a domain that finished initialization, and the exchange lets only one call
	/// through. The domain count is lowered first, then the domain's exit callbacks run. Process
	/// teardown follows only for the last domain.
	/// </summary>
	[SecurityCritical]
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		if (domainInitialized != 0 && Interlocked.Exchange(ref domainUninitialized, 1) == 0)
		{
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallbacks();
			if (lastDomain)
			{
				UninitializeProcess();
			}
		}
	}

	/// <summary>
	/// Gives back the domain count taken by a failed load, in the same order as DomainUnload. An
	/// exception raised here is rethrown wrapped together with the one that made the load fail, so
	/// the original cause is kept.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void Cleanup(LanguageSupport* handle, Exception innerException)
	{
		try
		{
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallbacks();
			if (lastDomain)
			{
				UninitializeProcess();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Creates the empty GCHandle whose target later holds the current stage's failure message.
	/// </summary>
	[SecurityCritical]
	internal unsafe static LanguageSupport* LanguageSupportCreate(LanguageSupport* handle)
	{
		HandleCreate((gcroot*)handle);
		return handle;
	}

	[SecurityCritical]
	internal unsafe static void LanguageSupportDestroy(LanguageSupport* handle)
	{
		HandleFree((gcroot*)handle);
	}

	/// <summary>
	/// The count is raised inside the finally block of an empty try within a constrained region. A
	/// thread abort therefore cannot fall between the increment and the setting of counted, and
	/// counted tells exactly whether Cleanup has a count to give back. On failure, the exception is
	/// rethrown as a load exception with the message of the stage that was running.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void LanguageSupportInitialize(LanguageSupport* handle)
	{
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			HandleSetTarget((gcroot*)handle, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				counted = true;
			}
			RunStartupStages(handle);
		}
		catch (Exception innerException)
		{
			if (counted)
			{
				Cleanup(handle, innerException);
			}
			ThrowModuleLoadException(HandleGetTarget((gcroot*)handle), innerException);
		}
		catch
		{
			if (counted)
			{
				Cleanup(handle, null);
			}
			ThrowModuleLoadException(HandleGetTarget((gcroot*)handle), null);
		}
	}

	/// <summary>
	/// Allocates a GCHandle with no target and stores its value as a 32-bit int in the first 4
	/// bytes of f.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static gcroot* HandleCreate(gcroot* f)
	{
		*(int*)f = (int)((IntPtr)GCHandle.Alloc(null)).ToPointer();
		return f;
	}

	/// <summary>
	/// Frees the handle and zeroes the stored value, so the field no longer refers to it.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void HandleFree(gcroot* f)
	{
		((GCHandle)new IntPtr(*(int*)f)).Free();
		*(int*)f = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static gcroot* HandleSetTarget(gcroot* f, string value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)f);
		handle.Target = value;
		return f;
	}

	/// <summary>
	/// The target is read back as a string. The handle methods here store only strings or null in
	/// it.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static string HandleGetTarget(gcroot* f)
	{
		return (string)((GCHandle)new IntPtr(*(int*)f)).Target;
	}

	/// <summary>
	/// Returns the GCHandle boxed as a ValueType, or null when no handle is stored.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType GetDomainHandle()
	{
		if (domainHandle != null)
		{
			IntPtr value = new IntPtr(domainHandle);
			return GCHandle.FromIntPtr(value);
		}
		return null;
	}

	/// <summary>
	/// The stored handle value is dropped before AllocDomainHandle runs with the new object.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void SetDomainHandle(object value)
	{
		domainHandle = null;
		AllocDomainHandle(value);
	}

	/// <summary>
	/// Checks the handle's target rather than the raw field.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasDomainHandle()
	{
		return GetDomainHandleTarget() != null;
	}

	/// <summary>
	/// The first reference creates the domain handle and restarts the count from zero. The last
	/// release, through FreeDomainHandle, drops it.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AddDomainRef()
	{
		if (!HasDomainHandle())
		{
			SetDomainHandle(new object());
			domainRefCount = 0;
		}
		domainRefCount = domainRefCount + 1;
	}

	/// <summary>
	/// When the count reaches 0, the domain handle is freed, and the next AddDomainRef creates a
	/// new one.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseDomainRef()
	{
		domainRefCount = domainRefCount - 1;
		if (domainRefCount == 0)
		{
			FreeDomainHandle();
		}
	}

	/// <summary>
	/// Adds a reference, then reports whether a domain handle exists.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireDomain()
	{
		AddDomainRef();
		return HasDomainHandle();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseDomain()
	{
		ReleaseDomainRef();
	}

	/// <summary>
	/// On success, reserves 128 bytes, room for 32 entries of 4 bytes. The start is stored only in
	/// encoded form, and the end is set equal to it, which marks an empty list. Returns 0 when no
	/// domain handle could be set up.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (AcquireDomain())
		{
			__onexitbegin_m = EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Does the same setup for the per-domain list, but returns 1 even when AcquireDomain fails.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (AcquireDomain())
		{
			__onexitbegin_app_domain = EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// The module is reached through the type ThisModule.
	/// </summary>
	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// The function pointer's value is treated as a metadata method token and resolved in this
	/// module. The method's native entry point is returned.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		RuntimeMethodHandle method = GetThisModuleHandle().ResolveMethodHandle((int)methodToken);
		return (delegate*<void*>)method.GetFunctionPointer().ToPointer();
	}

}
