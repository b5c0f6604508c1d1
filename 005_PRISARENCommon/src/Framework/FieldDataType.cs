/*
 * Lists field data types; Text, Boolean and Number alias String, Bool and Long.
 */
namespace PRISAREN.Common.Framework
{
    public enum FieldDataType
    {
        DateTime,
        Long,
        Intager,
        Decimal,
        Char,
        String,
        Bool,
        Guid,
        DynamicType,
        Text = String,
        Boolean = Bool,
        Number = Long
    }
}
