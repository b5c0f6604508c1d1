/*
 * Implements the leaf level of a disk-backed B+ tree index. Each entry pairs a key with a data
 * pointer, and each leaf records pointers to its left and right sibling leaves. AddKey inserts an
 * entry in order while the node's byte Size stays within MaxSize. When AddKey returns false, the
 * caller moves half the entries into a new node with SplitNode and receives a separator for the
 * parent. On deletion, the caller can remove an entry directly, borrow the right sibling's first
 * entry with Redistribute (which also updates the parent's separator), or absorb the sibling with
 * Merge. Load and OnAfterGetData read and write the same byte layout after the definition header.
 */
using System;
using System.Text;

namespace PRISAREN.Common.Cahcing
{
	public class IndexLeafNode : IndexNodeBase
	{
		/// <summary>
		/// Backing fields for the sibling properties, whose setters keep the matching NodePointer
		/// in step with the node object.
		/// </summary>
		private IndexLeafNode _leftNode;
		private IndexLeafNode _rightNode;
		public override bool IsLeaf
		{
			get { return true; }
		}

		public bool RightNodeChanged { get; set; }
		/// <summary>
		/// Set by the LeftNode setter or by Load; null means no left sibling.
		/// </summary>
		public NodePointer LeftNodePoiner { get;private set; }
		public NodePointer RightNodePointer { get; private set; }
		public IndexLeafNode LeftNode
		{
			get { return _leftNode; }
			set { _leftNode = value;
			LeftNodePoiner = _leftNode==null? null : _leftNode.Pointer;
			}
		}

		public IndexLeafNode RightNode
		{
			get { return _rightNode; }
			set { _rightNode = value;
			RightNodePointer = _rightNode == null? null : _rightNode.Pointer;
			}
		}

