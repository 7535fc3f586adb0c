/// <summary>
/// The managed entry points into the native bXML library. Each hands on to the Module1 member that
/// does the work.
/// </summary>
internal static unsafe class nativeWrapper
{
    /// <summary>
    /// Memory obtained here goes back through delete, which hands it to Module1.delete; the tests
    /// get a navigator's 56 bytes this way before bXMLNav_ctor sets them up.
    /// </summary>
    internal static void* allocMemory(uint size)
    {
        return Module1.@new(size);
    }

    internal static void delete(void* memory)
    {
        Module1.delete(memory);
    }

    /// <summary>
    /// Hands back DictionaryAdd's int unchanged; nothing here checks word for null or for a tag
    /// already added.
    /// </summary>
    internal static int addTag(bXMLDictionary* dictionary, char* word)
    {
        return Module1.DictionaryAdd(dictionary, word);
    }

    /// <summary>
    /// Like each _ctor here, this sets up memory the caller supplies and returns the pointer
    /// DocInit gives back; bXMLDoc_dtor is the matching tear-down.
    /// </summary>
    internal static bXMLDoc* bXMLDoc_ctor(bXMLDoc* doc, int root, int ignoreCase)
    {
        return Module1.DocInit(doc, root, ignoreCase);
    }

    internal static void bXMLDoc_dtor(bXMLDoc* doc)
    {
        Module1.DocDestroy(doc);
    }

    internal static ulong bXMLDoc_GetBufferSize(bXMLDoc* doc)
    {
        return Module1.DocSize(doc);
    }

    internal static bXMLFile* bXMLFile_ctor(bXMLFile* file)
    {
        return Module1.FileInit(file);
    }

    internal static void bXMLFile_dtor(bXMLFile* file)
    {
        Module1.FileDestroy(file);
    }

    internal static void bXMLFile_SetDocument(bXMLFile* file, bXMLDoc* doc, int mine)
    {
        // mine is passed on unchanged, so FileSetDoc alone decides what it means for the document.
        Module1.FileSetDoc(file, doc, mine);
    }

    internal static bXMLDoc* bXMLFile_GetDocument(bXMLFile* file)
    {
        return Module1.FileGetDoc(file);
    }

    internal static void bXMLFile_SetFilename(bXMLFile* file, char* name)
    {
        Module1.FileSetName(file, name);
    }

    internal static void bXMLFile_AddKeyElement(bXMLFile* file, char* name)
    {
        Module1.FileAddTag(file, name);
    }

    /// <summary>
    /// Writes the whole document as XML; the wrapper passes null for the four pointers.
    /// </summary>
    internal static int bXMLFile_Write(bXMLFile* file, void* p1, void* p2, void* p3, void* p4)
    {
        // p1 to p4 are never passed on, so any values given there have no effect; FileWriteXml
        // receives only the file.
        return Module1.FileWriteXml(file);
    }

    internal static int bXMLFile_toBinary(bXMLFile* file)
    {
        return Module1.FileWriteBinary(file);
    }

    internal static int bXMLFile_fromBinary(bXMLFile* file)
    {
        return Module1.FileRead(file);
    }

    internal static bXMLElement* bXMLElement_ctor(bXMLElement* element, int tag, char* data, bXMLChunk* chunk)
    {
        return Module1.ElementInit(element, tag, data, chunk);
    }

    internal static bXMLElement* bXMLElement_AddChild(bXMLElement* parent, int tag, char* data)
    {
        return Module1.ElementAddChild(parent, tag, data);
    }

    /// <summary>
    /// children is the child array pointer held at byte offset 20 of the parent.
    /// </summary>
    internal static void bXMLElement_AddChild(int children, bXMLElement* child, int pos)
    {
        // children goes through uint before becoming a pointer, so its 32 bits are zero-extended
        // rather than sign-extended in a 64-bit process; for example, -16 becomes address
        // 0xFFFFFFF0.
        Module1.ElementArrayInsert((bXMLElementArray*)(uint)children, child, pos);
    }

    internal static int bXMLElement_GetNumChildren(bXMLElement* element)
    {
        return Module1.ElementChildCount(element);
    }

