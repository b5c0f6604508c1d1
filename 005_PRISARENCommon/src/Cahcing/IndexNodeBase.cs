/*
 * Holds the state and logic shared by leaf and interior index nodes: the ordered entry array, the
 * byte Size that is checked against MaxSize, the parent link, and split-point selection.
 * GetInstance reads a seven-byte definition header and creates a leaf or interior node with an
 * empty Keys array of the stored length. The caller then fills that array through the subclass's
 * Load. GetData writes the same header and then lets the subclass append its body through
 * OnAfterGetData.
 */
using System;
using System.Linq;
using System.Text;

namespace PRISAREN.Common.Cahcing
{
	public abstract class IndexNodeBase
	{
		private IndexSparseNode _parentNode;

		/// <summary>
		/// Bytes of the length prefix written before each key when key sizes vary.
		/// </summary>
		public static int KeyCountSize = sizeof(short);
		/// <summary>
		/// Header of 1 + 2 + 2 + 2 = 7 bytes: the flag byte, then key count, MaxSize and Size.
		/// </summary>
		public static int DefinitionSize = sizeof(byte) + sizeof(short) + sizeof(short) + sizeof(short);
		public abstract bool IsLeaf { get;  }
		public abstract int Weight(IndexEntryBase indexEntry);
		public abstract void Load(byte[] data, int currentpointer = 0);
		public bool Deleted { get; set; }
		/// <summary>
		/// چون مکان نما دارای تکرار دارد همچین فیلدی مورد نیاز است
		/// </summary>
		public bool IsUnique { get; set; }
		public short Level { get; set; }
		public short MinKeyCount { get; set; }
		public short KeyLenght { get; set; }
		public int KeyCount
		{
			get
			{
				if (Keys == null)
				{
					return 0;
				}
				return Keys.Length;
			}
		}

		/// <summary>
		/// Half of the key count plus one, rounded up: 4 keys give 3, and 5 keys give 3.
		/// </summary>
		protected virtual int SplitIndex()
		{
			return (int)Math.Ceiling((decimal)(KeyCount+1) / 2);
		}
		/// <summary>
		/// For non-unique nodes, moves the split so that equal keys do not straddle the split
		/// point. i counts equal keys before splitIndex and j counts those after, and the split
		/// jumps past the run if enough keys remain on the right, or otherwise moves back before
		/// it. For example, with keys A,B,B,B,C and a new key not equal to Keys[3], ret is 3, i
		/// reaches 2, j stays 0, and 0+1+3 &lt; 5 gives 4.
		/// </summary>
		public virtual int GetSplitLength(byte[] key)
		{
			int ret = SplitIndex();
			if (!IsUnique)
			{
				int splitIndex=ret;
				int c = Keys[splitIndex].Compare(key);
				// The new key ranks before Keys[ret], so the key just before the split is checked
				// against it.
				if (c == -1 && ret - 1 > 0)
				{
					splitIndex = ret - 1;
					c = Keys[splitIndex].Compare(key);
					if (c == 1)
					{
						return ret;
					};
					if (c == 0)
					{
						return ret+1;
					}
				}
				int i = 0;
				while (splitIndex - i > 0 && Keys[splitIndex].Compare(Keys[splitIndex-i-1].Key) == 0)
				{
					i++;
				}
				if (i == 0)
				{
					return ret;
				}
				int j = 0;
				while (splitIndex + j + 1 < KeyCount && Keys[splitIndex].Compare(Keys[splitIndex + j + 1].Key) == 0)
				{
					j++;
				}
				if (c == 0)
				{
					j++;
				}
				// Interior nodes move one key up to the parent, so they need one key fewer on the
				// left.
				if (j + 1 + ret < (IsLeaf ? KeyCount : KeyCount - 1))
				{
					ret += j + 1;
				}
				else if (ret > i)
				{
					ret -= i;
				}
			}
			return ret;
		}

		public bool FixKeySize { get; set; }

		public int DataSize
		{
			get
			{
				return Size - DefinitionSize;
			}
		}

		public int MaxSize { get; set; }
		public int HeaderSize { get; set; }

		public int Size { get; set; }

		public NodePointer Pointer { get; set; }

		public IndexSparseNode ParentNode { get { return _parentNode; } set { _parentNode = value; } }

