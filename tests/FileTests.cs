/*
 * Writes one small tree to XML and binary files and reads it back: XML output is loaded with
 * XmlDocument and checked by AssertTree, and binary output is read into a wrapper whose tag table
 * was filled in the other order. Build sets up the tree and its tag indices, while Reader sets up
 * only the tag table. Further tests cover key and compressed elements, failed reads that must
 * leave the document unchanged, and writes into a missing folder. The last test reads a file
 * larger than two 65536-byte windows, first through a wrapper and then through the native stream
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using bXMLManaged;
using Xunit;

public unsafe class FileTests
{
    /// <summary>
    /// Tag words in index order; the constants below name the same indices.
    /// </summary>
    static readonly string[] Names = { "doc", "group", "item", "list", "id", "label" };
    const int Doc = 0, Group = 1, Item = 2, List = 3, Id = 4, Label = 5;

    static string TempPath(string ending)
    {
        // The ending is appended to a fresh GUID, so an empty ending gives an extensionless name,
        // used below as a folder that does not exist.
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ending);
    }

    /// <summary>
    /// doc label="a &lt;b&gt; &amp; &quot;c&quot;" holding a group of two items (text, id) and an
    /// empty item, a list of reals and a list of ints.
    /// </summary>
    static bXMLWrapper Build(string file)
    {
        var wrapper = new bXMLWrapper(file, Names.Length);
        for (int tag = 0; tag < Names.Length; tag++)
        {
            wrapper.AddTag(tag, Names[tag]);
        }
        IntPtr doc = wrapper.AddRootElement(Doc);
        // The label holds each character that XML escapes in an attribute, so the round trip
        // checks escaping.
        wrapper.SetTextAttribute(doc, Label, "a <b> & \"c\"");
        IntPtr group = wrapper.AddChildElement(doc, Group);
        for (int id = 1; id <= 2; id++)
        {
            IntPtr item = wrapper.AddChildElement(group, Item);
            wrapper.SetText(item, "item " + id);
            wrapper.SetIntAttribute(item, Id, id);
        }
        // This item gets no data, children or attributes, so it must be written as an empty
        // element.
        wrapper.AddChildElement(doc, Item);
        double[] reals = { 0.5, -1 };
        int[] ints = { 7, -8, 9 };
        fixed (double* items = reals)
        {
            // Two list elements share a tag: the first holds reals and the second ints, and
            // AssertTree tells them apart by order.
            wrapper.SetRealArray(wrapper.AddChildElement(doc, List), items, 2);
        }
        fixed (int* items = ints)
        {
            wrapper.SetIntArray(wrapper.AddChildElement(doc, List), items, 3);
        }
        return wrapper;
    }

    /// <summary>
    /// A wrapper on file with the tags added in the other order, so its indices differ from the
    /// writer's.
    /// </summary>
    static bXMLWrapper Reader(string file)
    {
        var wrapper = new bXMLWrapper(file, Names.Length);
        // Adding the words from last to first gives each tag a different dictionary index than
        // Build does, so a binary read has to match tags by word.
        for (int tag = Names.Length - 1; tag >= 0; tag--)
        {
            wrapper.AddTag(tag, Names[tag]);
        }
        return wrapper;
    }

    static void AssertTree(XmlElement doc)
    {
        Assert.Equal("doc", doc.Name);
        // Attribute text must come back unescaped, exactly as it was set.
        Assert.Equal("a <b> & \"c\"", doc.GetAttribute("label"));
        XmlNodeList items = doc.SelectNodes("group/item");
        Assert.Equal(2, items.Count);
        Assert.Equal("item 2", items[1].InnerText);
        Assert.Equal("2", ((XmlElement)items[1]).GetAttribute("id"));
        XmlElement empty = (XmlElement)doc.SelectSingleNode("item");
        Assert.True(empty.IsEmpty);
        XmlNodeList lists = doc.SelectNodes("list");
        // Reals are written with a decimal part (-1 as -1.0) and ints without, separated by single
        // spaces.
        Assert.Equal("0.5 -1.0", lists[0].InnerText);
        Assert.Equal("7 -8 9", lists[1].InnerText);
    }

    [Fact]
    public void WriteXmlFromAWrapperMadeWithAFileName()
    {
        string file = TempPath(".xml");
        using (var wrapper = Build(file))
        {
            IntPtr group = wrapper.GetChildByTag(wrapper.RootElement(), Group);
            // Compressing hides the group's children from ChildCount, yet WriteXML still writes
            // both items, as AssertTree confirms after loading.
            wrapper.bXMLElement_Compress(group);
            wrapper.bXMLFile_WriteXML();
            Assert.Equal(0, wrapper.ChildCount(group));
        }
        var xml = new XmlDocument();
        xml.Load(file);
        Assert.Equal("ISO-8859-1", ((XmlDeclaration)xml.FirstChild).Encoding);
        AssertTree(xml.DocumentElement);
        File.Delete(file);
    }

    [Fact]
    public void WriteXmlFromAWrapperGivenItsFileLater()
    {
        string file = TempPath(".xml");
        using (var wrapper = new bXMLWrapper())
        {
            // This wrapper starts without a file and is given one in the order below; its data
            // text holds "<", which the writer must escape.
            IntPtr root = wrapper.bXMLElement_SetRootElement("root", "1 < 2");
            wrapper.SetRealAttribute(root, "scale", 2);
            wrapper.Create_bXMLFile();
            wrapper.bXMLFile_SetFilename(file);
            wrapper.bXMLFile_SetDocument();
            wrapper.bXMLFile_WriteXML();
            // Writing leaves the tree in place, so the root is unchanged.
            Assert.Equal(root, wrapper.RootElement());
        }
        var xml = new XmlDocument();
        xml.Load(file);
        Assert.Equal("1 < 2", xml.DocumentElement.InnerText);
        // A real attribute set to 2 is written as "2.0".
        Assert.Equal("2.0", xml.DocumentElement.GetAttribute("scale"));
        File.Delete(file);
    }

    [Fact]
    public void BinaryReadsBackUnderTheReadersTags()
    {
        string file = TempPath(".bxml");
        using (var writer = Build(file))
        {
            // The using block disposes the writer before the reader opens the same file.
            writer.bXMLFile_WriteBinary();
        }
        using (var reader = Reader(file))
        {
            reader.bXMLFile_ReadBinary();
            IntPtr doc = reader.RootElement();
            // Byte 4 of the element holds its tag's dictionary index, and it equals the reader's
            // index for "doc", not the writer's, so tags were remapped by word.
            Assert.Equal(reader.Tag(Doc), *(int*)((byte*)doc + 4));
            Assert.Equal(4, reader.ChildCount(doc));
            IntPtr group = reader.GetChildByTag(doc, Group);
            Assert.Equal(2, reader.ChildCount(group));
            IntPtr item = reader.GetChildByTag(group, Item);
            Assert.Equal(1, reader.GetRealAttribute(item, Id));
            // Byte 12 of the item holds a pointer to its text.
            Assert.Equal("item 1", new string((char*)*(int*)((byte*)item + 12)));
            IntPtr list = reader.GetChildByTag(doc, List);
            Assert.Equal(-1, reader.GetRealData(list, 1));
        }
        // A wrapper with no tag table still reads the whole structure from the file.
        using (var untagged = new bXMLWrapper())
        {
            untagged.Create_bXMLFile();
            untagged.bXMLFile_SetFilename(file);
            untagged.bXMLFile_ReadBinary();
            Assert.Equal(4, untagged.ChildCount(untagged.RootElement()));
        }
        File.Delete(file);
    }

    [Fact]
    public void KeyElementsAndCompressedOnesComeBackCompressed()
    {
        string file = TempPath(".bxml");
        using (var writer = Build(file))
        {
            IntPtr doc = writer.RootElement();
            // Adds a nested doc element holding a list and compresses it, so the file holds a
            // compressed element besides the key element.
            writer.AddChildElement(writer.AddChildElement(doc, Doc), List);
            writer.bXMLElement_Compress(writer.GetChildByTag(doc, Doc));
            writer.bXMLFile_AddKeyElement("group");
            writer.bXMLFile_WriteBinary();
        }
        using (var reader = Reader(file))
        {
            reader.bXMLFile_ReadBinary();
            IntPtr doc = reader.RootElement();
            IntPtr group = reader.GetChildByTag(doc, Group);
            IntPtr compressed = reader.GetChildByTag(doc, Doc);
            // Both the key element and the compressed one come back with no visible children until
            // locked.
            Assert.Equal(0, reader.ChildCount(group));
            Assert.Equal(0, reader.ChildCount(compressed));
            // Lock makes the children and their attributes reachable; each Lock is paired with an
            // Unlock.
            reader.Lock(group);
            Assert.Equal(2, reader.ChildCount(group));
            Assert.Equal(1, reader.GetRealAttribute(reader.GetChildByTag(group, Item), Id));
            reader.Unlock(group, false);
            reader.Lock(compressed);
            Assert.NotEqual(IntPtr.Zero, reader.GetChildByTag(compressed, List));
            reader.Unlock(compressed, false);
        }
        File.Delete(file);
    }

    [Fact]
    public void BadFilesLeaveTheDocumentAsItWas()
    {
        string xmlFile = TempPath(".xml");
        string binaryFile = TempPath(".bxml");
        using (var writer = Build(xmlFile))
        {
            writer.bXMLFile_WriteXML();
            writer.bXMLFile_SetFilename(binaryFile);
            writer.bXMLFile_WriteBinary();
        }
        byte[] whole = File.ReadAllBytes(binaryFile);
        string cut = TempPath(".bxml");
        // Built with a path that does not exist, so the first read fails to open the file; the
        // next reads try the XML file and then damaged binary copies.
        using (var reader = Build(TempPath(".missing")))
        {
            IntPtr root = reader.RootElement();
            // Root and size before any read; the final assertions check that no failed read
            // changed them.
            int size = reader.bXMLDoc_GetSize();
            reader.bXMLFile_ReadBinary();
            reader.bXMLFile_SetFilename(xmlFile);
            reader.bXMLFile_ReadBinary();
            // Lengths run from an empty file through a few short cuts to one byte short of the
            // whole file.
            foreach (int length in new[] { 0, 3, 12, 40, whole.Length / 2, whole.Length - 1 })
            {
                File.WriteAllBytes(cut, whole.Take(length).ToArray());
                reader.bXMLFile_SetFilename(cut);
                reader.bXMLFile_ReadBinary();
            }
            // The start offset is 12 bytes plus the value stored at byte 8 of the file; the ints
            // at start, start + 8 and start + 16 are each overwritten with 1000 in turn.
            int start = 12 + BitConverter.ToInt32(whole, 8);
            foreach (int offset in new[] { start, start + 8, start + 16 })
            {
                byte[] damaged = (byte[])whole.Clone();
                BitConverter.GetBytes(1000).CopyTo(damaged, offset);
                File.WriteAllBytes(cut, damaged);
                // The file name is still the cut path set in the loop above, so each damaged copy
                // is read from there.
                reader.bXMLFile_ReadBinary();
            }
            Assert.Equal(root, reader.RootElement());
            Assert.Equal(size, reader.bXMLDoc_GetSize());
        }
        File.Delete(xmlFile);
        File.Delete(binaryFile);
        File.Delete(cut);
    }

    [Fact]
    public void WriteToAMissingFolderWritesNothing()
    {
        // The folder part is a fresh GUID path that does not exist, so both writes must fail
        // without throwing or creating the file.
        string file = Path.Combine(TempPath(""), "doc.xml");
        using (var wrapper = Build(file))
        {
            wrapper.bXMLFile_WriteXML();
            wrapper.bXMLFile_WriteBinary();
        }
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void LargeBinaryFileReadsAcrossBufferWindows()
    {
        string file = TempPath(".bxml");
        using (var writer = Build(file))
        {
            IntPtr group = writer.GetChildByTag(writer.RootElement(), Group);
            // Ids 3 to 5000 join the two items from Build, giving 5000 items in the group.
            for (int id = 3; id <= 5000; id++)
            {
                writer.SetIntAttribute(writer.AddChildElement(group, Item), Id, id);
            }
            writer.bXMLFile_WriteBinary();
        }
        // The file exceeds two 65536-byte windows, so the read has to cross window edges.
        Assert.True(new FileInfo(file).Length > 2 * 65536);
        using (var reader = Reader(file))
        {
            reader.bXMLFile_ReadBinary();
            IntPtr group = reader.GetChildByTag(reader.RootElement(), Group);
            Assert.Equal(5000, reader.ChildCount(group));
            // The child at index 4999 has id 5000, so no item was dropped or reordered across the
            // windows.
            Assert.Equal(5000, reader.GetRealAttribute((IntPtr)Module1.ElementChild((bXMLElement*)group, 4999), Id));
        }
        // Asked for more than the file holds, the read ends at the end of the file.
        bXMLFile* opened = nativeWrapper.bXMLFile_ctor((bXMLFile*)nativeWrapper.allocMemory(120));
        fixed (char* name = file)
        {
            nativeWrapper.bXMLFile_SetFilename(opened, name);
        }
        IntPtr stream = (IntPtr)((byte*)opened + 24);
        // Opens the stream with mode 1; the test expects a return of 1.
        Assert.Equal(1, Module1.StreamOpen((bXMLFileStream*)stream, 1));
        uint length = (uint)new FileInfo(file).Length;
        IntPtr into = Marshal.AllocHGlobal((int)length + 100);
        uint read = 0;
        // Reads on a background thread with a 10-second join, so a read that never ends fails the
        // test instead of hanging the run.
        var reading = new Thread(() => read = Module1.StreamRead((bXMLFileStream*)stream, (void*)into, length + 100)) { IsBackground = true };
        reading.Start();
        Assert.True(reading.Join(10000));
        // The result is the file length, not the requested length + 100.
        Assert.Equal(length, read);
        Marshal.FreeHGlobal(into);
        // Runs the destructor and then frees the memory, matching the construction above.
        nativeWrapper.bXMLFile_dtor(opened);
        nativeWrapper.delete(opened);
        File.Delete(file);
    }
}