    internal static bXMLElement* bXMLElement_GetChildByTag(bXMLElement* element, int tag)
    {
        return Module1.ElementGetChildByTag(element, tag);
    }

    internal static bXMLAttrib* bXMLElement_SetAttribute(bXMLElement* element, int name, char* data)
    {
        return Module1.ElementAddTextAttrib(element, name, data);
    }

    internal static bXMLAttrib* bXMLElement_SetAttribute(bXMLElement* element, int name, char* data, void* p3)
    {
        // Identical to the three-argument overload: p3 is dropped and the text goes to
        // ElementAddTextAttrib.
        return Module1.ElementAddTextAttrib(element, name, data);
    }

    internal static bXMLAttrib* bXMLElement_SetAttribute(bXMLElement* element, int name, int data)
    {
        // This overload and SetIntAttribute both reach ElementAddIntAttrib, so the two are
        // interchangeable.
        return Module1.ElementAddIntAttrib(element, name, data);
    }

    internal static bXMLAttrib* bXMLElement_SetIntAttribute(bXMLElement* element, int name, int data)
    {
        return Module1.ElementAddIntAttrib(element, name, data);
    }

    internal static bXMLAttrib* bXMLElement_SetRealAttribute(bXMLElement* element, int name, double data)
    {
        return Module1.ElementAddFloatAttrib(element, name, data);
    }

    internal static bXMLAttrib* bXMLElement_GetAttribute(bXMLElement* element, int name)
    {
        return Module1.ElementGetAttrib(element, name);
    }

    internal static int bXMLElement_Compress(bXMLElement* element, byte keepKids)
    {
        return Module1.ElementCompress(element, keepKids);
    }

    internal static void bXMLElement_Lock(bXMLElement* element)
    {
        Module1.ElementIncrement(element);
    }

    /// <summary>
    /// Lock and Unlock map to ElementIncrement and ElementDecrement, so calls are counted: the
    /// tests nest two Locks and need an Unlock for each; keep is passed on unchanged.
    /// </summary>
    internal static void bXMLElement_Unlock(bXMLElement* element, int keep)
    {
        Module1.ElementDecrement(element, keep);
    }

    internal static void bXMLData_Set(bXMLData* data, char* text, int len)
    {
        Module1.DataSetText(data, text, len);
    }

    internal static void bXMLData_SetText(bXMLData* data, char* text, int len)
    {
        // Set and SetText with text make the same call; len is passed on without being checked
        // against the string.
        Module1.DataSetText(data, text, len);
    }

    internal static void bXMLData_Set(bXMLData* data, int value)
    {
        Module1.DataSetInt(data, value);
    }

    internal static void bXMLData_Set(bXMLData* data, double value)
    {
        Module1.DataSetFloat(data, value);
    }

    internal static void bXMLData_SetBool(bXMLData* data, int value)
    {
        // A bool is stored as an int through DataSetInt, the same call bXMLData_Set makes for an
        // int.
        Module1.DataSetInt(data, value);
    }

    internal static void bXMLData_SetArray(bXMLData* data, double* values, int count)
    {
        // The array pointer goes over as an nint with its count; the tests pass null with a count
        // of 0 for an empty array.
        Module1.DataSetRealArray(data, (nint)values, count);
    }

    internal static void bXMLData_SetArray(bXMLData* data, int* values, int count)
    {
        Module1.DataSetIntArray(data, (nint)values, count);
    }

    internal static int bXMLData_GetCount(bXMLData* data)
    {
        return Module1.DataCount(data);
    }

    internal static double bXMLData_GetReal(bXMLData* data, int index)
    {
        return Module1.DataGetReal(data, index);
    }

    internal static bXMLNav* bXMLNav_ctor(bXMLNav* nav, int root)
    {
        return Module1.NavInit(nav, root);
    }

    internal static void bXMLNav_operator_eq(bXMLNav* nav, bXMLNav* other)
    {
        // Copies other's state into nav through NavAssign; afterwards the copy matches the
        // source's child count and position.
        Module1.NavAssign(nav, other);
    }
}
