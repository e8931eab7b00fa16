/*
 * Models a WHERE condition as a tree of query nodes. ToString renders the SQL text, and
 * GetParameters yields placeholder values in the same left-to-right order. AndQuery and OrQuery
 * hold child nodes and join their text. IsNullQuery is a leaf with no parameters, and OrderBy
 * renders one sort term.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALVATIA.ServiceModel
{
	public class OrderBy
	{
		protected OrderBy() { }
		public OrderBy(string fieldName, SortOrder sortOrder)
		{
			this.FieldName = fieldName;
			this.SortOrder = sortOrder;
		}
		public string FieldName { get; }
		public SortOrder SortOrder { get; }

		/// <summary>
		/// The field goes through SqlEscape, and the sort order is appended in its ToString form
		/// after a space.
		/// </summary>
		public override string ToString() => $"{FieldName.SqlEscape()} {this.SortOrder}";
	}
	public class AndQuery : QueryBase
	{
		List<QueryBase> _list;
		/// <summary>
		/// _list stays null here, and QueryList creates it on first access.
		/// </summary>
		protected AndQuery() { }
		public AndQuery(params QueryBase[] queries)
		{
			_list = new List<QueryBase>();
			_list.AddRange(queries);
		}
		public override SqlOperator SqlOperator => SqlOperator.And;
		public IList<QueryBase> QueryList => _list = _list ?? new List<QueryBase>();

		public override string ToString()
		{
			// No children give an empty string, and a single child is returned without brackets,
			// so children X and Y give "(X AND Y)".
			if(QueryList.Count == 0)
				return "";
			else if(QueryList.Count == 1)
				return QueryList[0].ToString();
			return "(" + string.Join(" AND ", QueryList.Select(q => q.ToString())) + ")";
		}
		public override IEnumerable<QueryParameter> GetParameters()
		{
			// Children are walked recursively in list order, so parameters come out in the order
			// their text appears.
			foreach(var query in QueryList)
				foreach(var parameter in query.GetParameters())
					yield return parameter;
		}
	}
	public class QueryParameter
	{
		public QueryParameter() { }
		/// <summary>
		/// Holds the same name, DbType and value that the CreateParameter extension takes, and the
		/// parameterless constructor leaves all three at their defaults.
		/// </summary>
		public QueryParameter(string name, DbType dbType, object value)
		{
			this.Name = name;
			this.Value = value;
			this.DbType = dbType;
		}
		public string Name { get; }
		public object Value { get; }
		public DbType DbType { get; }
	}
	public class OrQuery : QueryBase
	{
		List<QueryBase> _list;
		protected OrQuery() { }
		public OrQuery(params QueryBase[] queries)
		{
			_list = new List<QueryBase>();
			_list.AddRange(queries);
		}
		public override SqlOperator SqlOperator => SqlOperator.Or;
		public IList<QueryBase> QueryList => _list = _list ?? new List<QueryBase>();

		public override string ToString()
		{
			if(QueryList.Count == 0)
				return "";
			else if(QueryList.Count == 1)
				return QueryList[0].ToString();
			// The brackets keep an OR group from binding with an AND around it.
			return "(" + string.Join(" OR ", QueryList.Select(q => q.ToString())) + ")";
		}

		public override IEnumerable<QueryParameter> GetParameters()
		{
			foreach(var query in QueryList)
				foreach(var parameter in query.GetParameters())
					yield return parameter;
		}
	}
	public abstract class QueryBase
	{
		public abstract IEnumerable<QueryParameter> GetParameters();

		protected QueryBase() { }
		protected QueryBase(SqlOperator sqlOperator)
		{
			this.SqlOperator = sqlOperator;
		}
		/// <summary>
		/// AndQuery, OrQuery and IsNullQuery override this with a fixed value, so what the base
		/// constructor stored is not seen through them.
		/// </summary>
		public virtual SqlOperator SqlOperator { get; }
	}
	public abstract class FieldQueryBase : QueryBase
	{
		protected FieldQueryBase() { }
		/// <summary>
		/// This overload leaves SqlOperator at its default.
		/// </summary>
		protected FieldQueryBase(string fieldName)
		{
			this.FieldName = fieldName;
		}
		protected FieldQueryBase(string fieldName, SqlOperator sqlOperator)
			: base(sqlOperator)
		{
			this.FieldName = fieldName;
		}
		public virtual string FieldName { get; }
	}
	public class IsNullQuery : FieldQueryBase
	{
		protected IsNullQuery() { }
		public IsNullQuery(string fieldName, bool isNot = false)
			: base(fieldName)
		{
			this.IsNot = isNot;
		}
		public override SqlOperator SqlOperator => SqlOperator.IsNull;
		public bool IsNot { get; }

		public override string ToString()
		{
			if(IsNot)
				return $"{FieldName.SqlEscape()} IS NOT NULL";
			return $"{FieldName.SqlEscape()} IS NULL";
		}
		public override IEnumerable<QueryParameter> GetParameters()
		{
			// The text has no placeholders, so the sequence is empty.
			yield break;
		}
	}
}
