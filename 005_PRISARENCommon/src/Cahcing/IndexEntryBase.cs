/*
 * Holds one index entry: a byte key, a count of entries sharing it, a pointer to the item data,
 * and left and right node pointers. Byte-wise helpers compare, prefix-match, shorten and extend
 * the key.
 */
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PRISAREN.Common.Cahcing
{
    public class IndexEntryBase
    {
        public byte[] Key { get; set; }
        public int SameKeyCount { get; set; }
        public DataPointer DataPointer { get; set; }
        public NodePointer LeftPointer { get; set; }
        public NodePointer RightPointer { get; set; }
        public int Compare(byte[] key)
        {
            return Key.Compare(key, true);
        }

        /// <summary>
        /// Finds the first position where a byte of Key exceeds key's byte and returns Key up to
        /// that byte. For Key {1,5,9} and key {1,3,7} the position is 1, giving {1,5}. If no such
        /// byte exists, or it is Key's last byte, the whole Key is returned.
        /// </summary>
        public byte[] GetDelimitingKey(byte[] key)
        {
            int delimitingKeyIndex = -1;
            for (int i = 0; i < Key.Length && i < key.Length; i++)
            {
                if (Key[i] > key[i])
                {
                    delimitingKeyIndex = i;
                    break;
                }
            }
            if (delimitingKeyIndex > -1 && delimitingKeyIndex < Key.Length - 1)
            {
                byte[] result = new byte[delimitingKeyIndex + 1];
                for (int i = 0; i <= delimitingKeyIndex; i++)
                {
                    result[i] = Key[i];
                }
                return result;
            }
            return Key;
        }

        /// <summary>
        /// Returns 1 when Key sorts before key or is a shorter prefix of it, -1 when Key is greater
        /// at the first difference, and 0 when key is a prefix of Key. Key {1,2,3} with key {1,2}
        /// gives 0. Either key null gives -10.
        /// </summary>
        public int StartWith(byte[] key)
        {
            if (Key != null && key != null)
            {
                for (int i = 0; i < Key.Length && i < key.Length; i++)
                {
                    if (Key[i] < key[i])
                    {
                        return 1;
                    }
                    else if (Key[i] > key[i])
                    {
                        return -1;
                    }
                }
                if (Key.Length < key.Length)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            return -10;
        }

        /// <summary>
        /// True only for equal lengths and equal bytes; a null on either side is false.
        /// </summary>
        public bool KeyMatch(byte[] key)
        {
            if (Key != null && key != null && Key.Length == key.Length)
            {
                for (int i = 0; i < Key.Length; i++)
                {
                    if (Key[i] != key[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends key's bytes after the existing ones to build a composite key, e.g. {1,2} plus
        /// {3} gives {1,2,3}.
        /// </summary>
        public void AddKey(byte[] key)
        {
            if (Key == null)
            {
                Key = key;
            }
            else
            {
                byte[] newKey = new byte[key.Length + Key.Length];
                Key.CopyTo(newKey, 0);
                key.CopyTo(newKey, Key.Length);
                Key = newKey;
            }
        }
    }
}
