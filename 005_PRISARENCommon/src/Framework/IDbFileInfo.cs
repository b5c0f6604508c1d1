/*
 * Describes a stored file by its full name and a compression flag.
 */
namespace PRISAREN.Common.Framework
{
    interface IDbFileInfo
    {
        string FullFileName { get; }
        bool Compress { get; set; }
    }
}
