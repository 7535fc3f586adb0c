using System;

internal partial class Module1
{
	/// <summary>
	/// Written by ElementArrayClear, AttribArrayClear, ChunkArrayClear and TextUnquote when they
	/// meet a slot they cannot reach.
	/// </summary>
	internal static int unreachableElement;

	internal static int unreachableAttrib;

	internal static int unreachableChunk;

	internal static char unreachableChar;

	/// <summary>
	/// Zeroes size bytes from f.
	/// </summary>
	internal unsafe static void BlockClear(void* f, int size)
	{
		for (int i = 0; i < size; i++)
		{
			((byte*)f)[i] = 0;
		}
	}

	/// <summary>
	/// Resizes the buffer to size bytes, keeping the bytes that fit. A size of 0 frees it.
	/// </summary>
	internal unsafe static void BufferResize(bXMLBuffer* f, uint size)
	{
		if (size == 0)
		{
			BufferFree(f);
			return;
		}
		void* data = realloc((void*)(uint)(*(int*)f), size);
		if (data != null)
		{
			*(int*)f = (int)data;
			*(int*)((byte*)f + 4) = (int)size;
		}
	}

	/// <summary>
	/// Copies up to len bytes from offset into target and returns how many it copied.
	/// </summary>
	internal unsafe static uint BufferRead(bXMLBuffer* f, void* target, uint offset, uint len)
	{
		uint size = BufferSize(f);
		if (offset >= size)
		{
			return 0u;
		}
		if (len > size - offset)
		{
			len = size - offset;
		}
		memmove(target, BufferAt(f, offset), len);
		return len;
	}

	internal unsafe static void BufferAssign(bXMLBuffer* f, bXMLBuffer* other)
	{
		uint size = BufferSize(other);
		BufferResize(f, size);
		if (size != 0)
		{
			memmove(BufferAt(f, 0u), BufferAt(other, 0u), size);
		}
	}

	internal unsafe static int* TagArrayAt(bXMLTagArray* f, int index)
	{
		return (int*)BufferAt((bXMLBuffer*)f, (uint)(index << 2));
	}

	/// <summary>
	/// Returns the position of tag in the array, or -1.
	/// </summary>
	internal unsafe static int TagArrayFind(bXMLTagArray* f, int tag)
	{
		for (int index = 0; index < TagArrayCount(f); index++)
		{
			if (*TagArrayAt(f, index) == tag)
			{
				return index;
			}
		}
		return -1;
	}

	internal unsafe static void TagArrayAdd(bXMLTagArray* f, int tag)
	{
		int count = TagArrayCount(f);
		BufferResize((bXMLBuffer*)f, (uint)((count + 1) << 2));
		*TagArrayAt(f, count) = tag;
		*(int*)((byte*)f + 8) = count + 1;
	}

	/// <summary>
	/// Counts the characters before the terminator.
	/// </summary>
	internal unsafe static int TextLength(char* text)
	{
		int length = 0;
		while (text[length] != 0)
		{
			length++;
		}
		return length;
	}

	internal unsafe static char* TextAt(bXMLText* f, int index)
	{
		return (char*)BufferAt((bXMLBuffer*)f, (uint)(index << 1));
	}

	/// <summary>
	/// The characters from index on, to be written out as they are.
	/// </summary>
	internal unsafe static char* TextChars(bXMLText* f, int index)
	{
		return TextAt(f, index);
	}

	/// <summary>
	/// Appends other. The buffer always holds a terminator after the length at offset 8.
	/// </summary>
	internal unsafe static void TextConcat(bXMLText* f, char* other)
	{
		if (other == null)
		{
			return;
		}
		int added = TextLength(other);
		int length = TextLength(f);
		BufferResize((bXMLBuffer*)f, (uint)((length + added + 1) << 1));
		memmove(TextAt(f, length), other, (uint)((added + 1) << 1));
		*(int*)((byte*)f + 8) = length + added;
	}

	internal unsafe static void TextConcat(bXMLText* f, char other)
	{
		char* text = stackalloc char[2];
		text[0] = other;
		text[1] = '\0';
		TextConcat(f, text);
	}

	internal unsafe static bXMLText* TextAppend(bXMLText* f, string other)
	{
		fixed (char* text = other)
		{
			TextConcat(f, text);
		}
		return f;
	}

