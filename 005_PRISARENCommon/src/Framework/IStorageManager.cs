/*
 * Declares storage operations that write and read DbFileInfo entries by file name, list a
 * directory's entries, and open or close the store.
 */
using System.Collections.Generic;

namespace PRISAREN.Common.Framework
{
    public interface IStorageManager
    {
        void Write(DbFileInfo fileInfo);

        DbFileInfo Read(string fileName);

        DbFileInfo Read(string fileName, bool checkFilExists);

        T Read<T>(string fileName, bool checkFilExists,bool compress);

        List<DbFileInfo> ReadDirectory(string directory);

        void Close();

        void Open();
    }
}