		/// <summary>
		/// Linear scan over the ordered keys that stops early at the first stored key for which
		/// Compare returns -1, since no later key can be equal.
		/// </summary>
		public bool KeyContains(byte[] key)
		{
			for (int i = 0; i < KeyCount; i++)
			{
				int c = Keys[i].Compare(key);
				if (c == 0)
				{
					return true;
				}
				if (c == -1)
				{
					break;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true without changing anything when an equal entry (same key and data pointer)
		/// is already stored. Returns false only when the entry would push Size past MaxSize, which
		/// tells the caller to split. Otherwise it rebuilds the array one slot longer, for example
		/// k1,k3 plus k2 (with k3.Compare(k2) == -1) gives k1,k2,k3.
		/// </summary>
		public bool AddKey(IndexEntryBase indexEntry)
		{
			if (GetEntiryIndex(indexEntry) > -1)
			{
				return true;
			}
			if (OverFlow(indexEntry))
			{
				return false;
			}
			
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount + 1];
			int pos = 0;
			bool newkeyAdded = false;
			if (Keys != null)
			{
				for (int i = 0; i < Keys.Length; i++)
				{
					if (!newkeyAdded && Keys[i] != null && Keys[i].Compare(indexEntry.Key) == -1)
					{
						entries[pos] = indexEntry;
						pos++;
						newkeyAdded = true;
					}
					entries[pos] = Keys[i];
					pos++;
				}
			}
			// No stored key ranked after the new one, so it goes in the last slot.
			if (!newkeyAdded)
			{
				entries[pos] = indexEntry;
			}
			Keys = entries;
			Size += Weight(indexEntry);
			return true;
		}

		/// <summary>
		/// Equal keys with different data pointers count as different entries, so a non-unique
		/// index can hold several entries for one key.
		/// </summary>
		public override bool EntiryMatch(IndexEntryBase a, IndexEntryBase b)
		{
			return base.EntiryMatch(a, b) &&
				a.DataPointer != null && b.DataPointer != null && a.DataPointer.Match(b.DataPointer);
		}

		/// <summary>
		/// Splits the combined ordered sequence of the old keys plus indexEntry, so this node keeps
		/// the first splitlength entries and rightNode receives the rest. For example, with four
		/// unique keys, the split length is ceil(5/2) = 3, so three entries stay here and two move
		/// right. Both sizes are recomputed from scratch as header plus entry weights. The returned
		/// separator points at this node on its left and at rightNode on its right.
		/// </summary>
		public IndexEntryBase SplitNode(IndexLeafNode rightNode, IndexEntryBase indexEntry)
		{
			Func<IndexEntryBase, int> weightFunc = Weight;
			int splitlength = GetSplitLength(indexEntry.Key);
			IndexEntryBase[] entries = new IndexEntryBase[splitlength];
			rightNode.Keys = new IndexEntryBase[Keys.Length + 1 - splitlength];
			IndexEntryBase[] TargetNode = entries;
			int TargetNodePointer = 0;
			int nodesize = 0;
			bool added = false;
			bool rightNodeAssigned = false;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (!added && Keys[i] != null && Keys[i].Compare(indexEntry.Key) == -1)
				{
					TargetNode[TargetNodePointer] = indexEntry;
					nodesize += weightFunc(indexEntry);
					TargetNodePointer++;
					added = true;
					// Checked here as well, so the new entry can be the last one kept on the left.
					if (!rightNodeAssigned && TargetNodePointer == splitlength)
					{
						TargetNode = rightNode.Keys;
						TargetNodePointer = 0;
						Size = HeaderSize + nodesize;
						nodesize = 0;
						// From here on, weights are computed by the right node, which may differ
						// from this node in FixKeySize.
						weightFunc = rightNode.Weight;
						rightNodeAssigned = true;
					}
				}
				TargetNode[TargetNodePointer] = Keys[i];
				nodesize += weightFunc(Keys[i]);
				TargetNodePointer++;
				if (!rightNodeAssigned && TargetNodePointer == splitlength)
				{
					TargetNode = rightNode.Keys;
					TargetNodePointer = 0;
					Size = HeaderSize + nodesize;
					nodesize = 0;
					weightFunc = rightNode.Weight;
					rightNodeAssigned = true;
				}
			}

			// The new entry ranks after every stored key, so it becomes the last entry of the
			// right node.
			if (!added)
			{
				TargetNode[TargetNodePointer] = indexEntry;
				nodesize += weightFunc(indexEntry);
			}
			Keys = entries;
			rightNode.Size = rightNode.HeaderSize + nodesize;
			// GetDelimitingKey copies these two pointers from the right node's first entry into
			// the separator.
			rightNode.Keys[0].LeftPointer = Pointer;
			rightNode.Keys[0].RightPointer = rightNode.Pointer;
			return GetDelimitingKey(Keys[Keys.Length-1],rightNode.Keys[0]);
		}

		/// <summary>
		/// Builds a new entry so the leaf's own first entry is not altered. With variable-size
		/// keys, the key bytes come from IndexEntryBase.GetDelimitingKey, given both neighbouring
		/// keys.
		/// </summary>
		private IndexEntryBase GetDelimitingKey(IndexEntryBase leftEntry,IndexEntryBase rightEntry)
		{
			var key = new IndexEntryBase { Key = rightEntry.Key, LeftPointer = rightEntry.LeftPointer, RightPointer = rightEntry.RightPointer };
			if (!FixKeySize)
			{
				key.Key = rightEntry.GetDelimitingKey(leftEntry.Key);
			}
			return key;
		}

		/// <summary>
		/// Key bytes, plus a two-byte length prefix when key sizes vary, plus DataPointer.Size; an
		/// 8-byte variable key weighs 10 + DataPointer.Size.
		/// </summary>
		public override int Weight(IndexEntryBase indexEntry)
		{
			return indexEntry.Key.Length + (FixKeySize ? 0 : KeyCountSize)
						+ DataPointer.Size;
		}

		/// <summary>
		/// Removes the key at index. When entry is given and does not match on key and data
		/// pointer, returns false, leaving Size and Keys unchanged.
		/// </summary>
		public bool RemoveEntry(int index, IndexEntryBase entry = null)
		{
			// Rejects the negative results of GetEntiryIndex (-1, -2).
			if (index < 0)
			{
				return false;
			}
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount - 1];
			int counter = 0;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (i == index)
				{
					if (entry != null && (!Keys[i].DataPointer.Match(entry.DataPointer) || Keys[i].Compare(entry.Key)!=0))
					{
						return false;
					}

					continue;
				}
				entries[counter] = Keys[i];
				counter++;
			}
			// Weight is read from the old array before Keys is replaced.
			Size -= Weight(Keys[index]);
			Keys = entries;
			return true;
		}

