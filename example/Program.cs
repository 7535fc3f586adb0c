/*
 * Builds a small tree of elements with text, numbers, arrays and attributes, then saves it twice
 * from one wrapper: as XML and, after renaming the file, in binary form. A second wrapper
 * registers the same tag names, reads the binary file and hands its root to Print. Print walks the
 * tree recursively, printing one indented line per element with its child count, its first values
 * and any numeric attributes. Tag numbers are positions in TagNames, and both wrappers and Print
 * rely on that.
 */
using System;
using System.IO;
using bXMLManaged;

/// <summary>
/// Builds a small document, writes it as XML and in binary form to the folder given, then reads the
/// binary file back through a second wrapper and prints the tree it holds.
/// </summary>
static class Program
{
    static readonly string[] TagNames = { "plant", "unit", "pump", "flow", "speeds", "counts", "note", "power", "stages" };

    static unsafe void Main(string[] args)
    {
        // With no argument, both files go to the current directory.
        string folder = (args.Length > 0) ? args[0] : ".";
        string xmlFile = Path.Combine(folder, "plant.xml");
        string binaryFile = Path.Combine(folder, "plant.bxml");
        using (bXMLWrapper writer = new bXMLWrapper(xmlFile, TagNames.Length))
        {
            for (int tag = 0; tag < TagNames.Length; tag++)
            {
                writer.AddTag(tag, TagNames[tag]);
            }
            IntPtr root = writer.AddRootElement(0);
            writer.SetTextAttribute(root, "site", "North & South");
            IntPtr unit = writer.AddChildElement(root, 1);
            writer.SetText(unit, "Unit <A>");
            writer.SetIntAttribute(unit, 8, 3);
            IntPtr pump = writer.AddChildElement(unit, 2);
            writer.SetBool(pump, true);
            writer.SetRealAttribute(pump, 7, 7.5);
            writer.SetReal(writer.AddChildElement(pump, 3), 12.25);
            double[] speeds = { 1450, 2900.5 };
            // Pins the array so its address stays fixed for the call that takes the raw pointer.
            fixed (double* items = speeds)
            {
                writer.SetRealArray(writer.AddChildElement(pump, 4), items, speeds.Length);
            }
            int[] counts = { 4, 8, 15 };
            fixed (int* items = counts)
            {
                writer.SetIntArray(writer.AddChildElement(pump, 5), items, counts.Length);
            }
            writer.bXMLElement_AddChild(root, "note", "42");
            writer.bXMLFile_WriteXML();
            // The same document is saved a second time under the binary name.
            writer.bXMLFile_SetFilename(binaryFile);
            writer.bXMLFile_WriteBinary();
        }
        using (bXMLWrapper reader = new bXMLWrapper(binaryFile, TagNames.Length))
        {
            for (int tag = TagNames.Length - 1; tag >= 0; tag--)
            {
                reader.AddTag(tag, TagNames[tag]);
            }
            reader.bXMLFile_ReadBinary();
            Print(reader, reader.RootElement(), 0, "");
        }
        Console.WriteLine("Wrote " + xmlFile + " and " + binaryFile);
    }

    /// <summary>
    /// tag must be a valid index into TagNames, since it picks the label printed for the element.
    /// </summary>
    static void Print(bXMLWrapper reader, IntPtr element, int tag, string indent)
    {
        string line = indent + TagNames[tag] + ": " + reader.ChildCount(element) + " children, values";
        // Stops at the first NaN, or after three values, whichever comes first.
        for (int index = 0; index < 3 && !double.IsNaN(reader.GetRealData(element, index)); index++)
        {
            line += " " + reader.GetRealData(element, index);
        }
        for (int name = 0; name < TagNames.Length; name++)
        {
            // Attribute names are tag numbers here, so every tag is tried as a name and a NaN
            // result is skipped as absent.
            if (!double.IsNaN(reader.GetRealAttribute(element, name)))
            {
                line += ", " + TagNames[name] + "=" + reader.GetRealAttribute(element, name);
            }
        }
        Console.WriteLine(line);
        // Only the first child with each tag is printed, and children come out in tag order rather
        // than document order.
        for (int child = 0; child < TagNames.Length; child++)
        {
            IntPtr found = reader.GetChildByTag(element, child);
            if (found != IntPtr.Zero)
            {
                Print(reader, found, child, indent + "  ");
            }
        }
    }
}
