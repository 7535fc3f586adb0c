/*
 * Tests how the bXML library compresses element subtrees, using bXMLWrapper and direct Module1
 * calls. Build makes a document of numbered items; the first tests compress, lock and unlock it to
 * check that children leave the tree, come back, and keep or drop edits. Later tests walk a
 * compressed root with a navigator, round-trip a raw chunk, and write then read back one element
 * record holding every data type. Many asserts read native structs at fixed byte offsets, so those
 * offsets must follow any change to the native layouts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using bXMLManaged;
using Xunit;

public unsafe class CompressionTests
{
    /// <summary>
    /// Ids registered with AddTag in Build; Module1 calls that take a raw tag get it through
    /// wrapper.Tag rather than these numbers.
    /// </summary>
    const int Root = 0, Item = 1, Index = 2, Value = 3;

    /// <summary>
    /// Tags root, item, index, value; a root with count items, each with the same text, its index
    /// as an attribute and a value child holding index / 2.
    /// </summary>
    static bXMLWrapper Build(int count)
    {
        // A new GUID name under the temp folder gives each wrapper its own file.
        var wrapper = new bXMLWrapper(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), 4);
        wrapper.AddTag(Root, "root");
        wrapper.AddTag(Item, "item");
        wrapper.AddTag(Index, "index");
        wrapper.AddTag(Value, "value");
        IntPtr root = wrapper.AddRootElement(Root);
        for (int index = 0; index < count; index++)
        {
            IntPtr item = wrapper.AddChildElement(root, Item);
            wrapper.SetText(item, "the same text in every item");
            wrapper.SetIntAttribute(item, Index, index);
            // The value child holds index * 0.5, so item 299 holds 149.5, which the lock test
            // reads back.
            wrapper.SetReal(wrapper.AddChildElement(item, Value), index * 0.5);
        }
        return wrapper;
    }

    /// <summary>
    /// The wrapper's navigator, read through IL: Mono's reflection gives no pointer field's value.
    /// </summary>
    static bXMLNav* NavOf(bXMLWrapper wrapper)
    {
        // The method is owned by bXMLWrapper with visibility checks skipped, so its IL may load
        // the private field bXMLNavUnman; the pointer comes back boxed as an IntPtr.
        var method = new DynamicMethod("NavOf", typeof(IntPtr), new[] { typeof(bXMLWrapper) }, typeof(bXMLWrapper), true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, typeof(bXMLWrapper).GetField("bXMLNavUnman", BindingFlags.NonPublic | BindingFlags.Instance));
        il.Emit(OpCodes.Ret);
        return (bXMLNav*)(IntPtr)method.Invoke(null, new object[] { wrapper });
    }

    static IntPtr Child(IntPtr element, int index)
    {
        // Goes straight to Module1, so the tests use it only while the subtree is in the tree:
        // before compressing, or after Lock.
        return (IntPtr)Module1.ElementChild((bXMLElement*)element, index);
    }

    [Fact]
    public void CompressDropsTheChildrenAndShrinksTheDocument()
    {
        using (var wrapper = Build(300))
        {
            IntPtr root = wrapper.RootElement();
            int before = wrapper.bXMLDoc_GetSize();
            // Compressing takes the children out of the tree, so both the count and the tag lookup
            // come back empty.
            Assert.True(wrapper.bXMLElement_Compress(root));
            Assert.Equal(0, wrapper.ChildCount(root));
            Assert.Equal(IntPtr.Zero, wrapper.GetChildByTag(root, Item));
            // 300 items with identical text compress well, so the size must fall below a tenth;
            // for example, if before is 30000 it must end under 3000.
            Assert.True(wrapper.bXMLDoc_GetSize() < before / 10);
            // A root that is already compressed is not compressed again, and the call reports
            // false.
            Assert.False(wrapper.bXMLElement_Compress(root));
        }
    }

    [Fact]
    public void CompressKeepingChildrenAndRefusingWhileLocked()
    {
        using (var wrapper = Build(3))
        {
            IntPtr root = wrapper.RootElement();
            wrapper.Lock(root);
            // A locked element refuses compression; once its one Lock is undone, compressing with
            // keepKids set leaves all three children in place.
            Assert.False(wrapper.bXMLElement_Compress(root, true));
            wrapper.Unlock(root, false);
            Assert.True(wrapper.bXMLElement_Compress(root, true));
            Assert.Equal(3, wrapper.ChildCount(root));
            // The value child has no children, and compressing it reports false.
            Assert.False(wrapper.bXMLElement_Compress(wrapper.GetChildByTag(Child(root, 0), Value)));
        }
    }

    [Fact]
    public void LockBringsBackTheSubtreeAndUnlockKeepsOrDropsChanges()
    {
        using (var wrapper = Build(300))
        {
            IntPtr root = wrapper.RootElement();
            wrapper.bXMLElement_Compress(root);
            // After compression, Lock brings all 300 children back so they can be read and edited.
            wrapper.Lock(root);
            Assert.Equal(300, wrapper.ChildCount(root));
            IntPtr last = Child(root, 299);
            Assert.Equal(299, wrapper.GetRealAttribute(last, Index));
            Assert.Equal(149.5, wrapper.GetRealData(wrapper.GetChildByTag(last, Value)));
            // -1 replaces 299, so the next Lock can show whether the edit was kept.
            wrapper.SetIntAttribute(last, Index, -1);
            // Unlock with true keeps the edit and takes the children out again, so the count drops
            // to 0.
            wrapper.Unlock(root, true);
            Assert.Equal(0, wrapper.ChildCount(root));

            wrapper.Lock(root);
            Assert.Equal(-1, wrapper.GetRealAttribute(Child(root, 299), Index));
            wrapper.SetIntAttribute(Child(root, 299), Index, -2);
            // The second Lock nests inside the first; its Unlock leaves the children in the tree,
            // and only the outer Unlock with false closes the subtree, so the -2 is dropped and -1
            // remains.
            wrapper.Lock(root);
            wrapper.Unlock(root, true);
            Assert.Equal(300, wrapper.ChildCount(root));
            wrapper.Unlock(root, false);

            wrapper.Lock(root);
            Assert.Equal(-1, wrapper.GetRealAttribute(Child(root, 299), Index));
            // Byte offset 8 of an element is read as its bXMLData; after the round trips, the
            // first item's text still counts its 27 characters.
            Assert.Equal("the same text in every item".Length, Module1.DataCount((bXMLData*)((byte*)Child(root, 0) + 8)));
            wrapper.Unlock(root, false);
        }
    }

    [Fact]
    public void NavigatorWalksTheCompressedRoot()
    {
        using (var wrapper = Build(5))
        {
            IntPtr root = wrapper.RootElement();
            wrapper.bXMLElement_Compress(root);
            // Create_bXMLNav builds the wrapper's navigator over the compressed root, and NavOf
            // then reads it.
            wrapper.Create_bXMLNav();
            bXMLNav* nav = NavOf(wrapper);
            Assert.Equal(5, Module1.NavChildCount(nav));

            // A second navigator, set up with root 0 in allocated memory, has no children until
            // NavGotoChild moves it.
            bXMLNav* copy = (bXMLNav*)nativeWrapper.bXMLNav_ctor((bXMLNav*)nativeWrapper.allocMemory(56), 0);
            Assert.Equal(0, Module1.NavChildCount(copy));
            // Index 4 is the last of the five items, and its one value child makes the count 1;
            // index 5 is past the end, so the call returns 0.
            Assert.Equal(1, Module1.NavGotoChild(nav, 4, copy));
            Assert.Equal(1, Module1.NavChildCount(copy));
            Assert.Equal(0, Module1.NavGotoChild(nav, 5, copy));
            // A child cache holding only the first child's position is not used for the fifth.
            bXMLBuffer* cache = (bXMLBuffer*)((byte*)nav + 44);
            Module1.BufferResize(cache, 8u);
            *(ulong*)Module1.BufferAt(cache, 0u) = Module1.ChunkChild((bXMLChunk*)(*(int*)((byte*)nav + 12)), 0, 0uL);
            Assert.Equal(1, Module1.NavGotoChild(nav, 4, copy));
            // The copy's position at offset 16 must equal ChunkChild's position for index 4.
            Assert.Equal(Module1.ChunkChild((bXMLChunk*)(*(int*)((byte*)nav + 12)), 4, 0uL), *(ulong*)((byte*)copy + 16));
            Module1.BufferFree(cache);

            // Twelve bytes cleared by BlockClear serve as an empty tag array, the size
            // bXMLTagArray declares.
            byte* path = stackalloc byte[12];
            Module1.BlockClear(path, 12);
            Module1.TagArrayAdd((bXMLTagArray*)path, wrapper.Tag(Item));
            Module1.TagArrayAdd((bXMLTagArray*)path, wrapper.Tag(Value));
            // The path item, then value, leads from the root to a leaf, so the navigator ends with
            // no children; the third tag added next asks for a child the leaf lacks, so that walk
            // returns 0.
            Assert.Equal(1, Module1.NavGotoPath(nav, (bXMLTagArray*)path, copy));
            Assert.Equal(0, Module1.NavChildCount(copy));
            Module1.TagArrayAdd((bXMLTagArray*)path, wrapper.Tag(Value));
            Assert.Equal(0, Module1.NavGotoPath(nav, (bXMLTagArray*)path, copy));

            bXMLNav.Assign(copy, nav);
            // After Assign, the copy matches nav's position at offset 16 and its child count.
            Assert.Equal(*(long*)((byte*)nav + 16), *(long*)((byte*)copy + 16));
            Assert.Equal(5, Module1.NavChildCount(copy));
            Module1.NavAddRef(nav, 1, 2, 3uL);
            bXMLNav.Assign(copy, nav);
            Assert.NotEqual(*(int*)((byte*)nav + 24), *(int*)((byte*)copy + 24));
            Assert.Equal(1, *(int*)((byte*)copy + 32));
            // TagArrayClear releases what the three TagArrayAdd calls added to the stack array.
            Module1.TagArrayClear((bXMLTagArray*)path);
        }
    }

    [Fact]
    public void NavigatorWithoutACompressedRootFindsNothing()
    {
        using (var wrapper = Build(2))
        {
            wrapper.Create_bXMLNav();
            bXMLNav* nav = NavOf(wrapper);
            // Without Compress the root has no chunk, so the navigator reports no children and
            // cannot move.
            Assert.Equal(0, Module1.NavChildCount(nav));
            Assert.Equal(0, Module1.NavGotoChild(nav, 0, nav));
        }
    }

    [Fact]
    public void ChunkCompressAndUncompressRoundTrip()
    {
        byte* chunk = stackalloc byte[24];
        Module1.BlockClear(chunk, 24);
        byte[] bytes = new byte[5000];
        for (int index = 0; index < bytes.Length; index++)
        {
            // The values cycle from 0 to 6; this repeating pattern must compress to under 200 of
            // the 5000 bytes.
            bytes[index] = (byte)(index % 7);
        }
        fixed (byte* data = bytes)
        {
            Module1.ChunkWrite((bXMLChunk*)chunk, data, 5000u);
        }
        Module1.ChunkCompress((bXMLChunk*)chunk);
        Assert.Equal(1, *(int*)(chunk + 8));
        Assert.True(Module1.ChunkSize((bXMLChunk*)chunk) < 200uL);
        Module1.ChunkUncompress((bXMLChunk*)chunk);
        Assert.Equal(5000uL, Module1.ChunkSize((bXMLChunk*)chunk));
        Assert.Equal(5000L, *(long*)(chunk + 16));
        byte[] back = new byte[5000];
        fixed (byte* data = back)
        {
            // 6000 exceeds the chunk's 5000 bytes; the equality check below expects the read to
            // stop at the data the chunk holds.
            Module1.BufferRead((bXMLBuffer*)chunk, data, 0u, 6000u);
        }
        Assert.Equal(bytes, back);
        Module1.ChunkDestroy((bXMLChunk*)chunk);
    }

    [Fact]
    public void RecordsCarryEveryDataType()
    {
        using (var wrapper = new bXMLWrapper())
        {
            // The ampersand in the text is checked below to come back unchanged from the record.
            IntPtr root = wrapper.bXMLElement_SetRootElement("root", "text & more");
            double[] reals = { 0.1, -7 };
            int[] ints = { 3, int.MinValue };
            fixed (double* realItems = reals)
            fixed (int* intItems = ints)
            {
                wrapper.SetRealArray(wrapper.bXMLElement_AddChild(root, "reals"), realItems, 2);
                wrapper.SetIntArray(wrapper.bXMLElement_AddChild(root, "ints"), intItems, 2);
            }
            wrapper.SetReal(wrapper.bXMLElement_AddChild(root, "real"), 2.5);
            wrapper.SetInt(wrapper.bXMLElement_AddChild(root, "int"), -4);
            wrapper.SetText(wrapper.bXMLElement_AddChild(root, "empty"), "");
            // A null pointer with a count of 0 gives an empty real array.
            wrapper.SetRealArray(wrapper.bXMLElement_AddChild(root, "none"), null, 0);
            // An index attribute with name 9 and value 12, read back below as data type 3 with
            // value 12.
            Module1.ElementAddIndexAttrib((bXMLElement*)root, 9, 12);
            wrapper.SetTextAttribute(root, "a", "x");

            byte* record = stackalloc byte[24];
            Module1.BlockClear(record, 24);
            Module1.RecordWrite((bXMLChunk*)record, (bXMLElement*)root, null);
            // The uint at byte 12 of the written record must match the chunk's long at offset 16,
            // which the round-trip test shows holding the byte count.
            Assert.Equal((long)*(uint*)(Module1.BufferAt((bXMLBuffer*)record, 0u) + 12), *(long*)(record + 16));
            // ElementRead builds a new element from the record; it is freed at the end with
            // ElementDestroy and then delete.
            IntPtr copy = (IntPtr)Module1.ElementRead(Module1.BufferAt((bXMLBuffer*)record, 0u), null);
            Module1.ChunkDestroy((bXMLChunk*)record);

            Assert.Equal("text & more", new string((char*)*(int*)((byte*)copy + 12)));
            Assert.Equal(6, wrapper.ChildCount(copy));
            // int.MinValue comes back exact through GetRealData, since every int fits in a double.
            Assert.Equal(new[] { 0.1, -7, 3, int.MinValue, 2.5, -4 }, new[] { wrapper.GetRealData(Child(copy, 0), 0), wrapper.GetRealData(Child(copy, 0), 1), wrapper.GetRealData(Child(copy, 1), 0), wrapper.GetRealData(Child(copy, 1), 1), wrapper.GetRealData(Child(copy, 2)), wrapper.GetRealData(Child(copy, 3)) });
            Assert.Equal(1, Module1.DataIsEmpty((bXMLData*)((byte*)Child(copy, 4) + 8)));
            Assert.Equal(4, Module1.DataType((bXMLData*)((byte*)Child(copy, 5) + 8)));
            // An attribute's bXMLData sits at byte 4, while an element's sits at byte 8.
            Assert.Equal(3, Module1.DataType((bXMLData*)((byte*)Module1.ElementGetAttrib((bXMLElement*)copy, 9) + 4)));
            Assert.Equal(12, Module1.DataGetReal((bXMLData*)((byte*)Module1.ElementGetAttrib((bXMLElement*)copy, 9) + 4), 0));
            // There are two attributes: the index one and the text one named a.
            Assert.Equal(2, Module1.ElementAttribCount((bXMLElement*)copy));
            Module1.ElementDestroy((bXMLElement*)copy);
            Module1.delete((void*)copy);
        }
    }

    [Fact]
    public void ChildPositionsPastTheEndAreZero()
    {
        using (var wrapper = Build(2))
        {
            IntPtr root = wrapper.RootElement();
            wrapper.bXMLElement_Compress(root);
            // The compressed root's chunk pointer is read from byte 28 of the element, through
            // uint so the address is not sign-extended.
            bXMLChunk* chunk = (bXMLChunk*)(uint)(*(int*)((byte*)root + 28));
            ulong second = Module1.ChunkChild(chunk, 1, 0uL);
            Assert.NotEqual(0uL, second);
            Assert.Equal(Module1.ChunkChild(chunk, 0, 0uL), Module1.ChunkChildByTag(chunk, wrapper.Tag(Item), 0uL));
            // With two children, index 2 and index -1 both give position 0, meaning none; a root
            // tag likewise matches no child.
            Assert.Equal(0uL, Module1.ChunkChild(chunk, 2, 0uL));
            Assert.Equal(0uL, Module1.ChunkChild(chunk, -1, 0uL));
            Assert.Equal(0uL, Module1.ChunkChildByTag(chunk, wrapper.Tag(Root), 0uL));
            // Starting from the second child's position asks for a child beneath it: asking for
            // index 1 there gives 0, and its own count is 1, its value child.
            Assert.Equal(0uL, Module1.ChunkChild(chunk, 1, second));
            Assert.Equal(1, Module1.ChunkChildCount(chunk, second));
        }
    }
}
