using System.Collections.Generic;
using System.Data;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// One field compared with one value: "F" &lt;op&gt; @p, where p is the field name without dots
    /// followed by the number when it is above zero.
    /// </summary>
    public class FieldQuery : FieldQueryBase
    {
        protected FieldQuery() { }

        public FieldQuery(string fieldName, SqlOperator sqlOperator, object value, DbType dbType, int number)
            : base(fieldName, sqlOperator)
        {
            Value = value;
            DbType = dbType;
            Number = number;
        }

        public object Value { get; }

        public DbType DbType { get; }

        public int Number { get; }

        protected string ParameterName => "@" + FieldName.Replace(".", "") + (Number > 0 ? Number.ToString() : "");

        public override string ToString()
        {
            var field = FieldName.SqlEscape();
            switch (SqlOperator)
            {
                case SqlOperator.NotEqual: return $"{field} <> {ParameterName}";
                case SqlOperator.GreaterThan: return $"{field} > {ParameterName}";
                case SqlOperator.GreaterThanOrEqual: return $"{field} >= {ParameterName}";
                case SqlOperator.LessThan: return $"{field} < {ParameterName}";
                case SqlOperator.LessThanOrEqual: return $"{field} <= {ParameterName}";
                case SqlOperator.Like: return $"{field} LIKE {ParameterName}";
                case SqlOperator.Flags: return $"({field} & {ParameterName}) = {ParameterName}";
                default: return $"{field} = {ParameterName}";
            }
        }

        public override IEnumerable<QueryParameter> GetParameters()
        {
            yield return new QueryParameter(ParameterName, DbType, Value);
        }
    }

    /// <summary>
    /// "F" [NOT ]BETWEEN @pFrom AND @pTo, both ends included.
    /// </summary>
    public class BetweenQuery : FieldQueryBase
    {
        protected BetweenQuery() { }

        public BetweenQuery(string fieldName, object from, object to, DbType dbType, bool isNot)
            : base(fieldName, SqlOperator.Between)
        {
            From = from;
            To = to;
            DbType = dbType;
            IsNot = isNot;
        }

        public object From { get; }

        public object To { get; }

        public DbType DbType { get; }

        public bool IsNot { get; }

        private string ParameterName => "@" + FieldName.Replace(".", "");

        public override string ToString() => $"{FieldName.SqlEscape()} {(IsNot ? "NOT " : "")}BETWEEN {ParameterName}From AND {ParameterName}To";

        public override IEnumerable<QueryParameter> GetParameters()
        {
            yield return new QueryParameter(ParameterName + "From", DbType, From);
            yield return new QueryParameter(ParameterName + "To", DbType, To);
        }
    }
}
