/*
 * Reads a Guid from 16 bytes at an offset in a byte array, and compares two byte arrays byte by
 * byte.
 */
using System;
using System.Net.Sockets;

namespace PRISAREN.Common.Framework
{
    public static class Extensions
    {
       

        public static Guid GetGuid(byte[] data,int startIndex)
        {
            var guidArray = new byte[16];
            Array.Copy(data, startIndex, guidArray, 0, 16);
            return new Guid(guidArray);
        }

        /// <summary>
        /// Returns 1 when a's first differing byte is smaller and -1 when it is larger. With an
        /// equal shared prefix, compareLen ranks the shorter array as 1; otherwise the result is 0.
        /// Either array being null gives -10.
        /// </summary>
        public static int Compare(this byte[] a, byte[] b, bool compareLen)
        {
            if(a!=null && b != null)
            {
                for (int i = 0; i < a.Length && i < b.Length; i++)
                {
                    if (a[i] < b[i])
                        return 1;
                    if (a[i] > b[i])
                        return -1;
                }
                if (compareLen)
                {
                    if (a.Length > b.Length)
                        return -1;
                    if (a.Length < b.Length)
                        return 1;
                }
                return 0;
            }
            return -10;
        }


    }





}
