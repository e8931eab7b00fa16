namespace CALVATIA.ServiceModel
{
    public enum SortOrder
    {
        ASC,
        DESC
    }

    public enum SqlOperator
    {
        And,
        Or,
        IsNull,
        Equal,
        NotEqual,
        Between,
        GreaterThanOrEqual,
        LessThanOrEqual,
        GreaterThan,
        LessThan,
        Like,
        Flags
    }
}