		/// <summary>
		/// Removes the entry at index and refills this node with the right sibling's first entry,
		/// then sets the parent separator at delimitingKeyIndex to the right sibling's new first
		/// key.
		/// </summary>
		public bool Redistribute(IndexLeafNode rightNode, int delimitingKeyIndex, int index, IndexEntryBase entry)
		{
			if (rightNode.Size + Size - rightNode.HeaderSize - Weight(Keys[index]) <= MaxSize)
			{
				// اگر ادغام ممکن باشد دیگر نیاز به توزیع کلیدها بین خواهران و پدر نیست
				// اگر این حالت به کار برده شود باعث می شود که پدر با یک پوینتر آویزان در نهایت در حالت
				// آندرفلو قرار گیرد که بسیار حالت نامطلوبی است 
				// این حالت فقط زمانی استفاده می شود که 
				// امکان ادغام قبلا چک شده است
				// به تعداد کلیدها از خواهر کمتر برای پدر وزن داریم که نمی تواند باعث شود که ادغام انجام نگیرد اما بوزیع کلیدها انجام خواهد شد
				return false;
			}
			if (rightNode.KeyCount < KeyCount)
			{
				return false;
			}
			// With fewer than two keys, or with the first two keys equal, the new separator taken
			// from the right node's first key would equal the moved key.
			if (rightNode.KeyCount < 2 || rightNode.Keys[0].Compare(rightNode.Keys[1].Key) == 0)
			{
				return false;
			}
			// Keeps the same length, because one entry leaves and one borrowed entry arrives.
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount];
			int counter = 0;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (i == index)
				{
					if (!Keys[i].DataPointer.Match(entry.DataPointer) || Keys[i].Compare(entry.Key) != 0)
					{
						return false;
					}
					continue;
				}
				entries[counter] = Keys[i];
				counter++;
			}
			Size -= Weight(Keys[index]);
			entries[counter] = rightNode.Keys[0];
			Size += Weight(entries[counter]);
			Keys = entries;
			// RemoveEntry also lowers the right node's Size by the moved entry's weight.
			rightNode.RemoveEntry(0);
			ParentNode.ReplaceEntryKey(delimitingKeyIndex, rightNode.Keys[0]);
			return true;
		}

		/// <summary>
		/// Absorbs rightNode into this node, dropping the entry at index here and at rightIndex
		/// there (-1 drops none). Both sizes include a header, so only one header is subtracted.
		/// For example, 100 + 80 - 20 header - 14 dropped weight gives 146. The method returns
		/// false, changing nothing, when the result exceeds MaxSize.
		/// </summary>
		public bool Merge(IndexLeafNode rightNode, int index,int rightIndex=-1)
		{
			int newsize = rightNode.Size + Size-rightNode.HeaderSize;
			if (index > -1)
			{
				newsize -= Weight(Keys[index]);
			}
			if (rightIndex > -1)
			{
				newsize -= rightNode.Weight(rightNode.Keys[rightIndex]);
			}
			if (newsize > MaxSize)
			{
				return false;
			}
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount + rightNode.KeyCount-1];
			int counter = 0;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (i==index)
				{
					continue;
				}
				entries[counter] = Keys[i];
				counter++;
			}
			for (int i = 0; i < rightNode.Keys.Length; i++)
			{
				if (i == rightIndex)
				{
					continue;
				}
				entries[counter] = rightNode.Keys[i];
				counter++;
			}
			// Delete clears rightNode.Keys, so it must run after both copy loops.
			rightNode.Delete();
			Keys = entries;
			Size = newsize;
			return true;
		}

		/// <summary>
		/// Expects Keys already sized from the header, as GetInstance does, and data positioned
		/// after the header. Each sibling pointer takes six bytes: a short cluster identity and an
		/// int position. A cluster identity of zero or less means there is no sibling, and its six
		/// bytes are skipped.
		/// </summary>
		public override void Load(byte[] data, int currentpointer=0)
		{
			// اندازه پوینتر چپ
			short nodesize = BitConverter.ToInt16(data, currentpointer);
			if (nodesize > 0)
			{
				currentpointer += sizeof(short);
				LeftNodePoiner = new NodePointer();
				LeftNodePoiner.ClusterIdentity = nodesize;
				LeftNodePoiner.Position = BitConverter.ToInt32(data, currentpointer);
				currentpointer += sizeof(int);
			}
			else
			{
				currentpointer += sizeof(int) + sizeof(short);
			}
			// اندازه پوینتر راست
			nodesize = BitConverter.ToInt16(data, currentpointer);
			if (nodesize > 0)
			{
				currentpointer += sizeof(short);
				RightNodePointer = new NodePointer();
				RightNodePointer.ClusterIdentity = nodesize;
				RightNodePointer.Position = BitConverter.ToInt32(data, currentpointer);
				currentpointer += sizeof(int);
			}
			else
			{
				currentpointer += sizeof(int) + sizeof(short);
			}
			// Each entry is an optional short length (fixed-size nodes use KeyLenght instead), the
			// key bytes, and a four-byte data id.
			for (int i = 0; i < Keys.Length; i++)
			{
				Keys[i] = new IndexEntryBase();
				short keylenth = KeyLenght;
				if (!FixKeySize)
				{
					keylenth = BitConverter.ToInt16(data, currentpointer);
					currentpointer += sizeof(short);
				}
				Keys[i].Key = new byte[keylenth];
				Array.Copy(data, currentpointer, Keys[i].Key, 0, keylenth);
				currentpointer += keylenth;
				Keys[i].DataPointer = new DataPointer();
				Keys[i].DataPointer.Id = BitConverter.ToInt32(data, currentpointer);
				currentpointer += sizeof(int);
			}
		}

		/// <summary>
		/// Writes the layout Load reads; an absent sibling pointer leaves its six bytes as zero in
		/// the fresh buffer, which Load reads back as no pointer.
		/// </summary>
		protected override void OnAfterGetData(byte[] data, int currentpointer)
		{
			if (LeftNodePoiner != null)
			{
				BitConverter.GetBytes(LeftNodePoiner.ClusterIdentity).CopyTo(data, currentpointer);
				currentpointer += sizeof(short);
				BitConverter.GetBytes(LeftNodePoiner.Position).CopyTo(data, currentpointer);
				currentpointer += sizeof(int);
			}
			else
			{
				currentpointer += sizeof(int) + sizeof(short);
			}
			if (RightNodePointer != null)
			{
				BitConverter.GetBytes(RightNodePointer.ClusterIdentity).CopyTo(data, currentpointer);
				currentpointer += sizeof(short);
				BitConverter.GetBytes(RightNodePointer.Position).CopyTo(data, currentpointer);
				currentpointer += sizeof(int);
			}
			else
			{
				currentpointer += sizeof(int) + sizeof(short);
			}
			for (int i = 0; i < Keys.Length; i++)
			{
				if (!FixKeySize)
				{
					BitConverter.GetBytes((short)Keys[i].Key.Length).CopyTo(data, currentpointer);
					currentpointer += sizeof(short);
				}
				Keys[i].Key.CopyTo(data, currentpointer);
				currentpointer += Keys[i].Key.Length;
				BitConverter.GetBytes(Keys[i].DataPointer.Id).CopyTo(data, currentpointer);
				currentpointer += sizeof(int);
			}
		}	
	}
}
