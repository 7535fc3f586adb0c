using System;

internal partial class Module1
{
	/// <summary>
	/// Compresses the buffer's bytes in place with compress2 at level, keeping their size in the
	/// first 4 bytes for BufferUncompress.
	/// </summary>
	internal unsafe static void BufferCompress(bXMLBuffer* f, int level)
	{
		uint size = BufferSize(f);
		uint packedSize = compressBound(size);
		byte* packed = (byte*)malloc(packedSize + 4);
		*(uint*)packed = size;
		compress2(packed + 4, &packedSize, BufferAt(f, 0u), size, level);
		BufferFree(f);
		*(int*)f = (int)packed;
		*(int*)((byte*)f + 4) = (int)(packedSize + 4);
	}

	/// <summary>
	/// Undoes BufferCompress: the buffer holds the original bytes again.
	/// </summary>
	internal unsafe static void BufferUncompress(bXMLBuffer* f)
	{
		uint packedSize = BufferSize(f);
		if (packedSize < 4u)
		{
			return;
		}
		byte* packed = BufferAt(f, 0u);
		uint size = *(uint*)packed;
		byte* data = (size != 0) ? (byte*)malloc(size) : null;
		uncompress(data, &size, packed + 4, packedSize - 4);
		free(packed);
		*(int*)f = (int)data;
		*(int*)((byte*)f + 4) = (int)size;
	}

	internal unsafe static void ChunkDestroy(bXMLChunk* f)
	{
		BufferDestroy((bXMLBuffer*)f);
		*(int*)((byte*)f + 8) = 0;
		*(long*)((byte*)f + 16) = 0L;
	}

	/// <summary>
	/// Appends len bytes at the chunk's logical length, growing its buffer as needed.
	/// </summary>
	internal unsafe static void ChunkWrite(bXMLChunk* f, void* data, uint len)
	{
		uint length = (uint)(*(long*)((byte*)f + 16));
		uint size = BufferSize((bXMLBuffer*)f);
		if (length + len > size)
		{
			BufferResize((bXMLBuffer*)f, Math.Max(length + len, size << 1));
		}
		memmove(BufferAt((bXMLBuffer*)f, length), data, len);
		*(long*)((byte*)f + 16) = length + len;
	}

	/// <summary>
	/// Bytes a record holds for each item of a value of type: text characters, doubles and ints.
	/// The other types hold their value in place of the count.
	/// </summary>
	internal static uint RecordItemSize(int type)
	{
		return type switch
		{
			0 => 2u,
			4 => 8u,
			5 => 4u,
			_ => 0u,
		};
	}

	/// <summary>
	/// A value in record form: its type, its count or scalar, then its items.
	/// </summary>
	internal unsafe static uint RecordDataSize(byte* f)
	{
		return 8u + (uint)(*(int*)(f + 4)) * RecordItemSize(*(int*)f);
	}

	internal unsafe static void DataWrite(bXMLData* f, bXMLChunk* record)
	{
		int* head = stackalloc int[2];
		head[0] = DataType(f);
		head[1] = (RecordItemSize(head[0]) != 0) ? *(int*)((byte*)f + 8) : *(int*)((byte*)f + 4);
		ChunkWrite(record, head, 8u);
		ChunkWrite(record, (void*)(uint)(*(int*)((byte*)f + 4)), (uint)DataExtraSize(f));
	}

	internal unsafe static void DataRead(bXMLData* f, byte* record)
	{
		int type = *(int*)record;
		int value = *(int*)(record + 4);
		switch (type)
		{
		case 0:
			DataSetText(f, (value != 0) ? (char*)(record + 8) : null, value);
			break;
		case 4:
			DataSetRealArray(f, (nint)(record + 8), value);
			break;
		case 5:
			DataSetIntArray(f, (nint)(record + 8), value);
			break;
		default:
			DataClear(f);
			*(byte*)f = (byte)type;
			*(int*)((byte*)f + 4) = value;
			break;
		}
	}

	/// <summary>
	/// Offset of the first child record, after the header, the data and the attributes.
	/// </summary>
	internal unsafe static uint RecordFirstChild(byte* f)
	{
		uint offset = 16u + RecordDataSize(f + 16);
		for (int count = *(int*)(f + 4) & 0x3FFFFFFF; count > 0; count--)
		{
			offset = offset + 4u + RecordDataSize(f + offset + 4);
		}
		return offset;
	}