	internal unsafe static void TextSet(bXMLText* f, char* other)
	{
		TextClear(f);
		TextConcat(f, other);
	}

	/// <summary>
	/// Drops front characters from the start of the text and back characters from its end.
	/// </summary>
	internal unsafe static void TextTrim(bXMLText* f, int front, int back)
	{
		int length = TextLength(f) - front - back;
		if (length <= 0)
		{
			TextClear(f);
			return;
		}
		char* text = TextAt(f, 0);
		memmove(text, text + front, (uint)(length << 1));
		text[length] = '\0';
		*(int*)((byte*)f + 8) = length;
	}

	/// <summary>
	/// Stores len characters of text, or with len 0 those up to the terminator. The copy keeps a
	/// terminator after them; the count is the number of characters, and no text leaves no block.
	/// </summary>
	internal unsafe static void DataSetText(bXMLData* f, char* data, int len)
	{
		DataClear(f);
		if (data != null && len == 0)
		{
			len = TextLength(data);
		}
		if (len > 0)
		{
			char* text = (char*)@new((uint)((len + 1) << 1));
			memmove(text, data, (uint)(len << 1));
			text[len] = '\0';
			*(int*)((byte*)f + 4) = (int)text;
			*(int*)((byte*)f + 8) = len;
		}
	}

	/// <summary>
	/// Stores a copy of the count doubles at the address data.
	/// </summary>
	internal unsafe static void DataSetRealArray(bXMLData* f, nint data, int count)
	{
		DataSetArray(f, 4, (void*)data, count, 8);
	}

	/// <summary>
	/// Stores a copy of the count ints at the address data.
	/// </summary>
	internal unsafe static void DataSetIntArray(bXMLData* f, nint data, int count)
	{
		DataSetArray(f, 5, (void*)data, count, 4);
	}

	internal unsafe static void DataSetArray(bXMLData* f, byte type, void* data, int count, int itemSize)
	{
		DataClear(f);
		*(byte*)f = type;
		if (count > 0)
		{
			void* items = @new((uint)(count * itemSize));
			memmove(items, data, (uint)(count * itemSize));
			*(int*)((byte*)f + 4) = (int)items;
			*(int*)((byte*)f + 8) = count;
		}
	}

	/// <summary>
	/// Gives item index as a double: text through _wtof, the items of the arrays, and the scalar
	/// types as item 0. NaN where there is no such item.
	/// </summary>
	internal unsafe static double DataGetReal(bXMLData* f, int index)
	{
		uint items = (uint)(*(int*)((byte*)f + 4));
		bool inArray = index >= 0 && index < *(int*)((byte*)f + 8);
		switch (*(byte*)f)
		{
		case 0:
			return (index == 0 && items != 0) ? _wtof((char*)items) : double.NaN;
		case 4:
			return inArray ? ((double*)items)[index] : double.NaN;
		case 5:
			return inArray ? ((int*)items)[index] : double.NaN;
		}
		if (index != 0)
		{
			return double.NaN;
		}
		if (*(byte*)f == 1)
		{
			return *(float*)((byte*)f + 4);
		}
		return *(int*)((byte*)f + 4);
	}

	/// <summary>
	/// Appends word after the others and returns its index.
	/// </summary>
	internal unsafe static int DictionaryAppend(bXMLDictionary* f, char* word)
	{
		uint bytes = (uint)((TextLength(word) + 1) << 1);
		uint used = (uint)(*(long*)((byte*)f + 8));
		bXMLBuffer* words = (bXMLBuffer*)((byte*)f + 16);
		BufferResize(words, used + bytes);
		memmove(BufferAt(words, used), word, bytes);
		*(long*)((byte*)f + 8) = used + bytes;
		*(int*)f = *(int*)f + 1;
		return *(int*)f - 1;
	}

	/// <summary>
	/// Returns word index, or null when there is none.
	/// </summary>
	internal unsafe static char* DictionaryGet(bXMLDictionary* f, int index)
	{
		char* entry = (char*)BufferAt((bXMLBuffer*)((byte*)f + 16), 0u);
		if (entry == null || index < 0 || index >= *(int*)f)
		{
			return null;
		}
		for (; index > 0; index--)
		{
			entry = entry + TextLength(entry) + 1;
		}
		return entry;
	}

