using System;

internal partial class Module1
{
	/// <summary>
	/// The first 4 bytes of a binary file: "bXM1".
	/// </summary>
	internal const int BinaryMagic = 0x314D5862;

	internal unsafe static void* StreamHandle(bXMLFileStream* f)
	{
		return (void*)(uint)(*(int*)((byte*)f + 8));
	}

	/// <summary>
	/// Opens the file named at offset 56 for reading (read set) or writing from empty. Returns 0
	/// when it cannot.
	/// </summary>
	internal unsafe static int StreamOpen(bXMLFileStream* f, int read)
	{
		char* name = TextAt((bXMLText*)((byte*)f + 56), 0);
		if (name == null)
		{
			return 0;
		}
		// GENERIC_READ and OPEN_EXISTING, or GENERIC_WRITE and CREATE_ALWAYS; FILE_SHARE_READ.
		void* handle = CreateFileW(name, (read != 0) ? 0x80000000u : 0x40000000u, 1u, null, (read != 0) ? 3u : 2u, 128u, null);
		if ((int)handle == -1)
		{
			return 0;
		}
		*(int*)((byte*)f + 8) = (int)handle;
		*(int*)((byte*)f + 20) = (read != 0) ? 1 : 0;
		return 1;
	}

	/// <summary>
	/// Reads len bytes at pos into buf and returns how many came; offset 24 then stands after them.
	/// </summary>
	internal unsafe static uint StreamReadAt(bXMLFileStream* f, ulong pos, void* buf, uint len)
	{
		int high = (int)(pos >> 32);
		uint done = 0u;
		SetFilePointer(StreamHandle(f), (int)pos, &high, 0u);
		ReadFile(StreamHandle(f), buf, len, &done, null);
		*(long*)((byte*)f + 24) = (long)(pos + done);
		return done;
	}

	/// <summary>
	/// Writes len bytes of buf at pos and returns how many went; offset 24 then stands after them.
	/// </summary>
	internal unsafe static uint StreamWriteAt(bXMLFileStream* f, ulong pos, void* buf, uint len)
	{
		int high = (int)(pos >> 32);
		uint done = 0u;
		SetFilePointer(StreamHandle(f), (int)pos, &high, 0u);
		WriteFile(StreamHandle(f), buf, len, &done, null);
		*(long*)((byte*)f + 24) = (long)(pos + done);
		return done;
	}

	internal unsafe static void TextAppendInt(bXMLText* f, int value)
	{
		char* digits = stackalloc char[12];
		_itow_s(value, digits, 12u, 10);
		TextConcat(f, digits);
	}

	/// <summary>
	/// Appends value with precision significant digits, and ".0" after a whole number so that it
	/// reads as a real.
	/// </summary>
	internal unsafe static void TextAppendReal(bXMLText* f, double value, int precision)
	{
		sbyte* digits = stackalloc sbyte[32];
		_gcvt_s(digits, 32u, value, precision);
		bool whole = true;
		for (sbyte* digit = digits; *digit != 0; digit++)
		{
			TextConcat(f, (char)*digit);
			whole = whole && (*digit == '-' || (*digit >= '0' && *digit <= '9'));
		}
		if (whole)
		{
			TextAppend(f, ".0");
		}
	}

	/// <summary>
	/// Appends the value as XML text: text with &amp; &lt; &gt; and " escaped, numbers in decimal,
	/// array items separated by spaces.
	/// </summary>
	internal unsafe static void TextAppendData(bXMLText* f, bXMLData* data)
	{
		uint items = (uint)(*(int*)((byte*)data + 4));
		for (int index = 0; index < DataCount(data); index++)
		{
			if (index > 0 && DataType(data) != 0)
			{
				TextConcat(f, ' ');
			}
			switch (DataType(data))
			{
			case 0:
				char item = ((char*)items)[index];
				string escaped = item switch
				{
					'&' => "&amp;",
					'<' => "&lt;",
					'>' => "&gt;",
					'"' => "&quot;",
					_ => null,
				};
				if (escaped != null)
				{
					TextAppend(f, escaped);
				}
				else
				{
					TextConcat(f, item);
				}
				break;
			case 1:
				TextAppendReal(f, *(float*)((byte*)data + 4), 7);
				break;
			case 4:
				TextAppendReal(f, ((double*)items)[index], 15);
				break;
			case 5:
				TextAppendInt(f, ((int*)items)[index]);
				break;
			default:
				TextAppendInt(f, (int)items);
				break;
			}
		}
	}