	/// <summary>
	/// Appends the element's record: the header (tag, attribute count, child count, record size), the
	/// data, the attributes and the child records. A compressed element is locked while written.
	/// With keys, the binary file's key tags, an element that is compressed or has a key tag gets
	/// bit 30 of its attribute count, to come back compressed.
	/// </summary>
	internal unsafe static void RecordWrite(bXMLChunk* record, bXMLElement* f, bXMLTagArray* keys)
	{
		int tag = *(int*)((byte*)f + 4);
		int compressed = *(int*)((byte*)f + 28);
		int marked = (keys != null && (compressed != 0 || TagArrayFind(keys, tag) >= 0)) ? 0x40000000 : 0;
		int expanded = (compressed != 0 && ElementChildCount(f) == 0) ? 1 : 0;
		if (expanded != 0)
		{
			ElementIncrement(f);
		}
		uint start = (uint)(*(long*)((byte*)record + 16));
		int* head = stackalloc int[4];
		head[0] = tag;
		head[1] = ElementAttribCount(f) | marked;
		head[2] = ElementChildCount(f);
		head[3] = 0;
		ChunkWrite(record, head, 16u);
		DataWrite((bXMLData*)((byte*)f + 8), record);
		for (int index = 0; index < ElementAttribCount(f); index++)
		{
			bXMLAttrib* attribute = ElementAttrib(f, index);
			ChunkWrite(record, attribute, 4u);
			DataWrite((bXMLData*)((byte*)attribute + 4), record);
		}
		for (int index = 0; index < ElementChildCount(f); index++)
		{
			RecordWrite(record, ElementChild(f, index), keys);
		}
		*(uint*)(BufferAt((bXMLBuffer*)record, start) + 12) = (uint)(*(long*)((byte*)record + 16)) - start;
		if (expanded != 0)
		{
			ElementDecrement(f, 0);
		}
	}

	/// <summary>
	/// Builds a new element from its record. tags, where given, translates the record's tags and
	/// attribute names; an element marked in a binary file is compressed again.
	/// </summary>
	internal unsafe static bXMLElement* ElementRead(byte* record, int* tags)
	{
		int tag = *(int*)record;
		bXMLElement* f = ElementInit((bXMLElement*)@new(32u), (tags != null) ? tags[tag] : tag, null, null);
		byte* data = record + 16;
		DataRead((bXMLData*)((byte*)f + 8), data);
		data = data + RecordDataSize(data);
		for (int count = *(int*)(record + 4) & 0x3FFFFFFF; count > 0; count--)
		{
			int name = (tags != null) ? tags[*(int*)data] : *(int*)data;
			DataRead((bXMLData*)((byte*)ElementAddAttrib(f, name, 0, 0) + 4), data + 4);
			data = data + 4 + RecordDataSize(data + 4);
		}
		ElementReadChildren(f, record, tags);
		if ((*(int*)(record + 4) & 0x40000000) != 0)
		{
			ElementCompress(f, 0);
		}
		return f;
	}

	/// <summary>
	/// Adds to f an element for each child record of its record.
	/// </summary>
	internal unsafe static void ElementReadChildren(bXMLElement* f, byte* record, int* tags)
	{
		bXMLElementArray* children = (bXMLElementArray*)(uint)(*(int*)((byte*)f + 20));
		byte* child = record + RecordFirstChild(record);
		for (int count = *(int*)(record + 8); count > 0; count--)
		{
			ElementArrayInsert(children, ElementRead(child, tags), -1);
			child = child + *(uint*)(child + 12);
		}
	}

	/// <summary>
	/// Writes the element's record into its chunk and compresses it; the children leave memory
	/// unless keepKids is set. Returns 0, doing nothing, when the element is locked or has no
	/// children.
	/// </summary>
	internal unsafe static int ElementCompress(bXMLElement* f, int keepKids)
	{
		if (*(int*)f != 0 || ElementChildCount(f) == 0)
		{
			return 0;
		}
		bXMLChunk* chunk = (bXMLChunk*)(uint)(*(int*)((byte*)f + 28));
		if (chunk == null)
		{
			chunk = (bXMLChunk*)@new(24u);
			BlockClear(chunk, 24);
			*(int*)((byte*)f + 28) = (int)chunk;
		}
		*(int*)((byte*)chunk + 8) = 0;
		*(long*)((byte*)chunk + 16) = 0L;
		RecordWrite(chunk, f, null);
		ChunkCompress(chunk);
		if (keepKids == 0)
		{
			ElementArrayClear((bXMLElementArray*)(uint)(*(int*)((byte*)f + 20)));
		}
		return 1;
	}

