using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

// The native types of the bXML library and of the Windows and zip headers it was built with. Their
// fields are reached through byte offsets, as Module1 does, so each declares only its size.

[StructLayout(LayoutKind.Explicit, Size = 56)]
[NativeCppClass]
public struct bXMLDoc
{
    /// <summary>
    /// The word dictionary, after the root element pointer at offset 4.
    /// </summary>
    [FieldOffset(8)]
    public bXMLDictionary dictionary;
}

[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
public struct bXMLFile
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public struct bXMLElement
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public struct bXMLDictionary
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public struct bXMLBuffer
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLTagArray
{
}

/// <summary>
/// The array of child element pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLElementArray
{
}

/// <summary>
/// The array of attribute pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLAttribArray
{
}

/// <summary>
/// The array of chunk pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLChunkArray
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLText
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct bXMLData
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct bXMLAttrib
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public struct bXMLChunk
{
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public struct bXMLFileStream
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct bXMLRef
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public struct bXMLHeader
{
}

/// <summary>
/// A GCHandle kept in 4 bytes; CrtImplementationDetails.LanguageSupport is cast to it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
public struct gcroot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
public struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct _SYSTEMTIME
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public struct _FILETIME
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct _SECURITY_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
public struct _OVERLAPPED
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public struct unz_file_info_s
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public struct unz_global_info_s
{
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
public struct zip_fileinfo
{
}