	/// <summary>
	/// Builds a document in place with the given root (0 for none) and an empty dictionary that
	/// ignores case when ignoreCase is set.
	/// </summary>
	internal unsafe static bXMLDoc* DocInit(bXMLDoc* f, int root, int ignoreCase)
	{
		BlockClear(f, 56);
		*(int*)((byte*)f + 4) = root;
		*(int*)((byte*)f + 36) = ignoreCase;
		return f;
	}

	/// <summary>
	/// Frees the root element and the dictionary.
	/// </summary>
	internal unsafe static void DocDestroy(bXMLDoc* f)
	{
		uint root = (uint)(*(int*)((byte*)f + 4));
		if (root != 0)
		{
			ElementDestroy((bXMLElement*)root);
			delete((void*)root);
			*(int*)((byte*)f + 4) = 0;
		}
		DictionaryClear((bXMLDictionary*)((byte*)f + 8));
	}

	/// <summary>
	/// Builds an element in place: its tag, its text when data is given, its compressed form when
	/// chunk is given, and empty child and attribute arrays.
	/// </summary>
	internal unsafe static bXMLElement* ElementInit(bXMLElement* f, int tag, char* data, bXMLChunk* chunk)
	{
		*(int*)f = 0;
		*(int*)((byte*)f + 4) = tag;
		DataInit((bXMLData*)((byte*)f + 8));
		if (data != null)
		{
			DataSetText((bXMLData*)((byte*)f + 8), data, 0);
		}
		bXMLElementArray* children = (bXMLElementArray*)@new(12u);
		BlockClear(children, 12);
		*(int*)((byte*)f + 20) = (int)children;
		bXMLAttribArray* attributes = (bXMLAttribArray*)@new(12u);
		BlockClear(attributes, 12);
		*(int*)((byte*)f + 24) = (int)attributes;
		*(int*)((byte*)f + 28) = (int)chunk;
		return f;
	}

	/// <summary>
	/// Frees what the element owns: its data, attributes, children and compressed form.
	/// </summary>
	internal unsafe static void ElementDestroy(bXMLElement* f)
	{
		DataDestroy((bXMLData*)((byte*)f + 8));
		bXMLAttribArray* attributes = (bXMLAttribArray*)(uint)(*(int*)((byte*)f + 24));
		AttribArrayClear(attributes);
		delete(attributes);
		bXMLElementArray* children = (bXMLElementArray*)(uint)(*(int*)((byte*)f + 20));
		ElementArrayClear(children);
		delete(children);
		uint chunk = (uint)(*(int*)((byte*)f + 28));
		if (chunk != 0)
		{
			ChunkDestroy((bXMLChunk*)chunk);
			delete((void*)chunk);
		}
		*(int*)((byte*)f + 20) = 0;
		*(int*)((byte*)f + 24) = 0;
		*(int*)((byte*)f + 28) = 0;
	}

	/// <summary>
	/// Bytes the element owns below itself: its data, its attributes, each child with its 32 bytes,
	/// and its compressed form.
	/// </summary>
	internal unsafe static ulong ElementExtraSize(bXMLElement* f)
	{
		ulong size = DataExtraSize((bXMLData*)((byte*)f + 8));
		for (int index = 0; index < ElementAttribCount(f); index++)
		{
			size = size + AttribSize(ElementAttrib(f, index));
		}
		for (int index = 0; index < ElementChildCount(f); index++)
		{
			size = size + ElementExtraSize(ElementChild(f, index)) + 32;
		}
		uint chunk = (uint)(*(int*)((byte*)f + 28));
		if (chunk != 0)
		{
			size = size + ChunkSize((bXMLChunk*)chunk);
		}
		return size;
	}

	/// <summary>
	/// Inserts item at pos, or at the end when pos is -1 or past it.
	/// </summary>
	internal unsafe static void ElementArrayInsert(bXMLElementArray* f, bXMLElement* item, int pos)
	{
		int count = *(int*)((byte*)f + 8);
		if (pos < 0 || pos > count)
		{
			pos = count;
		}
		ElementArraySetCount(f, count + 1);
		int* slots = (int*)BufferAt((bXMLBuffer*)f, 0u);
		memmove(slots + pos + 1, slots + pos, (uint)((count - pos) << 2));
		slots[pos] = (int)item;
	}