	/// <summary>
	/// Writes the element with its attributes, data and children, or as &lt;a/&gt; with neither data
	/// nor children. A compressed element is locked while it is written.
	/// </summary>
	internal unsafe static void ElementWriteXml(bXMLFile* f, bXMLElement* element, bXMLText* line)
	{
		if (FileElementFilter(f, element) == 0)
		{
			return;
		}
		FileElementHook(f, element);
		int expanded = (*(int*)((byte*)element + 28) != 0 && ElementChildCount(element) == 0) ? 1 : 0;
		if (expanded != 0)
		{
			ElementIncrement(element);
		}
		bXMLFileStream* stream = (bXMLFileStream*)((byte*)f + 24);
		bXMLDictionary* dictionary = (bXMLDictionary*)((byte*)FileGetDoc(f) + 8);
		char* name = DictionaryGet(dictionary, *(int*)((byte*)element + 4));
		bXMLData* data = (bXMLData*)((byte*)element + 8);
		TextClear(line);
		TextAppend(TextAppend(line, '<'), name);
		for (int index = 0; index < ElementAttribCount(element); index++)
		{
			bXMLAttrib* attribute = ElementAttrib(element, index);
			TextAppend(TextAppend(line, ' '), DictionaryGet(dictionary, *(int*)attribute));
			TextAppendData(TextAppend(line, "=\""), (bXMLData*)((byte*)attribute + 4));
			TextAppend(line, '"');
		}
		if (DataIsEmpty(data) != 0 && ElementChildCount(element) == 0)
		{
			StreamWriteText(stream, TextAppend(line, "/>\n"));
		}
		else
		{
			TextAppendData(TextAppend(line, '>'), data);
			if (DataIsEmpty(data) != 0)
			{
				TextAppend(line, '\n');
			}
			StreamWriteText(stream, line);
			for (int index = 0; index < ElementChildCount(element); index++)
			{
				ElementWriteXml(f, ElementChild(element, index), line);
			}
			TextClear(line);
			StreamWriteText(stream, TextAppend(TextAppend(TextAppend(line, "</"), name), ">\n"));
		}
		if (expanded != 0)
		{
			ElementDecrement(element, 0);
		}
	}

	/// <summary>
	/// Writes the whole document to the file's name as XML, one byte a character as StreamWriteText
	/// writes it, which the declaration names. Returns 0 when there is no document or the file
	/// cannot be opened.
	/// </summary>
	internal unsafe static int FileWriteXml(bXMLFile* f)
	{
		bXMLDoc* doc = FileGetDoc(f);
		bXMLFileStream* stream = (bXMLFileStream*)((byte*)f + 24);
		if (doc == null || StreamOpen(stream, 0) == 0)
		{
			return 0;
		}
		bXMLHeader* header = stackalloc bXMLHeader[1];
		bXMLText* line = stackalloc bXMLText[1];
		BlockClear(header, 24);
		BlockClear(line, 12);
		fixed (char* encoding = "ISO-8859-1")
		{
			HeaderSet(header, 1.0, encoding);
		}
		TextAppendData(TextAppend(line, "<?xml version=\""), (bXMLData*)header);
		TextAppendData(TextAppend(line, "\" encoding=\""), (bXMLData*)((byte*)header + 12));
		StreamWriteText(stream, TextAppend(line, "\"?>\n"));
		uint root = (uint)(*(int*)((byte*)doc + 4));
		if (root != 0)
		{
			ElementWriteXml(f, (bXMLElement*)root, line);
		}
		StreamClose(stream);
		TextDestroy(line);
		DataDestroy((bXMLData*)((byte*)header + 12));
		return 1;
	}

	/// <summary>
	/// Writes the document to the file's name in binary form: the magic, the dictionary's word
	/// count, their length in bytes and the words, then the root's record, marked with the file's
	/// key tags. Returns 0 when there is no document or the file cannot be opened.
	/// </summary>
	internal unsafe static int FileWriteBinary(bXMLFile* f)
	{
		bXMLDoc* doc = FileGetDoc(f);
		bXMLFileStream* stream = (bXMLFileStream*)((byte*)f + 24);
		if (doc == null || StreamOpen(stream, 0) == 0)
		{
			return 0;
		}
		bXMLDictionary* dictionary = (bXMLDictionary*)((byte*)doc + 8);
		bXMLChunk* record = stackalloc bXMLChunk[1];
		BlockClear(record, 24);
		int* head = stackalloc int[3];
		head[0] = BinaryMagic;
		head[1] = *(int*)dictionary;
		head[2] = (int)(*(long*)((byte*)dictionary + 8));
		ChunkWrite(record, head, 12u);
		ChunkWrite(record, BufferAt((bXMLBuffer*)((byte*)dictionary + 16), 0u), (uint)head[2]);
		uint root = (uint)(*(int*)((byte*)doc + 4));
		if (root != 0)
		{
			RecordWrite(record, (bXMLElement*)root, (bXMLTagArray*)((byte*)f + 8));
		}
		StreamWriteAt(stream, 0uL, BufferAt((bXMLBuffer*)record, 0u), (uint)(*(long*)((byte*)record + 16)));
		StreamClose(stream);
		ChunkDestroy(record);
		return 1;
	}

