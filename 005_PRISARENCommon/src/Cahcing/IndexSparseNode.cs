/*
 * Implements the interior level of the B+ tree. Each entry's LeftPointer is the child before its
 * key, and the last entry's RightPointer is the trailing child. Size counts the header, each key
 * with one child pointer, and one extra pointer for the trailing child, which AddKey adds with the
 * first key. Insertions split by moving a middle key up to the parent. Deletions either borrow
 * through the parent separator or merge the two siblings around it. Lookup helpers find a child's
 * neighbours and separator index by pointer, and Load and OnAfterGetData share one byte layout.
 */
using System;
using System.Text;

namespace PRISAREN.Common.Cahcing
{
	public class IndexSparseNode:IndexNodeBase
	{
		public override bool IsLeaf
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The trailing child, or null when the node has no keys.
		/// </summary>
		public NodePointer LastChild
		{
			get
			{
				if (Keys != null && Keys.Length>0)
					return Keys[Keys.Length-1].RightPointer;
				return null;
			}
		}

		/// <summary>
		/// One less than the leaf rule, because the middle key goes up instead of staying in either
		/// half.
		/// </summary>
		protected override int SplitIndex()
		{
			return (int)Math.Ceiling((decimal)(Keys.Length+1)/2)-1;
		}

		/// <summary>
		/// Unlike the leaf, this does not check for duplicates; it only refuses entries that would
		/// pass MaxSize.
		/// </summary>
		public bool AddKey(IndexEntryBase indexEntry)
		{
			if (OverFlow(indexEntry))
			{
				return false;
			}
			if (KeyCount == 0)
			{
				Size += NodePointer.Size;
			}
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount + 1];
			int pos = 0;
			bool newkeyAdded = false;
			if (Keys != null)
			{
				for (int i = 0; i < Keys.Length; i++)
				{
					if (!newkeyAdded && Keys[i] != null)
					{
						int c = Keys[i].Compare(indexEntry.Key);
						// Among equal keys, the new entry goes before the one with the same left
						// child, with pointers compared by ==.
						if (c == -1 || (c==0 && Keys[i].LeftPointer==indexEntry.LeftPointer))  
						{
							entries[pos] = indexEntry;
							pos++;
							newkeyAdded = true;
							// به هرحال اگر پوینتر سمت چپ کلید قبلی را به سمت راست خودش درج کنیم پوینتری برای رجوع به آدرس سمت راست کل ایندکس باقمی نمی ماند
							Keys[i].LeftPointer = indexEntry.RightPointer;
						}
					}
					entries[pos] = Keys[i];
					pos++;
				}
			}
			if (!newkeyAdded)
			{
				entries[pos] = indexEntry;
			}
			Keys = entries;
			Size += Weight(indexEntry);
			return true;
		}

		/// <summary>
		/// Splits the Keys.Length + 1 combined entries into splitlength on the left, one separator
		/// returned for the parent, and the rest on the right. For example, 4 unique keys give
		/// ceil(5/2)-1 = 2, so left holds 2, the separator 1, and right 2.
		/// </summary>
		public IndexEntryBase SplitNode(IndexSparseNode rightNode, IndexEntryBase indexEntry)
		{
			Func<IndexEntryBase, int> weightFunc = Weight;
			int splitlength = GetSplitLength(indexEntry.Key);
			IndexEntryBase[] entries = new IndexEntryBase[splitlength];
			rightNode.Keys = new IndexEntryBase[Keys.Length - splitlength];
			IndexEntryBase[] TargetNode = entries;
			IndexEntryBase delimitingKey = null;
			int TargetNodePointer = 0;
			// Each half starts with one pointer counted for its trailing child.
			int nodesize = NodePointer.Size;
			bool added = false;
			bool rightNodeAssigned = false;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (!added && Keys[i] != null)
				{
					int c = Keys[i].Compare(indexEntry.Key);
					if (c == -1 || (c == 0 && Keys[i].LeftPointer == indexEntry.LeftPointer))
					{
						// The new entry is the first one after the left half filled, so it becomes
						// the separator and is stored in neither half.
						if (rightNodeAssigned && delimitingKey == null)
						{
							delimitingKey = indexEntry;
						}
						else
						{
							nodesize += weightFunc(indexEntry);
							TargetNode[TargetNodePointer] = indexEntry;
							Keys[i].LeftPointer = indexEntry.RightPointer;
							TargetNodePointer++;
							if (!rightNodeAssigned && TargetNodePointer == splitlength)
							{
								rightNodeAssigned = true;
								TargetNode = rightNode.Keys;
								TargetNodePointer = 0;
								Size = HeaderSize + nodesize;
								nodesize = NodePointer.Size;
								weightFunc = rightNode.Weight;
							}
						}
						added = true;
					}
				}
				// Otherwise the first existing key after the switch becomes the separator and is
				// skipped.
				if (rightNodeAssigned && delimitingKey == null)
				{
					delimitingKey = Keys[i];
					continue;
				}
				nodesize += weightFunc(Keys[i]);
				TargetNode[TargetNodePointer] = Keys[i];
				TargetNodePointer++;
				if (!rightNodeAssigned && TargetNodePointer == splitlength)
				{
					rightNodeAssigned = true;
					TargetNode = rightNode.Keys;
					TargetNodePointer = 0;
					Size = HeaderSize + nodesize;
					nodesize = NodePointer.Size;
					weightFunc = rightNode.Weight;
				}
			}