	/// <summary>
	/// Adds a new element with tag, and text when data is given, after the other children.
	/// </summary>
	internal unsafe static bXMLElement* ElementAddChild(bXMLElement* f, int tag, char* data)
	{
		bXMLElement* child = (bXMLElement*)@new(32u);
		ElementInit(child, tag, data, null);
		ElementArrayInsert((bXMLElementArray*)(uint)(*(int*)((byte*)f + 20)), child, -1);
		return child;
	}

	/// <summary>
	/// Counts the children held in memory; those of a compressed element come back on Lock.
	/// </summary>
	internal unsafe static int ElementChildCount(bXMLElement* f)
	{
		return *(int*)((byte*)(uint)(*(int*)((byte*)f + 20)) + 8);
	}

	internal unsafe static bXMLElement* ElementChild(bXMLElement* f, int index)
	{
		bXMLBuffer* children = (bXMLBuffer*)(uint)(*(int*)((byte*)f + 20));
		return (bXMLElement*)(uint)(*(int*)BufferAt(children, (uint)(index << 2)));
	}

	/// <summary>
	/// The first child with tag, or null.
	/// </summary>
	internal unsafe static bXMLElement* ElementGetChildByTag(bXMLElement* f, int tag)
	{
		for (int index = 0; index < ElementChildCount(f); index++)
		{
			bXMLElement* child = ElementChild(f, index);
			if (*(int*)((byte*)child + 4) == tag)
			{
				return child;
			}
		}
		return null;
	}

	internal unsafe static int ElementAttribCount(bXMLElement* f)
	{
		return *(int*)((byte*)(uint)(*(int*)((byte*)f + 24)) + 8);
	}

	internal unsafe static bXMLAttrib* ElementAttrib(bXMLElement* f, int index)
	{
		bXMLBuffer* attributes = (bXMLBuffer*)(uint)(*(int*)((byte*)f + 24));
		return (bXMLAttrib*)(uint)(*(int*)BufferAt(attributes, (uint)(index << 2)));
	}

	/// <summary>
	/// The attribute called name, or null.
	/// </summary>
	internal unsafe static bXMLAttrib* ElementGetAttrib(bXMLElement* f, int name)
	{
		for (int index = 0; index < ElementAttribCount(f); index++)
		{
			bXMLAttrib* attribute = ElementAttrib(f, index);
			if (*(int*)attribute == name)
			{
				return attribute;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the attribute called name; when there is none, adds it with data of the given type
	/// and value.
	/// </summary>
	internal unsafe static bXMLAttrib* ElementAddAttrib(bXMLElement* f, int name, int type, int value)
	{
		bXMLAttrib* attribute = ElementGetAttrib(f, name);
		if (attribute == null)
		{
			attribute = (bXMLAttrib*)@new(16u);
			*(int*)attribute = name;
			bXMLData* data = DataInit((bXMLData*)((byte*)attribute + 4));
			*(byte*)data = (byte)type;
			*(int*)((byte*)data + 4) = value;
			bXMLAttribArray* attributes = (bXMLAttribArray*)(uint)(*(int*)((byte*)f + 24));
			int count = *(int*)((byte*)attributes + 8);
			AttribArraySetCount(attributes, count + 1);
			*(int*)BufferAt((bXMLBuffer*)attributes, (uint)(count << 2)) = (int)attribute;
		}
		return attribute;
	}

	/// <summary>
	/// Builds a file in place: no key tags, a closed stream, no name and no document.
	/// </summary>
	internal unsafe static bXMLFile* FileInit(bXMLFile* f)
	{
		BlockClear(f, 120);
		*(int*)((byte*)f + 32) = -1;
		return f;
	}

	/// <summary>
	/// Closes the stream, frees the key tags and the name, and the document when the file owns it.
	/// </summary>
	internal unsafe static void FileDestroy(bXMLFile* f)
	{
		StreamClose((bXMLFileStream*)((byte*)f + 24));
		TagArrayClear((bXMLTagArray*)((byte*)f + 8));
		TextDestroy((bXMLText*)((byte*)f + 80));
		FileSetDoc(f, null, 0);
	}
}
