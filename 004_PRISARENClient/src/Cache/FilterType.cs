/*
 * Comparison operators a filter condition can apply, from equality to set membership.
 */
namespace PRISAREN.Client.Cache
{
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
        NotIn
    }

}
