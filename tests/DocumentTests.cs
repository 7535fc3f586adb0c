/*
 * Exercises the in-memory document through bXMLWrapper and the Module1 helpers: tag tables that
 * map caller indices to dictionary words, element trees built by tag index or by name, element
 * data and attributes of several kinds, the size count, disposal and finalization, the dictionary,
 * the data cell and child-buffer growth. Wrappers made with a file name and tag count get AddTag
 * calls before any tag index is used, while the parameterless wrapper is driven by names alone.
 * Several tests read native structures through raw byte offsets and pointer casts, so they depend
 * on that memory layout.
 */
using System;
using System.IO;
using bXMLManaged;
using Xunit;

public unsafe class DocumentTests
{
    /// <summary>
    /// Builds a unique path in the temp folder so tests do not share a file; nothing is created on
    /// disk here.
    /// </summary>
    static string TempFile()
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
    }

    [Fact]
    public void TagTableMapsIndicesToDictionaryWords()
    {
        // The second argument matches the number of tag indices filled in below.
        using (var wrapper = new bXMLWrapper(TempFile(), 3))
        {
            wrapper.AddTag(0, "root");
            wrapper.AddTag(1, "item");
            // Adding the same word under another index reuses its dictionary entry, so tags 0 and
            // 2 both resolve to dictionary index 0, as the last assertion checks.
            wrapper.AddTag(2, "root");
            // Tag returns the word's dictionary index, not the caller's index; the first two words
            // get 0 and 1 because they are the first distinct words added.
            Assert.Equal(0, wrapper.Tag(0));
            Assert.Equal(1, wrapper.Tag(1));
            Assert.Equal(wrapper.Tag(0), wrapper.Tag(2));
        }
    }

    [Fact]
    public void TreeByTagNumber()
    {
        using (var wrapper = new bXMLWrapper(TempFile(), 2))
        {
            wrapper.AddTag(0, "root");
            wrapper.AddTag(1, "item");
            // AddRootElement and AddChildElement take the caller's tag index rather than a name
            // and return the new element's native address as an IntPtr.
            IntPtr root = wrapper.AddRootElement(0);
            IntPtr first = wrapper.AddChildElement(root, 1);
            wrapper.AddChildElement(root, 1);
            Assert.Equal(root, wrapper.RootElement());
            Assert.Equal(2, wrapper.ChildCount(root));
            // GetChildByTag returns the first child with that tag, so of two item children it
            // gives the one added first, and it returns IntPtr.Zero when there is none, as for the
            // childless first item.
            Assert.Equal(first, wrapper.GetChildByTag(root, 1));
            Assert.Equal(IntPtr.Zero, wrapper.GetChildByTag(first, 1));
        }
    }

    [Fact]
    public void TreeByName()
    {
        using (var wrapper = new bXMLWrapper())
        {
            // The second argument is element data given as text; "7" is read back below as the
            // number 7 by GetRealData.
            IntPtr root = wrapper.bXMLElement_SetRootElement("root", "7");
            IntPtr named = wrapper.bXMLElement_AddChild(root, "named");
            IntPtr withData = wrapper.bXMLElement_AddChild(root, "data", "2.5");
            // CreateElement makes an element outside the tree; it counts as root's child only
            // after the AddChild overload that takes an element attaches it.
            IntPtr detached = wrapper.bXMLElement_CreateElement("late");
            Assert.Equal(0, wrapper.ChildCount(detached));
            wrapper.bXMLElement_AddChild(root, detached);
            Assert.Equal(3, wrapper.ChildCount(root));
            Assert.Equal(7, wrapper.GetRealData(root));
            Assert.Equal(2.5, wrapper.GetRealData(withData));
            Assert.NotEqual(IntPtr.Zero, named);
            // Calling SetRootElement again replaces the root, so RootElement now returns the new
            // element.
            Assert.Equal(wrapper.bXMLElement_SetRootElement("other"), wrapper.RootElement());
        }
    }

    [Fact]
    public void ElementDataOfEveryKind()
    {
        using (var wrapper = new bXMLWrapper())
        {
            IntPtr element = wrapper.bXMLElement_SetRootElement("e");
            // Each setter replaces the previous data; text such as "1.5" or "-3" is parsed when
            // read as a real, and true reads back as 1.
            wrapper.Set(element, "1.5");
            Assert.Equal(1.5, wrapper.GetRealData(element));
            wrapper.SetText(element, "-3");
            Assert.Equal(-3, wrapper.GetRealData(element));
            wrapper.SetInt(element, 42);
            Assert.Equal(42, wrapper.GetRealData(element));
            wrapper.SetReal(element, 0.25);
            Assert.Equal(0.25, wrapper.GetRealData(element));
            wrapper.SetBool(element, true);
            Assert.Equal(1, wrapper.GetRealData(element));
            double[] reals = { 1.25, -2, 1e10 };
            fixed (double* items = reals)
            {
                wrapper.SetRealArray(element, items, 3);
            }
            // Changing the managed array after the call leaves the element's values as they were,
            // which shows the values were copied and the array need not stay pinned.
            reals[0] = 99;
            Assert.Equal(new[] { 1.25, -2, 1e10 }, new[] { wrapper.GetRealData(element, 0), wrapper.GetRealData(element, 1), wrapper.GetRealData(element, 2) });
            int[] ints = { 5, 6 };
            fixed (int* items = ints)
            {
                wrapper.SetIntArray(element, items, 2);
            }
            // The two-int array replaces the three reals, so index 2 is now past the end and reads
            // as NaN.
            Assert.Equal(6, wrapper.GetRealData(element, 1));
            Assert.True(double.IsNaN(wrapper.GetRealData(element, 2)));
        }
    }

    [Fact]
    public void AttributesByTagAndName()
    {
        using (var wrapper = new bXMLWrapper(TempFile(), 4))
        {
            wrapper.AddTag(0, "root");
            wrapper.AddTag(1, "count");
            wrapper.AddTag(2, "scale");
            wrapper.AddTag(3, "label");
            IntPtr root = wrapper.AddRootElement(0);
            // Attributes use the same tag indices as elements; the name overloads below find these
            // attributes by word and overwrite them instead of adding new ones.
            wrapper.SetIntAttribute(root, 1, 3);
            wrapper.SetRealAttribute(root, 2, 0.5);
            wrapper.SetTextAttribute(root, 3, "x");
            Assert.Equal(3, wrapper.GetRealAttribute(root, 1));
            Assert.Equal(0.5, wrapper.GetRealAttribute(root, 2));
            wrapper.SetIntAttribute(root, "count", 4);
            wrapper.SetRealAttribute(root, "scale", 1.5);
            wrapper.SetTextAttribute(root, "label", "9");
            Assert.Equal(4, wrapper.GetRealAttribute(root, 1));
            Assert.Equal(1.5, wrapper.GetRealAttribute(root, 2));
            // The text attribute "9" reads back as the real 9.
            Assert.Equal(9, wrapper.GetRealAttribute(root, 3));
            wrapper.SetAttribute(root, "label", "8");
            Assert.Equal(8, wrapper.GetRealAttribute(root, 3));
            // Setting a bool on the attribute that held an int replaces it; false reads back as 0.
            wrapper.SetBoolAttribute(root, "count", false);
            Assert.Equal(0, wrapper.GetRealAttribute(root, 1));
            // Three attributes remain after seven writes, because each write to an existing name
            // replaces its value.
            Assert.Equal(3, Module1.ElementAttribCount((bXMLElement*)root));
            IntPtr bare = wrapper.AddChildElement(root, 0);
            // An attribute the element does not have reads as NaN, not 0.
            Assert.True(double.IsNaN(wrapper.GetRealAttribute(bare, 1)));
        }
    }

    [Fact]
    public void SizeGrowsWithData()
    {
        using (var wrapper = new bXMLWrapper())
        {
            IntPtr root = wrapper.bXMLElement_SetRootElement("root");
            // Size with only the root and no data; the later sizes are compared against it.
            int empty = wrapper.bXMLDoc_GetSize();
            wrapper.SetText(root, "abcd");
            // Four UTF-16 characters at 2 bytes each add 4 × 2 = 8 bytes.
            Assert.Equal(empty + 8, wrapper.bXMLDoc_GetSize());
            wrapper.bXMLElement_AddChild(root, "child");
            // A new child adds at least 32 + 12 more bytes; this is a lower bound, not an exact
            // count.
            Assert.True(wrapper.bXMLDoc_GetSize() >= empty + 8 + 32 + 12);
        }
    }

    [Fact]
    public void DisposeReleasesOnceAndFinalizerReleasesTheRest()
    {
        // Made with a file so that Dispose has both a document and a file object to release.
        var wrapper = new bXMLWrapper(TempFile(), 1);
        wrapper.AddTag(0, "root");
        wrapper.AddChildElement(wrapper.AddRootElement(0), 0);
        wrapper.Dispose();
        // The repeated Dispose must not throw or crash; this test has no assertions and fails only
        // on such a fault.
        wrapper.Dispose();
        var withoutFile = new bXMLWrapper();
        withoutFile.bXMLElement_SetRootElement("root");
        withoutFile.Dispose();
        // Abandon leaves a wrapper unreferenced without Dispose; collecting and waiting for
        // pending finalizers makes its finalizer run inside this test, so a fault there shows up
        // here.
        Abandon();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Gives the wrapper a document and a file object, then drops it, so only the finalizer can
    /// release them.
    /// </summary>
    static void Abandon()
    {
        var wrapper = new bXMLWrapper(TempFile(), 1);
        wrapper.AddTag(0, "root");
        wrapper.AddRootElement(0);
        wrapper.Create_bXMLFile();
    }

    [Fact]
    public void DictionaryFindsWordsAndFoldsAsciiCaseOnlyWhenAsked()
    {
        // A zeroed 32-byte stack block serves as the dictionary, so the test can read and set its
        // fields by offset.
        byte* dictionary = stackalloc byte[32];
        Module1.BlockClear(dictionary, 32);
        fixed (char* ab = "ab", cd = "cd", upper = "CD", accent = "\u00e9", accentUpper = "\u00c9")
        {
            Assert.Equal(0, Module1.DictionaryAdd((bXMLDictionary*)dictionary, ab));
            Assert.Equal(1, Module1.DictionaryAdd((bXMLDictionary*)dictionary, cd));
            Assert.Equal(2, Module1.DictionaryAdd((bXMLDictionary*)dictionary, accent));
            // Lookups match case by default, so "CD" is not found.
            Assert.Equal(-1, Module1.DictionaryFind((bXMLDictionary*)dictionary, upper));
            *(int*)(dictionary + 28) = 1;
            // With the int at byte 28 set to 1, lookup folds ASCII case and finds "CD" at index 1,
            // but É still does not match é, so the folding covers ASCII letters only.
            Assert.Equal(1, Module1.DictionaryFind((bXMLDictionary*)dictionary, upper));
            Assert.Equal(-1, Module1.DictionaryFind((bXMLDictionary*)dictionary, accentUpper));
            // Adding a word that already matches returns the existing index, so the word count at
            // byte 0 stays 3 rather than growing to 4.
            Assert.Equal(1, Module1.DictionaryAdd((bXMLDictionary*)dictionary, upper));
            Assert.Equal(3, *(int*)dictionary);
            Assert.Equal("cd", new string(Module1.DictionaryGet((bXMLDictionary*)dictionary, 1)));
        }
        Module1.DictionaryClear((bXMLDictionary*)dictionary);
    }

    [Fact]
    public void DataCountsAndSizesFollowTheirType()
    {
        // The data cell takes 12 bytes; after DataInit it is empty, and an empty cell reads as
        // NaN.
        byte* data = stackalloc byte[12];
        Module1.DataInit((bXMLData*)data);
        Assert.Equal(1, Module1.DataIsEmpty((bXMLData*)data));
        Assert.True(double.IsNaN(Module1.DataGetReal((bXMLData*)data, 0)));
        fixed (char* text = "hello")
        {
            // The third argument is a character count, and 0 takes the whole string: "hello" gives
            // 5 characters and 5 × 2 = 10 extra bytes, while 2 keeps only two characters.
            Module1.DataSetText((bXMLData*)data, text, 0);
            Assert.Equal(5, Module1.DataCount((bXMLData*)data));
            Assert.Equal(10uL, Module1.DataExtraSize((bXMLData*)data));
            Module1.DataSetText((bXMLData*)data, text, 2);
            Assert.Equal(2, Module1.DataCount((bXMLData*)data));
        }
        double* reals = stackalloc double[3];
        // Three reals need 3 × 8 = 24 extra bytes; the same count of ints needs 3 × 4 = 12.
        Module1.DataSetRealArray((bXMLData*)data, (nint)reals, 3);
        Assert.Equal(24uL, Module1.DataExtraSize((bXMLData*)data));
        Module1.DataSetIntArray((bXMLData*)data, (nint)reals, 3);
        Assert.Equal(12uL, Module1.DataExtraSize((bXMLData*)data));
        // A single float is kept with no extra bytes and in single precision, so it reads back as
        // (double)0.1f rather than 0.1, and index 1 is past its one value.
        Module1.DataSetFloat((bXMLData*)data, 0.1);
        Assert.Equal(1, Module1.DataCount((bXMLData*)data));
        Assert.Equal(0uL, Module1.DataExtraSize((bXMLData*)data));
        Assert.Equal((double)0.1f, Module1.DataGetReal((bXMLData*)data, 0));
        Assert.True(double.IsNaN(Module1.DataGetReal((bXMLData*)data, 1)));
        // An index value also counts as data, so the cell is no longer empty and reads back as 7.
        Module1.DataSetIndex((bXMLData*)data, 7);
        Assert.Equal(0, Module1.DataIsEmpty((bXMLData*)data));
        Assert.Equal(7, Module1.DataGetReal((bXMLData*)data, 0));
    }

    [Fact]
    public void ChildArrayGrowsInStepsChosenFromItsCount()
    {
        using (var wrapper = new bXMLWrapper())
        {
            IntPtr root = wrapper.bXMLElement_SetRootElement("root");
            // Reads the child-buffer pointer stored at byte 20 of the element; the 32-bit cast
            // assumes 4-byte pointers.
            bXMLBuffer* children = (bXMLBuffer*)(uint)(*(int*)((byte*)root + 20));
            var sizes = new uint[61];
            // Records the buffer size after each add; index 0 stays unused so that sizes[n] is the
            // size with n children.
            for (int count = 1; count <= 60; count++)
            {
                wrapper.bXMLElement_AddChild(root, "c" + count);
                sizes[count] = Module1.BufferSize(children);
            }
            // With 5 children the buffer is 20 bytes and the sixth doubles it to 40; by 10
            // children it is 80 and by 51 it is 400, so the growth step changes with the count.
            Assert.Equal(20u, sizes[5]);
            Assert.Equal(40u, sizes[6]);
            Assert.Equal(80u, sizes[10]);
            Assert.Equal(400u, sizes[51]);
        }
    }
}
