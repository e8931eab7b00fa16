/*
 * Turns HTTP query-string values into sort and filter objects for a data query. Sort strings
 * become OrderBy entries once their column name passes a character check. Filter values may start
 * with a two-character operator: HasOperator detects it, GetSqlOperator maps it, and Create builds
 * a FieldQuery or BetweenQuery, parsing operands as integers for a fixed set of numeric column
 * names. The array overload builds one query per value and joins them with OrQuery. Malformed
 * input raises ReturnStatusCodeException with BadRequest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public static class QueryCreator
    {
        /// <summary>
        /// Permitted sort column names are ASCII letters, digits, underscore and dot only; any
        /// other character, such as a space or a quote, makes CreateOrderBy reject the request.
        /// </summary>
        private static readonly Regex ColumnName = new Regex("^[A-Za-z0-9_\\.]+$");

        /// <summary>
        /// Converts each sort string on its own; a null or empty array means no ordering and yields
        /// null.
        /// </summary>
        public static OrderBy[] CreateOrderBy(string[] values)
        {
            if (values == null || values.Length < 1)
                return null;

            var list = new List<OrderBy>();

            foreach (var value in values)
            {
                list.Add(CreateOrderBy(value));
            }

            if (list.Count > 0)
                return list.ToArray();

            return null;
        }

        /// <summary>
        /// Reads "column [direction]" split on spaces, e.g. "StudyDate desc" gives StudyDate DESC.
        /// The direction word is lower-cased before the comparison, so "DESC" also works, while a
        /// missing or any other second word leaves ASC. Words after the second are ignored.
        /// </summary>
        public static OrderBy CreateOrderBy(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            string name = value;
            SortOrder order = SortOrder.ASC;

            if (name.Contains(" "))
            {
                var parameter = name.Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries);

                name = parameter[0];

                if (parameter.Length > 1 && !string.IsNullOrEmpty(parameter[1]) && parameter[1].ToLower() == "desc")
                    order = SortOrder.DESC;
            }

            if (!ColumnName.IsMatch(name))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            return new OrderBy(name, order);
        }

        /// <summary>
        /// Builds a filter for one field. Integer types skip parsing and become Int32 equality. For
        /// other types the string form is inspected: with no operator prefix it is a string
        /// equality, e.g. "CT"; otherwise the first two characters choose the operator and the rest
        /// is the operand, e.g. "&gt;&gt;5" on SeriesNumber gives GreaterThan 5 as Int32. A null
        /// value returns null so callers can drop it.
        /// </summary>
        public static QueryBase Create<T>(string name, T value, int number = 0, bool guid = false)
        {
            if (value == null)
                return null;

            if (typeof(T) == typeof(int) || typeof(T) == typeof(int?))
            {
                return new FieldQuery(name, SqlOperator.Equal, value, DbType.Int32, number);
            }
            else
            {
                if (!HasOperator(value.ToString()))
                    return new FieldQuery(name, SqlOperator.Equal, value, DbType.String, number);
                
                var operandString = value.ToString();

                // An operator with no operand, e.g. "==" alone, produces no filter rather than an
                // error.
                if (operandString.Length < 3)
                    return null;
                
                var sqlOp = GetSqlOperator(operandString.Substring(0, 2));
                var valueString = operandString.Substring(2);
                
                if (sqlOp == SqlOperator.Between)
                {
                    // Range bounds are separated by '~', e.g. "=~20200101~20201231" gives 20200101
                    // and 20201231. Empty pieces are discarded, so "=~~5" has one bound and
                    // returns null, and pieces after the second are ignored.
                    var parameter = valueString.Split(new[] {'~'}, StringSplitOptions.RemoveEmptyEntries);

                    if (parameter == null || parameter.Length < 2)
                        return null;

                    // These column names take integer bounds; a bound that does not parse fails
                    // the request.
                    if (name == "SeriesNumber" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method")
                    {
                        int parameter1;
                        if (!int.TryParse(parameter[0], out parameter1))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                        int parameter2;
                        if (!int.TryParse(parameter[1], out parameter2))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        
                        return new BetweenQuery(name, parameter1, parameter2, DbType.Int32, false);
                    }
                    else
                    {
                        return new BetweenQuery(name, parameter[0], parameter[1], DbType.String, false);
                    }
                }
                else
                {
                    // These names need an integer operand here too. A value without an operator
                    // prefix never reaches this point and stays a string equality.
                    if (name == "SeriesNumber" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method")
                    {
                        int parameter;
                        if (!int.TryParse(valueString, out parameter))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        
                        return new FieldQuery(name, sqlOp, parameter, DbType.Int32, number);
                    }
                    else
                    {
                        return new FieldQuery(name, sqlOp, valueString, DbType.String, number);
                    }
                }
            }
        }

        /// <summary>
        /// Combines several values for one field. A single value behaves like the scalar overload
        /// with number 0, while several get numbers 1..n. Null results are dropped and the rest are
        /// joined with OrQuery, e.g. modality ["CT","MR"] gives CT OR MR.
        /// </summary>
        public static QueryBase Create<T>(string name, T[] values)
        {
            if (values == null || values.Length == 0)
                return null;

            if (values.Length == 1)
                return Create(name, values[0]);

            var list = new List<QueryBase>();

            for (var i = 0; i < values.Length; i++)
            {
                list.AddIfNotNull(Create(name, values[i], i + 1));
            }

            if (list.Count == 0)
                return null;

            if (list.Count == 1)
                return list[0];

            return new OrQuery(list.ToArray());
        }

        /// <summary>
        /// Only these nine two-character prefixes count as operators; a value starting any other
        /// way, e.g. "=5", is matched literally as a whole.
        /// </summary>
        private static bool HasOperator(string value)
        {
            if (value.Length < 2)
                return false;

            var prefix = value.Substring(0, 2);

            switch (prefix)
            {
                case "==":
                case "!=":
                case "=~":
                case ">=":
                case "<=":
                case ">>":
                case "<<":
                case "**":
                case "=*":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a prefix already accepted by HasOperator to its SqlOperator. "**" gives Like, so
        /// callers add their own % wildcards. An unknown prefix fails with BadRequest.
        /// </summary>
        private static SqlOperator GetSqlOperator(string operationString)
        {
            if (string.IsNullOrEmpty(operationString) || operationString.Length < 2)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            switch (operationString)
            {
                case "==": return SqlOperator.Equal;
                case "!=": return SqlOperator.NotEqual;
                case "=~": return SqlOperator.Between;
                case ">=": return SqlOperator.GreaterThanOrEqual;
                case "<=": return SqlOperator.LessThanOrEqual;
                case ">>": return SqlOperator.GreaterThan;
                case "<<": return SqlOperator.LessThan;
                case "**": return SqlOperator.Like;
                case "=*": return SqlOperator.Flags;
            }

            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        }
    }
}