	/// <summary>
	/// Checks the value in record form at pos and moves pos past it. Returns 0 when its type is
	/// unknown or its items run past end.
	/// </summary>
	internal unsafe static int DataCheck(byte* bytes, uint* pos, uint end)
	{
		if (end - *pos < 8u || (uint)(*(int*)(bytes + *pos)) > 5u)
		{
			return 0;
		}
		uint itemSize = RecordItemSize(*(int*)(bytes + *pos));
		if (itemSize != 0 && (uint)(*(int*)(bytes + *pos + 4)) > (end - *pos - 8) / itemSize)
		{
			return 0;
		}
		*pos = *pos + RecordDataSize(bytes + *pos);
		return 1;
	}

	/// <summary>
	/// Checks that the record at pos of a file lies whole before end, with its tags and attribute
	/// names below words and its children filling it exactly.
	/// </summary>
	internal unsafe static int RecordCheck(byte* bytes, uint pos, uint end, int words)
	{
		if (end - pos < 16u)
		{
			return 0;
		}
		byte* record = bytes + pos;
		uint size = *(uint*)(record + 12);
		if (size < 16u || size > end - pos || (uint)(*(int*)record) >= (uint)words)
		{
			return 0;
		}
		end = pos + size;
		pos = pos + 16u;
		if (DataCheck(bytes, &pos, end) == 0)
		{
			return 0;
		}
		for (int count = *(int*)(record + 4) & 0x3FFFFFFF; count > 0; count--)
		{
			if (end - pos < 4u || (uint)(*(int*)(bytes + pos)) >= (uint)words)
			{
				return 0;
			}
			pos = pos + 4u;
			if (DataCheck(bytes, &pos, end) == 0)
			{
				return 0;
			}
		}
		for (int count = *(int*)(record + 8); count > 0; count--)
		{
			if (RecordCheck(bytes, pos, end, words) == 0)
			{
				return 0;
			}
			pos = pos + *(uint*)(bytes + pos + 12);
		}
		return (pos == end) ? 1 : 0;
	}

	/// <summary>
	/// Reads a file that FileWriteBinary wrote: its words go into the document's dictionary through
	/// DictionaryAdd, so that its tags translate to this document's, and its root replaces the
	/// document's. Returns 0, leaving the document as it was, for any other or damaged file.
	/// </summary>
	internal unsafe static int DocReadBinary(bXMLDoc* f, bXMLFileStream* stream)
	{
		int result = 0;
		uint size = GetFileSize(StreamHandle(stream), null);
		byte* bytes = (byte*)malloc(size);
		if (bytes == null || size < 12u || StreamRead(stream, bytes, size) != size || *(int*)bytes != BinaryMagic)
		{
			free(bytes);
			return 0;
		}
		int words = *(int*)(bytes + 4);
		uint length = *(uint*)(bytes + 8);
		uint start = 12u + length;
		// The words fill length bytes exactly, the last one ending in its terminator.
		int ends = (length <= size - 12u && (length & 1u) == 0 && (length == 0 || *(char*)(bytes + start - 2) == 0)) ? 0 : -1;
		for (uint index = 0u; ends >= 0 && index < length >> 1; index++)
		{
			ends = ends + ((((char*)(bytes + 12))[index] == 0) ? 1 : 0);
		}
		if (ends >= 0 && ends == words
			&& (start == size || (RecordCheck(bytes, start, size, words) != 0 && *(uint*)(bytes + start + 12) == size - start)))
		{
			int* tags = (int*)malloc((uint)(words << 2));
			char* word = (char*)(bytes + 12);
			for (int index = 0; index < words; index++)
			{
				tags[index] = DictionaryAdd((bXMLDictionary*)((byte*)f + 8), word);
				word = word + TextLength(word) + 1;
			}
			uint root = (uint)(*(int*)((byte*)f + 4));
			if (root != 0)
			{
				ElementDestroy((bXMLElement*)root);
				delete((void*)root);
			}
			*(int*)((byte*)f + 4) = (start < size) ? (int)ElementRead(bytes + start, tags) : 0;
			free(tags);
			result = 1;
		}
		free(bytes);
		return result;
	}
}