		public IndexEntryBase DelimitingKey { get; set; }

		protected IndexEntryBase[] Keys { get; set; }

		/// <summary>
		/// Returns the node's own array, not a copy; transactionId is not used.
		/// </summary>
		public IndexEntryBase[] GetKeys(Guid? transactionId=null)
		{
			return Keys;
		}

		public IndexEntryBase GetLastEntry()
		{
			IndexEntryBase[] keys = GetKeys();
			if (keys == null)
			{
				return null;
			}
			return keys.LastOrDefault();
		}

		/// <summary>
		/// Returns the matching slot. It returns -1 when the scan stops at a key with Compare &lt;
		/// 0 or finds nothing. It returns -2 when even the last key still compares greater than
		/// zero.
		/// </summary>
		public int GetEntiryIndex(IndexEntryBase indexEntry)
		{
			for (int i = 0; i < KeyCount; i++)
			{
				var c = Keys[i].Compare(indexEntry.Key);
				if (EntiryMatch(Keys[i], indexEntry))
				{
					return i;
				}
				if (c < 0)
				{
					break;
				}
				if (c > 0 && i == Keys.Length - 1)
				{
					return -2;
				}
			}

			return -1;
		}

		public virtual bool OverFlow(IndexEntryBase indexEntry)
		{
			return Weight(indexEntry) + Size > MaxSize;
		}

		/// <summary>
		/// A node at or below MinKeyCount counts as underflowing.
		/// </summary>
		public virtual bool UnderFlow()
		{
			return KeyCount <= MinKeyCount;
		}

		public virtual bool EntiryMatch(IndexEntryBase a, IndexEntryBase b)
		{
			return a != null && b != null && a.KeyMatch(b.Key);
		}

		public static IndexNodeBase GetInstance(byte[] defData)
		{
			// Bit 128 marks a leaf and bit 64 marks a deleted node.
			int isLeaf = (defData[0] & 128) == 0 ? 0 : 1;
			bool isdeleted = ((defData[0]&64)==0?0:1) ==1;
			IndexNodeBase result;
			if (isLeaf == 1)
			{
				result = new IndexLeafNode();
			}
			else
			{
				result = new IndexSparseNode();
			}
			result.Deleted = isdeleted;
			// Only the array length is set here; the entries are created by Load.
			result.Keys = new IndexEntryBase[BitConverter.ToInt16(defData, 1)];
			result.MaxSize = BitConverter.ToInt16(defData, 3);
			result.Size = BitConverter.ToInt16(defData, 5);
			return result;
		}

		/// <summary>
		/// Copies only the low two bytes of each int value, so KeyCount, MaxSize and Size must fit
		/// in a short.
		/// </summary>
		protected byte[] GetDefinitionData(byte[] result)
		{
			byte flag = 0;
			if (IsLeaf)
			{
				flag = (byte)(flag | 128);
			}
			if (Deleted)
			{
				flag = (byte)(flag | 64);
			}
			result[0] = flag;
			byte[] data = BitConverter.GetBytes(KeyCount);
			for (int i = 0; i < sizeof(short); i++)
			{
				result[i + 1] = data[i];
			}
			data = BitConverter.GetBytes(MaxSize);
			for (int i = 0; i < sizeof(short); i++)
			{
				result[i + 3] = data[i];
			}
			data = BitConverter.GetBytes(Size);
			for (int i = 0; i < sizeof(short); i++)
			{
				result[i + 5] = data[i];
			}
			return result;
		}
		/// <summary>
		/// A deleted node writes just the header. Otherwise the buffer is exactly Size bytes, so
		/// Size must equal the real serialized length.
		/// </summary>
		public byte[] GetData()
		{
			byte[] result;
			if (Deleted)
			{
				result=new byte[DefinitionSize];
				GetDefinitionData(result);
				return result;
			}
			result = new byte[Size];
			GetDefinitionData(result);
			int currentpointer = DefinitionSize;
			OnAfterGetData(result,currentpointer);
			return result;
		}
		protected virtual void OnAfterGetData(byte[] data, int currentpointer)
		{
			
		}

		public void Delete()
		{
			Deleted = true;
			Keys = null;
		}

	}
}