			if (!added)
			{
				TargetNode[TargetNodePointer] = indexEntry;
				nodesize += weightFunc(indexEntry);
			}
			Keys = entries;
			rightNode.Size = rightNode.HeaderSize + nodesize;
			// The separator's old children become the left half's trailing child and the right
			// half's first child, and the separator then points at the two halves.
			Keys[Keys.Length - 1].RightPointer = delimitingKey.LeftPointer;
			rightNode.Keys[0].LeftPointer = delimitingKey.RightPointer;
			delimitingKey.LeftPointer = Pointer;
			delimitingKey.RightPointer = rightNode.Pointer;
			return delimitingKey;
		}

		/// <summary>
		/// Replaces only the key bytes at index and keeps both child pointers. Size follows the new
		/// key and may pass MaxSize; the caller then splits the node. Returns false when the key is
		/// equal, so callers can skip work.
		/// </summary>
		public bool ReplaceEntryKey(int index, IndexEntryBase indexEntry)
		{
			if (indexEntry.Compare(Keys[index].Key) == 0)
			{
				return false;
			}
			// Takes only the key bytes from indexEntry, so a child's entry passed in keeps its own
			// pointers.
			IndexEntryBase entry = new IndexEntryBase
			{
				Key = indexEntry.Key,
				LeftPointer = Keys[index].LeftPointer,
				RightPointer = Keys[index].RightPointer
			};
			Size += Weight(entry) - Weight(Keys[index]);
			Keys[index] = entry;
			return true;
		}

		/// <summary>
		/// برای پیدا کردن کلید جدا کننده بین دوپوینتر به کار می رود
		/// </summary>
		/// <param name="leftPointer"></param>
		/// <param name="rightPointer"></param>
		/// <returns></returns>
		public int GetDelimitingKeyIndex(NodePointer leftPointer, NodePointer rightPointer)
		{
			// Returns i only when the two pointers are adjacent children with key i between them;
			// otherwise it returns -1.
			for (int i = 0; i < Keys.Length; i++)
			{
				if (Keys[i].LeftPointer == leftPointer)
				{
					if (i < Keys.Length - 1)
					{
						if (Keys[i + 1].LeftPointer == rightPointer)
						{
							return i;
						}
					}
					else if (i == Keys.Length - 1)
					{
						if (Keys[i].RightPointer == rightPointer)
						{
							return i;
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the slot whose left child is the given pointer, or Keys.Length for the trailing
		/// child, or -1.
		/// </summary>
		public int GetKeyIndex(NodePointer leftPointer)
		{
			for (int i = 0; i < Keys.Length; i++)
			{
				if (Keys[i].LeftPointer == leftPointer)
				{
					return i;
				}
			}
			if (Keys[Keys.Length - 1].RightPointer == leftPointer)
				return Keys.Length;
			return -1;
		}

		/// <summary>
		/// Returns the child after leftPointer and the index of the key between them; returns null
		/// for the trailing child or an unknown pointer.
		/// </summary>
		public NodePointer GetRightPointer(NodePointer leftPointer, out int delimitingKeyIndex)
		{
			delimitingKeyIndex = -1;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (Keys[i].LeftPointer == leftPointer)
				{
					if (i < Keys.Length - 1)
					{
						delimitingKeyIndex = i;
						return Keys[i + 1].LeftPointer;
					}
					if (i == Keys.Length - 1)
					{
						delimitingKeyIndex = i;
						return Keys[i].RightPointer;
					}
				}
			}
			return null;
		}

		public NodePointer GetLeftPointer(NodePointer rightPointer, out int delimitingKeyIndex)
		{
			delimitingKeyIndex = -1;
			// The first child has no left sibling.
			for (int i = 0; i < Keys.Length; i++)
			{
				// The child left of Keys[i].LeftPointer is Keys[i-1].LeftPointer, separated by key
				// i-1.
				if (i > 0 && Keys[i].LeftPointer == rightPointer)
				{
					delimitingKeyIndex = i-1;
					return Keys[i-1].LeftPointer;
				}
				// The trailing child's left sibling is the last key's left child.
				if (i == Keys.Length - 1 && Keys[i].RightPointer == rightPointer)
				{
					delimitingKeyIndex = i;
					return Keys[i].LeftPointer;
				}
			}
			return null;
		}

		/// <summary>
		/// Key bytes, plus a two-byte prefix when key sizes vary, plus one child pointer.
		/// </summary>
		public override int Weight(IndexEntryBase indexEntry)
		{
			return indexEntry.Key.Length + (FixKeySize ? 0 : KeyCountSize) + NodePointer.Size;
		}

		/// <summary>
		/// Equal keys match only when they share the same left child.
		/// </summary>
		public override bool EntiryMatch(IndexEntryBase a, IndexEntryBase b)
		{
			return base.EntiryMatch(a, b) && a.LeftPointer != null && b.LeftPointer != null && a.LeftPointer == b.LeftPointer;
		}

		/// <summary>
		/// Rebuilds the array from the end. With replacePointer, the removed key's left child is
		/// kept and its right child is dropped. For example, with keys k0(c0),k1(c1) and trailing
		/// child c2, removing slot 0 gives k1 the left child c0. Removing slot 1 instead makes c1
		/// the trailing child.
		/// </summary>
		public bool RemoveEntry(int index,bool replacePointer=true)
		{
			if (index < 0)
			{
				return false;
			}
			IndexEntryBase[] entries = new IndexEntryBase[KeyCount - 1];
			// The last key takes the trailing pointer with it, as AddKey counts it with the first.
			Size -= Weight(Keys[index]) + (entries.Length == 0 ? NodePointer.Size : 0);
			int pos = entries.Length - 1;
			for (int i = Keys.Length - 1; i >= 0; i--)
			{
				if (i == index)
				{
					continue;
				}
				entries[pos] = Keys[i];
				pos--;
			}
			// A node losing its only key keeps no pointer; the caller places its remaining child.
			if (replacePointer && entries.Length > 0)
			{
				if (index == Keys.Length - 1)
				{
					entries[entries.Length - 1].RightPointer = Keys[index].LeftPointer;
				}
				else
				{
					entries[index].LeftPointer = Keys[index].LeftPointer;
				}
			}
			Keys = entries;
			return true;
		}

		/// <summary>
		/// Removes the key at index and appends the parent separator as this node's new last key,
		/// with the right sibling's first child as its right child. It returns the right sibling's
		/// former first key for the parent. It returns null, changing nothing, when a merge would
		/// fit or the sibling has fewer keys.
		/// </summary>
		public IndexEntryBase Redistribute(IndexSparseNode rightNode, int delimitingKeyIndex,int index)
		{
			if (rightNode.Size + Size - HeaderSize - NodePointer.Size - Weight(Keys[index]) + ParentNode.Weight(ParentNode.Keys[delimitingKeyIndex]) <= MaxSize)
			{
				return null;
			}
			if (rightNode.KeyCount < KeyCount)
			{
				return null;
			}
			IndexEntryBase delimitingKey = new IndexEntryBase
			{
				Key = ParentNode.Keys[delimitingKeyIndex].Key,
				LeftPointer = Keys[Keys.Length-1].LeftPointer,
				RightPointer = rightNode.Keys[0].LeftPointer
			};
			// The removed key's left child moves to the next key, and the old trailing child
			// becomes the separator's left child.
			if (index < Keys.Length - 1)
			{
				delimitingKey.LeftPointer = Keys[Keys.Length-1].RightPointer;
				Keys[index+1].LeftPointer = Keys[index].LeftPointer;
			}
			// The separator takes the removed key's place in Size too, and may pass MaxSize; the
			// caller then splits this node.
			Size += Weight(delimitingKey) - Weight(Keys[index]);
			for (int i = index; i < Keys.Length - 1; i++)
			{
				Keys[i] = Keys[i + 1];
			}
			Keys[Keys.Length - 1] = delimitingKey;
			var result = rightNode.Keys[0];
			// Without pointer replacement, the right node's new first key keeps its own left
			// child.
			rightNode.RemoveEntry(0,false);
			return result;
		}

		/// <summary>
		/// Joins the right sibling to this node with the parent separator between the two key
		/// lists, optionally dropping a key on each side (-1 drops none). For example, 60 + 50 - 10
		/// header - 6 pointer + 12 separator - 12 dropped gives 94.
		/// </summary>
		public bool Merge(IndexSparseNode rightNode, int delimitingKeyIndex, int index,int rightIndex=-1)
		{
			// Both sizes count a header and a trailing pointer, and the merged node keeps one of each.
			int newsize = rightNode.Size + Size - HeaderSize - NodePointer.Size + ParentNode.Weight(ParentNode.Keys[delimitingKeyIndex]);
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
			IndexEntryBase[] entries=new IndexEntryBase[KeyCount+rightNode.KeyCount+1-(index > -1 ? 1 : 0)-(rightIndex > -1 ? 1 : 0)];
			int pos = 0;
			for (int i = 0; i < Keys.Length; i++)
			{
				if (i == index)
				{
					continue;
				}
				entries[pos] = Keys[i];
				pos++;
			}
			// When the dropped key is the left side's last key, its left child becomes the
			// separator's left child and the trailing child is dropped.
			if (index > -1 && index == Keys.Length - 1)
			{
				entries[pos] = new IndexEntryBase { 
					Key = ParentNode.Keys[delimitingKeyIndex].Key,
					LeftPointer = Keys[index].LeftPointer,
					RightPointer = rightNode.Keys[0].LeftPointer
				};
			}
			else 
			{
				entries[pos] = new IndexEntryBase
				{
					Key = ParentNode.Keys[delimitingKeyIndex].Key,
					LeftPointer = Keys[Keys.Length-1].RightPointer,
					RightPointer = rightNode.Keys[0].LeftPointer
				};

				// A dropped inner key passes its left child on to the key that followed it.
				if (index > -1)
				{
					entries[index].LeftPointer = Keys[index].LeftPointer;
				}
			}
			pos++;
			int rightstart = pos;
			for (int i = 0; i < rightNode.Keys.Length; i++)
			{
				if (i == rightIndex)
				{
					continue;
				}
				entries[pos] = rightNode.Keys[i];
				pos++;
			}

			// Keeps the dropped right key's left child, as RemoveEntry does.
			if (rightIndex > -1)
			{
				if (rightIndex == rightNode.Keys.Length - 1)
				{
					entries[entries.Length - 1].RightPointer = rightNode.Keys[rightIndex].LeftPointer;
				}
				else if (rightIndex < rightNode.Keys.Length - 1)
				{
					entries[rightstart + rightIndex].LeftPointer = rightNode.Keys[rightIndex].LeftPointer;
				}
			}
			rightNode.Delete();
			Keys = entries;
			Size = newsize;
			return true;
		}

		/// <summary>
		/// Reads, for each key, a six-byte left child followed by an optional short length and the
		/// key bytes, then one trailing pointer. Each key's RightPointer is set to the next key's
		/// LeftPointer object. The node must have at least one key.
		/// </summary>
		public override void Load(byte[] data, int currentpointer=0)
		{
			for (int i = 0; i < Keys.Length; i++)
			{
				Keys[i] = new IndexEntryBase { LeftPointer = new NodePointer() };
				Keys[i].LeftPointer.ClusterIdentity = BitConverter.ToInt16(data, currentpointer);
				currentpointer += sizeof(short);
				Keys[i].LeftPointer.Position = BitConverter.ToInt32(data, currentpointer);
				currentpointer += sizeof(int);
				if (i > 0)
				{
					Keys[i - 1].RightPointer = Keys[i].LeftPointer;
				}
				short keylenth = KeyLenght;
				if (!FixKeySize)
				{
					keylenth = BitConverter.ToInt16(data, currentpointer);
					currentpointer += sizeof(short);
				}
				Keys[i].Key=new byte[keylenth];
				Array.Copy(data, currentpointer, Keys[i].Key, 0, keylenth);
				currentpointer+=keylenth;
			}
			Keys[Keys.Length - 1].RightPointer = new NodePointer
			{
				ClusterIdentity = BitConverter.ToInt16(data, currentpointer)
			};
			currentpointer += sizeof(short);
			Keys[Keys.Length - 1].RightPointer.Position = BitConverter.ToInt32(data, currentpointer);
		}

		/// <summary>
		/// Writes the layout Load reads; only left children and the last trailing pointer are
		/// stored.
		/// </summary>
		protected override void OnAfterGetData(byte[] data, int currentpointer)
		{
			for (int i = 0; i < Keys.Length; i++)
			{
				BitConverter.GetBytes(Keys[i].LeftPointer.ClusterIdentity).CopyTo(data, currentpointer);
				currentpointer += sizeof(short);
				BitConverter.GetBytes(Keys[i].LeftPointer.Position).CopyTo(data, currentpointer);
				currentpointer += sizeof(int);
				if (!FixKeySize)
				{
					BitConverter.GetBytes((short)Keys[i].Key.Length).CopyTo(data, currentpointer);
					currentpointer += sizeof(short);
				}
				Keys[i].Key.CopyTo(data, currentpointer);
				currentpointer += Keys[i].Key.Length;
			}
			BitConverter.GetBytes(Keys[Keys.Length - 1].RightPointer.ClusterIdentity).CopyTo(data, currentpointer);
			currentpointer += sizeof(short);
			BitConverter.GetBytes(Keys[Keys.Length - 1].RightPointer.Position).CopyTo(data, currentpointer);
		}
	}
}