	/// <summary>
	/// With expand set, brings back a compressed element's children from its chunk, unless they
	/// are still in memory.
	/// </summary>
	internal unsafe static void ElementExpand(bXMLElement* f, int expand)
	{
		uint chunk = (uint)(*(int*)((byte*)f + 28));
		if (expand != 0 && chunk != 0 && ElementChildCount(f) == 0)
		{
			ChunkUncompress((bXMLChunk*)chunk);
			ElementReadChildren(f, BufferAt((bXMLBuffer*)chunk, 0u), null);
		}
	}

	/// <summary>
	/// Releases one lock. At the last, a compressed element has its record written anew from its
	/// children when keep is set; either way its chunk is compressed again and the children leave
	/// memory.
	/// </summary>
	internal unsafe static void ElementDecrement(bXMLElement* f, int keep)
	{
		if (*(int*)f == 0)
		{
			return;
		}
		*(int*)f = *(int*)f - 1;
		uint chunk = (uint)(*(int*)((byte*)f + 28));
		if (*(int*)f == 0 && chunk != 0)
		{
			if (keep != 0)
			{
				ElementCompress(f, 0);
			}
			ChunkCompress((bXMLChunk*)chunk);
			ElementArrayClear((bXMLElementArray*)(uint)(*(int*)((byte*)f + 20)));
		}
	}

	/// <summary>
	/// Child count of the record at pos.
	/// </summary>
	internal unsafe static int ChunkChildCount(bXMLChunk* f, ulong pos)
	{
		ChunkUncompress(f);
		return *(int*)(BufferAt((bXMLBuffer*)f, (uint)pos) + 8);
	}

	/// <summary>
	/// Position of child which of the record at pos, or 0 when there is no such child.
	/// </summary>
	internal unsafe static ulong ChunkChild(bXMLChunk* f, int which, ulong pos)
	{
		if (which < 0 || which >= ChunkChildCount(f, pos))
		{
			return 0uL;
		}
		byte* data = BufferAt((bXMLBuffer*)f, 0u);
		ulong child = pos + RecordFirstChild(data + pos);
		for (; which > 0; which--)
		{
			child = child + *(uint*)(data + child + 12);
		}
		return child;
	}

	/// <summary>
	/// Position of the first child with tag of the record at pos, or 0 when there is none.
	/// </summary>
	internal unsafe static ulong ChunkChildByTag(bXMLChunk* f, int tag, ulong pos)
	{
		int count = ChunkChildCount(f, pos);
		byte* data = BufferAt((bXMLBuffer*)f, 0u);
		ulong child = pos + RecordFirstChild(data + pos);
		for (; count > 0; count--)
		{
			if (*(int*)(data + child) == tag)
			{
				return child;
			}
			child = child + *(uint*)(data + child + 12);
		}
		return 0uL;
	}

	/// <summary>
	/// Builds a navigator in place on the root's chunk at position 0. With no root or no chunk
	/// every Nav function gives 0.
	/// </summary>
	internal unsafe static bXMLNav* NavInit(bXMLNav* f, int root)
	{
		BlockClear(f, 56);
		if (root != 0)
		{
			*(int*)((byte*)f + 12) = *(int*)((byte*)(uint)root + 28);
		}
		return f;
	}

	/// <summary>
	/// Moves nav to the record at pos of f's chunk. The child positions nav had cached no longer
	/// apply.
	/// </summary>
	internal unsafe static void NavMoveTo(bXMLNav* f, ulong pos, bXMLNav* nav)
	{
		*(int*)((byte*)nav + 12) = *(int*)((byte*)f + 12);
		*(long*)((byte*)nav + 16) = (long)pos;
		BufferFree((bXMLBuffer*)((byte*)nav + 44));
	}

	/// <summary>
	/// Takes other's chunk, position and search state, with copies of its buffers of its own.
	/// </summary>
	internal unsafe static void NavAssign(bXMLNav* f, bXMLNav* other)
	{
		*(int*)((byte*)f + 12) = *(int*)((byte*)other + 12);
		*(long*)((byte*)f + 16) = *(long*)((byte*)other + 16);
		BufferAssign((bXMLBuffer*)((byte*)f + 24), (bXMLBuffer*)((byte*)other + 24));
		*(int*)((byte*)f + 32) = *(int*)((byte*)other + 32);
		*(int*)((byte*)f + 36) = *(int*)((byte*)other + 36);
		*(int*)((byte*)f + 40) = *(int*)((byte*)other + 40);
		BufferAssign((bXMLBuffer*)((byte*)f + 44), (bXMLBuffer*)((byte*)other + 44));
	}
}
