namespace PRISAREN.Client.Cache
{
    /// <summary>
    /// Comparison operators available to filters.
    /// </summary>
    public enum FilterType
    {
        Equal,
        NotEqual,
        Like,
        NotLike,
        Greater,
        Less,
        GreaterAndEqual,
        LessAndEqual,
        In,
        NotIn,

        // Other names the services use for the same operators.
        Eq = Equal,
        Equality = Equal,
        Equals = Equal,
        equals = Equal,
        Contains = Like,
        GreaterThan = Greater,
        GreaterOrEqual = GreaterAndEqual,
        GreaterOrEquals = GreaterAndEqual,
        GreatOrEqual = GreaterAndEqual,
        GreaterThanOrEqual = GreaterAndEqual,
        BiggerEqual = GreaterAndEqual,
        MoreThanOrEqual = GreaterAndEqual,
        GtEq = GreaterAndEqual,
        dfrom = GreaterAndEqual,
        LessOrEqual = LessAndEqual,
        LessOrEquals = LessAndEqual,
        LowOrEqual = LessAndEqual,
        LessThanOrEqual = LessAndEqual,
        SmallerEqual = LessAndEqual,
        LtEq = LessAndEqual,
        dto = LessAndEqual
    }

}
