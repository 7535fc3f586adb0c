/*
 * Wraps a native XML document, an optional native file bound to it and an optional navigator, all
 * held as raw pointers and freed through Dispose or the finalizer. Elements and attributes come
 * back to callers as IntPtr handles that are passed into later calls. Each string argument is
 * copied into an unmanaged UTF-16 buffer for the native call and freed afterwards. Names are
 * either registered on the spot in the document's dictionary or looked up through the Tags table,
 * which maps caller indexes filled by AddTag to dictionary tags.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace bXMLManaged
{
    public unsafe partial class bXMLWrapper:IDisposable
    {
        /// <summary>
        /// Native document created by either constructor; DestroyNativeObjects destroys it itself
        /// only when the bound file does not report it as its document.
        /// </summary>
        bXMLDoc* bXMLDocUnman;
        /// <summary>
        /// Native file; null for a wrapper built without a file name until Create_bXMLFile runs.
        /// </summary>
        bXMLFile* bXMLFileUnman;
        /// <summary>
        /// Maps caller indexes to dictionary tags and is allocated only by the file-name
        /// constructor; the int-tag methods index it without a bounds check, so an index must be
        /// below the TagCount given there and filled by AddTag first.
        /// </summary>
        int* Tags;
        /// <summary>
        /// Navigator built by Create_bXMLNav; null until then and after disposal.
        /// </summary>
        bXMLNav* bXMLNavUnman;
        /// <summary>
        /// Set to 1 only by the parameterless constructor; the file-name constructor leaves it at
        /// 0, and nothing in this class reads it.
        /// </summary>
        public double conversionFactor;
        /// <summary>
        /// Returns the dictionary tag that AddTag stored for a caller index.
        /// </summary>
        public int Tag(int tag)
        {
            return Tags[tag];
        }
        /// <summary>
        /// Registers an unmanaged string in the document dictionary and returns the tag the native
        /// call gives back.
        /// </summary>
        int Tag(char* tag)
        {
            return nativeWrapper.addTag(&bXMLDocUnman->dictionary, tag);
        }
        /// <summary>
        /// Registers tag in the dictionary and keeps the result in slot index; for example,
        /// AddTag(3, "width") stores the returned tag in slot 3, which SetIntAttribute(e, 3, v)
        /// then uses.
        /// </summary>
        public void AddTag(int index, string tag)
        {
            char* cptr = (char*)Marshal.StringToHGlobalUni(tag);
            Tags[index] = nativeWrapper.addTag(&bXMLDocUnman->dictionary, cptr);
            Marshal.FreeHGlobal(new IntPtr(cptr));
        }
        public bXMLWrapper(string fileName, int TagCount)
        {
            int sizeInBytes;
            // The unsigned compare also rejects negative counts, and 0x3FFFFFFF is the largest
            // count whose size at four bytes per int fits in 32 bits; TagCount 10 asks for 40
            // bytes, while -1 or 0x40000000 asks for 0xFFFFFFFF bytes rather than a wrapped-around
            // small size.
            if((uint)TagCount <= 0x3FFFFFFF)
            {
                sizeInBytes = TagCount * 4;
            }
            else
            {
                sizeInBytes = -1;
            }
            Tags = (int*)nativeWrapper.allocMemory((uint)sizeInBytes);
            // The raw block is constructed in place: if the native constructor throws,
            // docConstructed stays false and the finally block frees the block while the exception
            // propagates, and a null block yields a null document.
            bXMLDoc* docMemory = (bXMLDoc*)nativeWrapper.allocMemory(0x38);
            bXMLDoc* doc;
            bool docConstructed = false;
            try
            {
                if(docMemory != null)
                {
                    doc = nativeWrapper.bXMLDoc_ctor(docMemory, 0, 0);
                }
                else
                {
                    doc = null;
                }
                docConstructed = true;
            }
            finally
            {
                if(!docConstructed)
                {
                    nativeWrapper.delete(docMemory);
                }
            }
            bXMLDocUnman = doc;
            // Same allocate, construct or free pattern, here for the file.
            bXMLFile* fileMemory = (bXMLFile*)nativeWrapper.allocMemory(120);
            bXMLFile* file;
            bool fileConstructed = false;
            try
            {
                if(fileMemory != null)
                {
                    file = nativeWrapper.bXMLFile_ctor(fileMemory);
                }
                else
                {
                    file = null;
                }
                fileConstructed = true;
            }
            finally
            {
                if(!fileConstructed)
                {
                    nativeWrapper.delete(fileMemory);
                }
            }
            bXMLFileUnman = file;
            // Binds the document to the file with flag 1; DestroyNativeObjects relies on the file
            // reporting this same document when it skips destroying the document separately.
            nativeWrapper.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 1);
            // The file name lives in a temporary UTF-16 buffer that is freed once SetFilename
            // returns.
            char* fileName_str = (char*)Marshal.StringToHGlobalUni(fileName);
            nativeWrapper.bXMLFile_SetFilename(bXMLFileUnman, fileName_str);
            Marshal.FreeHGlobal(new IntPtr(fileName_str));
        }
        /// <summary>
        /// Builds a document only, with no file, no Tags table and no navigator; the file methods
        /// need Create_bXMLFile first, and the int-tag overloads read Tags, which this constructor
        /// does not allocate.
        /// </summary>
        public bXMLWrapper()
        {
            bXMLDoc* docMemory = (bXMLDoc*)nativeWrapper.allocMemory(0x38);
            bXMLDoc* doc;
            bool docConstructed = false;
            try
            {
                if(docMemory != null)
                {
                    doc = nativeWrapper.bXMLDoc_ctor(docMemory, 0, 0);
                }
                else
                {
                    doc = null;
                }
                docConstructed = true;
            }
            finally
            {
                if(!docConstructed)
                {
                    nativeWrapper.delete(docMemory);
                }
            }
            bXMLDocUnman = doc;
            bXMLFileUnman = null;
            Initialise();
        }
        /// <summary>
        /// Settings of a wrapper made without a file: the conversion factor starts at 1.
        /// </summary>
        private void Initialise()
        {
            conversionFactor = 1;
        }
        /// <summary>
        /// Dispose(false) calls the public Dispose, so the finalizer ends in the same
        /// DestroyNativeObjects call as explicit disposal.
        /// </summary>
        ~bXMLWrapper()
        {
            Dispose(false);
        }
        private void DisposeFromFinalizer()
        {
            ((IDisposable)this).Dispose();
        }
        /// <summary>
        /// Frees the file first, then the document if it is still held, then the Tags table and the
        /// navigator, nulling each pointer so a second call skips the file, document and table.
        /// </summary>
        private void DestroyNativeObjects()
        {
            if(bXMLFileUnman != null)
            {
                bXMLDoc* DocTemp = bXMLDocUnman;
                bXMLDoc* FileDoc = nativeWrapper.bXMLFile_GetDocument(bXMLFileUnman);
                // When the file's document is this wrapper's, only the file is destroyed and
                // bXMLDocUnman is cleared, which skips the document destruction below; otherwise
                // the file is destroyed here and the document below.
                if(FileDoc == DocTemp)
                {
                    if(bXMLFileUnman != null)
                    {
                        nativeWrapper.bXMLFile_dtor(bXMLFileUnman);
                        nativeWrapper.delete(bXMLFileUnman);
                    }
                    bXMLFileUnman = null;
                    bXMLDocUnman = null;
                }
                else
                {
                    if(bXMLFileUnman != null)
                    {
                        nativeWrapper.bXMLFile_dtor(bXMLFileUnman);
                        nativeWrapper.delete(bXMLFileUnman);
                    }
                    bXMLFileUnman = null;
                }
            }
            bXMLDoc* DocPTR = bXMLDocUnman;
            if(DocPTR != null)
            {
                bXMLDoc* Doc = DocPTR;
                nativeWrapper.bXMLDoc_dtor(Doc);
                nativeWrapper.delete(Doc);
                bXMLDocUnman = null;
            }
            if(Tags != null)
            {
                nativeWrapper.delete(Tags);
                Tags = null;
            }
            nativeWrapper.delete(bXMLNavUnman);
            bXMLNavUnman = null;
        }
        /// <summary>
        /// Maps the caller index through Tags, appends a child with that tag and no data to Parent,
        /// and returns the new element as a handle.
        /// </summary>
        public IntPtr AddChildElement(IntPtr Parent, int tag)
        {
            tag = Tags[tag];
            bXMLElement* child = nativeWrapper.bXMLElement_AddChild((bXMLElement*)Parent, tag, null);
            return new IntPtr(child);
        }
        public IntPtr AddRootElement(int tag)
        {
            // Builds a standalone root in a 32-byte block with the construct-or-free pattern; a
            // null block leaves root null, and null is then stored as the root.
            bXMLElement* elementMemory = (bXMLElement*)nativeWrapper.allocMemory(32);
            bXMLElement* root;
            bool constructed = false;
            try
            {
                if(elementMemory != null)
                {
                    tag = Tags[tag];
                    root = nativeWrapper.bXMLElement_ctor(elementMemory, tag, null, null);
                }
                else
                {
                    root = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(elementMemory);
                }
            }
            // Writes the new root into the document at byte offset 4, which holds only 32 bits:
            // ToInt32 throws OverflowException for pointers above int.MaxValue on 64-bit. Any
            // previous root is overwritten, not destroyed.
            *((int*)bXMLDocUnman + 1) = new IntPtr(root).ToInt32();
            // The handle is read back from the 32-bit slot, so it is that value sign-extended to
            // IntPtr rather than the pointer itself.
            return (IntPtr)(*((int*)bXMLDocUnman + 1));
        }
        /// <summary>
        /// Registers Name in the document dictionary, builds a root with that tag and Data, stores
        /// it in the root slot as AddRootElement does, and returns the value read back from that
        /// slot.
        /// </summary>
        public IntPtr bXMLElement_SetRootElement(string Name, string Data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            bXMLElement* elementMemory = (bXMLElement*)nativeWrapper.allocMemory(32);
            bXMLElement* root;
            bool constructed = false;
            try
            {
                if(elementMemory != null)
                {
                    int tag = nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str);
                    root = nativeWrapper.bXMLElement_ctor(elementMemory, tag, data_str, null);
                }
                else
                {
                    root = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(elementMemory);
                }
            }
            *((int*)bXMLDocUnman + 1) = new IntPtr(root).ToInt32();
            Marshal.FreeHGlobal(new IntPtr(name_str));
            Marshal.FreeHGlobal(new IntPtr(data_str));
            return (IntPtr)(*((int*)bXMLDocUnman + 1));
        }
        /// <summary>
        /// Same as the two-argument overload, except that the root gets no data.
        /// </summary>
        public IntPtr bXMLElement_SetRootElement(string Name)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* elementMemory = (bXMLElement*)nativeWrapper.allocMemory(32);
            bXMLElement* root;
            bool constructed = false;
            try
            {
                if(elementMemory != null)
                {
                    int tag = nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str);
                    root = nativeWrapper.bXMLElement_ctor(elementMemory, tag, null, null);
                }
                else
                {
                    root = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(elementMemory);
                }
            }
            *((int*)bXMLDocUnman + 1) = new IntPtr(root).ToInt32();
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return (IntPtr)(*((int*)bXMLDocUnman + 1));
        }
        /// <summary>
        /// Creates an element tagged with Name from the dictionary but attaches it nowhere;
        /// bXMLElement_AddChild(IntPtr, IntPtr) can link it under a parent.
        /// </summary>
        public IntPtr bXMLElement_CreateElement(string Name)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* elementMemory = (bXMLElement*)nativeWrapper.allocMemory(32);
            bXMLElement* element;
            bool constructed = false;
            try
            {
                if(elementMemory != null)
                {
                    int tag = nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str);
                    element = nativeWrapper.bXMLElement_ctor(elementMemory, tag, null, null);
                }
                else
                {
                    element = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(elementMemory);
                }
            }
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return new IntPtr(element);
        }
        public void bXMLElement_AddChild(IntPtr RootElementPtr, IntPtr ChildElementPtr)
        {
            bXMLElement* ChildElement = (bXMLElement*)ChildElementPtr;
            bXMLElement* RootElement = (bXMLElement*)RootElementPtr;
            // The first argument is the 32-bit value read at byte offset 20 of the parent (its
            // sixth int), not the parent pointer itself, and -1 is passed as the third argument.
            nativeWrapper.bXMLElement_AddChild(*((int*)RootElement + 5), ChildElement, -1);
        }
        /// <summary>
        /// Adds a child with no data whose tag is Name, registered in the document dictionary, and
        /// returns a handle to that child.
        /// </summary>
        public IntPtr bXMLElement_AddChild(IntPtr RootElementPtr, string Name)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* RootElement = (bXMLElement*)RootElementPtr;
            bXMLElement* child = nativeWrapper.bXMLElement_AddChild(RootElement, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), null);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return new IntPtr(child);
        }
        /// <summary>
        /// Like the previous overload, with Data marshalled as the child's data.
        /// </summary>
        public IntPtr bXMLElement_AddChild(IntPtr RootElementPtr, string Name, string Data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            bXMLElement* RootElement = (bXMLElement*)RootElementPtr;
            bXMLElement* child = nativeWrapper.bXMLElement_AddChild(RootElement, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data_str);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            Marshal.FreeHGlobal(new IntPtr(data_str));
            return new IntPtr(child);
        }
        /// <summary>
        /// Tag-index form: the tag comes from Tags and only Data is marshalled.
        /// </summary>
        public IntPtr SetTextAttribute(IntPtr ElementPtr, int tag, string Data)
        {
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            tag = Tags[tag];
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetAttribute((bXMLElement*)ElementPtr, tag, data_str);
            Marshal.FreeHGlobal(new IntPtr(data_str));
            return new IntPtr(attribute);
        }
        public IntPtr SetTextAttribute(IntPtr ElementPtr, string Name, string Data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            bXMLElement* Element = (bXMLElement*)ElementPtr;
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetAttribute(Element, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data_str);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            Marshal.FreeHGlobal(new IntPtr(data_str));
            return new IntPtr(attribute);
        }
        /// <summary>
        /// The bool reaches the native setter as 1 or 0.
        /// </summary>
        public IntPtr SetBoolAttribute(IntPtr ElementPtr, string Name, 
            [MarshalAs(UnmanagedType.U1)] bool data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* Element = (bXMLElement*)ElementPtr;
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetAttribute(Element, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data ? 1 : 0);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return new IntPtr(attribute);
        }
        /// <summary>
        /// Calls a native SetAttribute overload that takes a fourth argument, passed as null,
        /// unlike SetTextAttribute.
        /// </summary>
        public IntPtr SetAttribute(IntPtr ElementPtr, string Name, string Data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            bXMLElement* Element = (bXMLElement*)ElementPtr;
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetAttribute(Element, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data_str, null);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            Marshal.FreeHGlobal(new IntPtr(data_str));
            return new IntPtr(attribute);
        }
        public IntPtr SetIntAttribute(IntPtr ElementPtr, int tag, int data)
        {
            tag = Tags[tag];
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetIntAttribute((bXMLElement*)ElementPtr, tag, data);
            return new IntPtr(attribute);
        }
        public IntPtr SetIntAttribute(IntPtr ElementPtr, string Name, int data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* Element = (bXMLElement*)ElementPtr;
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetIntAttribute(Element, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return new IntPtr(attribute);
        }
        public IntPtr SetRealAttribute(IntPtr ElementPtr, int tag, double data)
        {
            tag = Tags[tag];
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetRealAttribute((bXMLElement*)ElementPtr, tag, data);
            return new IntPtr(attribute);
        }
        public IntPtr SetRealAttribute(IntPtr ElementPtr, string Name, double data)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            bXMLElement* Element = (bXMLElement*)ElementPtr;
            bXMLAttrib* attribute = nativeWrapper.bXMLElement_SetRealAttribute(Element, nativeWrapper.addTag(&bXMLDocUnman->dictionary, name_str), data);
            Marshal.FreeHGlobal(new IntPtr(name_str));
            return new IntPtr(attribute);
        }
        /// <summary>
        /// Returns NaN when the element has no attribute for the mapped tag or when that
        /// attribute's data, at byte offset 4 of the attribute, does not hold exactly one value;
        /// otherwise it returns value 0 read as a real.
        /// </summary>
        public double GetRealAttribute(IntPtr ElementPtr, int tag)
        {
            double result = double.NaN;
            bXMLElement* Elm = (bXMLElement*)ElementPtr;
            tag = Tags[tag];
            bXMLAttrib* AttribPTR = nativeWrapper.bXMLElement_GetAttribute(Elm, tag);
            if(AttribPTR != null)
            {
                bXMLData* data = (bXMLData*)((byte*)AttribPTR + 4);
                if(nativeWrapper.bXMLData_GetCount(data) == 1)
                {
                    result = nativeWrapper.bXMLData_GetReal(data, 0);
                }
            }
            return result;
        }
        public int ChildCount(IntPtr ElementPtr)
        {
            return nativeWrapper.bXMLElement_GetNumChildren((bXMLElement*)ElementPtr);
        }
        public IntPtr GetChildByTag(IntPtr ElementPtr, int tag)
        {
            tag = Tags[tag];
            bXMLElement* child = nativeWrapper.bXMLElement_GetChildByTag((bXMLElement*)ElementPtr, tag);
            return new IntPtr(child);
        }
        /// <summary>
        /// An element's data sits at byte offset 8 of the element, and unlike GetRealAttribute
        /// there is no count check, so Index must be valid for that data.
        /// </summary>
        public double GetRealData(IntPtr ElementPtr, int Index)
        {
            return nativeWrapper.bXMLData_GetReal((bXMLData*)((byte*)ElementPtr + 8), Index);
        }
        public double GetRealData(IntPtr ElementPtr)
        {
            return nativeWrapper.bXMLData_GetReal((bXMLData*)((byte*)ElementPtr + 8), 0);
        }
        /// <summary>
        /// Keepchanges reaches the native unlock as 1 or 0.
        /// </summary>
        public void Unlock(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool Keepchanges)
        {
            nativeWrapper.bXMLElement_Unlock((bXMLElement*)ElementPtr, Keepchanges ? 1 : 0);
        }
        public void Lock(IntPtr ElementPtr)
        {
            nativeWrapper.bXMLElement_Lock((bXMLElement*)ElementPtr);
        }
        /// <summary>
        /// Reads the same 32-bit root slot at byte offset 4 of the document that AddRootElement and
        /// bXMLElement_SetRootElement write.
        /// </summary>
        public IntPtr RootElement()
        {
            return (IntPtr)(*((int*)bXMLDocUnman + 1));
        }
        /// <summary>
        /// Returns true when the native call returns non-zero; keepkids is sent as byte 1 or 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool bXMLElement_Compress(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool keepkids)
        {
            return nativeWrapper.bXMLElement_Compress((bXMLElement*)ElementPtr, keepkids ? (byte)1 : (byte)0) != 0;
        }
        /// <summary>
        /// Same as passing keepkids false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool bXMLElement_Compress(IntPtr ElementPtr)
        {
            return nativeWrapper.bXMLElement_Compress((bXMLElement*)ElementPtr, 0) != 0;
        }
        /// <summary>
        /// Set and SetText write the element's data at byte offset 8 through different native
        /// setters, both with a trailing 0 argument.
        /// </summary>
        public void Set(IntPtr ElementPtr, string Data)
        {
            char* data_str = (char*)Marshal.StringToHGlobalUni(Data);
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_Set(DataPtr, data_str, 0);
            Marshal.FreeHGlobal(new IntPtr(data_str));
        }
        public void SetText(IntPtr ElementPtr, string Text)
        {
            char* text_str = (char*)Marshal.StringToHGlobalUni(Text);
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_SetText(DataPtr, text_str, 0);
            Marshal.FreeHGlobal(new IntPtr(text_str));
        }
        /// <summary>
        /// The int, real and bool setters overwrite the element's data at byte offset 8, with the
        /// bool sent as 1 or 0.
        /// </summary>
        public void SetInt(IntPtr ElementPtr, int data)
        {
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_Set(DataPtr, data);
        }
        public void SetReal(IntPtr ElementPtr, double data)
        {
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_Set(DataPtr, data);
        }
        public void SetBool(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool data)
        {
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_SetBool(DataPtr, data ? 1 : 0);
        }
        /// <summary>
        /// data must point at len doubles for the duration of the call; the pointer reaches the
        /// native array setter unchanged.
        /// </summary>
        public void SetRealArray(IntPtr ElementPtr, double* data, int len)
        {
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_SetArray(DataPtr, data, len);
        }
        public void SetIntArray(IntPtr ElementPtr, int* data, int len)
        {
            bXMLData* DataPtr = (bXMLData*)((byte*)ElementPtr + 8);
            nativeWrapper.bXMLData_SetArray(DataPtr, data, len);
        }
        /// <summary>
        /// Builds a file and binds it to the current document. Any file already held is first
        /// released from the document and destroyed.
        /// </summary>
        public void Create_bXMLFile()
        {
            if(bXMLFileUnman != null)
            {
                nativeWrapper.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 0);
                nativeWrapper.bXMLFile_dtor(bXMLFileUnman);
                nativeWrapper.delete(bXMLFileUnman);
            }
            bXMLFile* fileMemory = (bXMLFile*)nativeWrapper.allocMemory(120);
            bXMLFile* file;
            bool constructed = false;
            try
            {
                if(fileMemory != null)
                {
                    file = nativeWrapper.bXMLFile_ctor(fileMemory);
                }
                else
                {
                    file = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(fileMemory);
                }
            }
            // Bound with flag 1 like in the file-name constructor, so disposal finds this document
            // on the file.
            bXMLFileUnman = file;
            nativeWrapper.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 1);
        }
        /// <summary>
        /// This and the other bXMLFile_ methods pass bXMLFileUnman as it is, so a file must already
        /// exist from the file-name constructor or Create_bXMLFile.
        /// </summary>
        public void bXMLFile_AddKeyElement(string Name)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            nativeWrapper.bXMLFile_AddKeyElement(bXMLFileUnman, name_str);
            Marshal.FreeHGlobal(new IntPtr(name_str));
        }
        public void bXMLFile_SetFilename(string Name)
        {
            char* name_str = (char*)Marshal.StringToHGlobalUni(Name);
            nativeWrapper.bXMLFile_SetFilename(bXMLFileUnman, name_str);
            Marshal.FreeHGlobal(new IntPtr(name_str));
        }
        /// <summary>
        /// Writes through the file with every optional argument null.
        /// </summary>
        public void bXMLFile_WriteXML()
        {
            nativeWrapper.bXMLFile_Write(bXMLFileUnman, null, null, null, null);
        }
        public void bXMLFile_WriteBinary()
        {
            nativeWrapper.bXMLFile_toBinary(bXMLFileUnman);
        }
        public void bXMLFile_ReadBinary()
        {
            nativeWrapper.bXMLFile_fromBinary(bXMLFileUnman);
        }
        /// <summary>
        /// Binds the current document to the file again with flag 1, the same call the constructors
        /// make.
        /// </summary>
        public void bXMLFile_SetDocument()
        {
            nativeWrapper.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 1);
        }
        /// <summary>
        /// The unsigned 64-bit size keeps only its low 32 bits: 16 stays 16, 0x80000000 becomes
        /// int.MinValue, and 0x100000010 becomes 16.
        /// </summary>
        public int bXMLDoc_GetSize()
        {
            ulong sizeOfDoc = nativeWrapper.bXMLDoc_GetBufferSize(bXMLDocUnman);
            return unchecked((int)sizeOfDoc);
        }
        /// <summary>
        /// Frees any previous navigator, then builds a new one in a 56-byte block over the root
        /// value currently at offset 4 of the document, using the construct-or-free pattern.
        /// </summary>
        public void Create_bXMLNav()
        {
            nativeWrapper.delete(bXMLNavUnman);
            bXMLNav* navMemory = (bXMLNav*)nativeWrapper.allocMemory(56);
            bXMLNav* nav;
            bool constructed = false;
            try
            {
                if(navMemory != null)
                {
                    nav = nativeWrapper.bXMLNav_ctor(navMemory, *((int*)bXMLDocUnman + 1));
                }
                else
                {
                    nav = null;
                }
                constructed = true;
            }
            finally
            {
                if(!constructed)
                {
                    nativeWrapper.delete(navMemory);
                }
            }
            bXMLNavUnman = nav;
        }
        /// <summary>
        /// true destroys the native objects directly; false, from the finalizer, goes through the
        /// public Dispose, which also suppresses finalization.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if(disposing)
            {
                DestroyNativeObjects();
            }
            else
            {
                DisposeFromFinalizer();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running after the native objects are already freed.
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// Opaque 56-byte navigator layout, matching the block Create_bXMLNav allocates.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(64)]
public struct bXMLNav
{
    /// <summary>
    /// Copies one navigator into another through the native assignment operator.
    /// </summary>
    [SpecialName]
    public static unsafe void Assign(bXMLNav* destination, bXMLNav* source)
    {
        nativeWrapper.bXMLNav_operator_eq(destination, source);
    }
}
