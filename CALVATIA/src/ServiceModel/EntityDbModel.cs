/*
 * Builds and runs SQL for one entity type against a table named by pluralizing the last segment of
 * the entity's type name. Each operation hands DbExecute a lambda and an operation label. The
 * lambda receives a command, sets its text and parameters, then maps rows through the subclass's
 * ToEntity or returns a scalar or an affected-row count. Column lists come from reflection over
 * T1's public properties, skipping NotMapped properties and reference types other than string.
 * Inserts take only Addable properties and updates only Editable ones. The key column name is read
 * once per closed generic type from a new T1 instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CALVATIA.ServiceModel
{
    /// 엔터티별 DB 동작에 해당하는 A Generic CRUD(Create, Read, Update, Delete) 모델 클래스
    public abstract class EntityDbModel<T1, T2> : DbModel where T1 : IUniqueEntity<T2>, new()
    {
        /// <summary>
        /// A fixed, read-only en-US culture, so pluralization follows English rules whatever the
        /// current thread culture is.
        /// </summary>
        protected static CultureInfo USCultureInfo = CultureInfo.ReadOnly(new CultureInfo("en-US"));

        protected static readonly Type NotMappedAttributeType = typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute);

        /// <summary>
        /// Cached table name, computed once per closed generic type: for T1 = Ns.Category the last
        /// segment "Category" is pluralized to "Categories", and every query in this class targets
        /// that table.
        /// </summary>
        private static readonly string _Name = System.Data.Entity.Design.PluralizationServices.PluralizationService.CreateService(USCultureInfo).Pluralize(typeof(T1).FullName.Split('.').Last());

        /// <summary>
        /// Creating a throwaway T1, which the new() constraint allows, is the only way to reach
        /// KeyFieldName, so T1's constructor runs during type initialization.
        /// </summary>
        protected static readonly string KeyName = new T1().KeyFieldName;

        protected static readonly Type T1Type = typeof(T1);

        /// <summary>
        /// Maps one record to an entity for every row-returning query. All, Find and FindAll by
        /// property select only mapped scalar columns, while the other queries use SELECT *, so the
        /// mapping must cope with either column set.
        /// </summary>
        protected abstract T1 ToEntity(IDataRecord record);
        
        /// <summary>
        /// Used whenever the caller passes no orderings. It must hold at least one entry, because
        /// every listing query appends ORDER BY followed by these.
        /// </summary>
        protected abstract OrderBy[] DefaultOrderBys { get; }

        public EntityDbModel() : base()
        {
        }
        
        public EntityDbModel( IDbConnection connection ) : base( connection )
        {
        }

        public static string GetPluralizedName()
        {
            return _Name;
        }

        /// <summary>
        /// Creates a new pluralization service on each call rather than reusing the cached table
        /// name.
        /// </summary>
        public static string GetPluralizedName( string value )
        {
            return System.Data.Entity.Design.PluralizationServices.PluralizationService.CreateService( USCultureInfo ).Pluralize(value);
        }

        /// <summary>
        /// Returns every row, selecting an explicit column list instead of *, ordered by the given
        /// orderings or by DefaultOrderBys.
        /// </summary>
        public virtual IEnumerable<T1> All(params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string name = "";
                StringBuilder sb = new StringBuilder(1000);

                // The mapped columns are public properties with no NotMapped attribute whose type
                // is a value type, an enum or string.
                foreach (PropertyInfo info in T1Type.GetProperties())
                {
                    object[] attrs = info.GetCustomAttributes(NotMappedAttributeType, true);
                    if (attrs != null && attrs.Length > 0) continue;

                    name = info.Name;

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    // Each column is quoted by SqlEscape and followed by ", ", e.g. Id then Name
                    // gives "Id", "Name", with a trailing separator.
                    sb.Append(name.SqlEscape()).Append(", ");
                }

                OrderBy[] orderS = orderBys == null || orderBys.Length == 0 ? DefaultOrderBys : orderBys;
                string orderBysString = string.Join(", ", orderS.Select(a => a.ToString()));

                // ToString(0, Length - 2) drops the final ", ". This requires at least one mapped
                // column, otherwise the length would be negative.
                cmd.CommandText = "SELECT " + sb.ToString(0, sb.Length - 2) + " FROM " + GetPluralizedName() + " ORDER BY " + orderBysString;

                return cmd.EnumerateRecords(ToEntity);
            }, "All");
        }
        
        /// <summary>
        /// Returns rows where one named property equals value, using the same column selection as
        /// All. If propertyName matches no mapped scalar property, it returns an empty sequence
        /// without running SQL.
        /// </summary>
        public virtual IEnumerable<T1> FindAll<T3>(string propertyName, T3 value, params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string name = "";
                StringBuilder sb = new StringBuilder(1000);
                string conditionString = "";

                foreach (PropertyInfo info in T1Type.GetProperties())
                {
                    object[] attrs = info.GetCustomAttributes(NotMappedAttributeType, true);
                    if (attrs != null && attrs.Length > 0) continue;

                    name = info.Name;

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    sb.Append(name.SqlEscape()).Append(", ");

                    {
                        // 특정 컬럼으로 찾기
                        if (info.Name == propertyName)
                        {
                            // A null or DBNull value becomes IS NULL, because "= NULL" never
                            // matches in SQL.
                            if ( value == null || value.Equals(DBNull.Value) )
                            {
                                conditionString = name.SqlEscape() + " IS NULL";
                            }
                            else
                            {
                                // The parameter is named after the property, e.g. "Name"=@Name,
                                // and is typed from the property's CLR type.
                                conditionString = name.SqlEscape() + "=@" + name;

                                cmd.Parameters.Add(cmd.CreateParameter(name, info.PropertyType.ToDbType(), value));
                            }
                        }
                    }

                }

                if (string.IsNullOrEmpty(conditionString)) return Enumerable.Empty<T1>();

                OrderBy[] orderS = orderBys == null || orderBys.Length == 0 ? DefaultOrderBys : orderBys;
                string orderBysString = string.Join(", ", orderS.Select(a => a.ToString()));

                cmd.CommandText = "SELECT " + sb.ToString(0, sb.Length - 2) + " FROM " + GetPluralizedName() + " WHERE " + conditionString+ " ORDER BY " + orderBysString;

                return cmd.EnumerateRecords(ToEntity);
            }, "FindAll");
        }

        /// <summary>
        /// Filters with a prebuilt query whose text becomes the WHERE clause and whose parameters
        /// are copied onto the command. An empty condition returns no rows rather than the whole
        /// table.
        /// </summary>
        public virtual IEnumerable<T1> FindAll(QueryBase query, params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string conditionString = query.ToString();
                if (string.IsNullOrEmpty(conditionString)) return Enumerable.Empty<T1>();

                conditionString = " WHERE " + conditionString;

                string orderBysString = "";

                if (orderBys != null && orderBys.Length > 0)
                {
                    orderBysString = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                }
                else
                {
                    orderBysString = " ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                }

                string sql = "SELECT * FROM " + GetPluralizedName() + conditionString + orderBysString;
                cmd.CommandText = sql;

                // The query's parameters must match the @names used in its condition text.
                foreach(var param in query.GetParameters())
                {
                    cmd.Parameters.Add(cmd.CreateParameter(param.Name, param.DbType, param.Value));
                }

                return cmd.EnumerateRecords(ToEntity);
            }, "FindAll");

        }

        /// <summary>
        /// Returns one page of the whole table together with the table's total row count.
        /// </summary>
        public virtual SearchedItems<T1> All(int offset, int limit, OrderBy[] orderBys)
        {
            return DbExecute( cmd =>
            {
                string orderBysString = "";

                if (orderBys != null && orderBys.Length > 0)
                {
                    orderBysString = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                }
                else
                {
                    orderBysString = " ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                }

                string sql = "SELECT * FROM " + GetPluralizedName() + orderBysString;

                // With offset 0 and limit -1 no paging clause is added. With offset 20 and limit
                // 10 the SQL ends in OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY. That syntax
                // needs the ORDER BY that is always present. A positive offset with limit -1 skips
                // rows without a fetch cap.
                if (offset > 0 || limit>-1)
                {
                    sql += " OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit>-1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;

                // Rows are read into an array first. Count then runs its own DbExecute and returns
                // the table's total, not the page size.
                SearchedItems<T1> searchedItems = new SearchedItems<T1>(cmd.EnumerateRecords(ToEntity).ToArray())
                {
                    Count = Count(),
                    Offset = offset
                };

                // Limit records how many rows came back, not how many were asked for: a request
                // for 10 on a last page of 3 gives 3.
                searchedItems.Limit = searchedItems.Items.Length;

                return searchedItems;
            }, "All");
        }

        /// <summary>
        /// Like the paged All, but filtered by query. The total count is taken with the same WHERE
        /// clause, so it reflects matching rows only.
        /// </summary>
        public virtual SearchedItems<T1> Search(int offset, int limit, QueryBase query, OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string conditionString = query.ToString();
                // An empty condition yields no items, a count of 0 and the requested offset.
                if (string.IsNullOrEmpty(conditionString)) return new SearchedItems<T1>(new T1[0],0,offset);

                conditionString = " WHERE " + conditionString;

                string orderBysString = "";

                if (orderBys != null && orderBys.Length > 0)
                {
                    orderBysString = " ORDER BY " + string.Join( ",", orderBys.Select(o => o.ToString()) );
                }
                else
                {
                    orderBysString = " ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                }

                string sql = "SELECT * FROM " + GetPluralizedName() + conditionString + orderBysString;

                if (offset > 0 || limit>-1)
                {
                    sql += " OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }

                cmd.CommandText = sql;

                foreach (var param in query.GetParameters())
                {
                    cmd.Parameters.Add(cmd.CreateParameter(param.Name, param.DbType, param.Value));
                }

                // The rows are read into an array before the same command is reused for the count.
                SearchedItems< T1 > searchedItems = new SearchedItems< T1 >(cmd.EnumerateRecords(ToEntity).ToArray());

                // The command keeps all its parameters; the count text references only the query's
                // parameters, not @offset or @limit.
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + conditionString;

                object count = cmd.ExecuteScalar();
                // The scalar is unboxed as int, and null becomes 0.
                searchedItems.Count = count == null ? 0 : (int)count;
                searchedItems.Offset = offset;
                searchedItems.Limit = searchedItems.Items.Length;
                return searchedItems;
            }, "Search");
        }

        /// <summary>
        /// Runs caller-written SQL and maps each row through ToEntity. The caller's parameter
        /// objects are attached as given.
        /// </summary>
        public virtual IEnumerable<T1> ExecuteQuery( string sql, params IDataParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var p in dataParameters)
                {
                    cmd.Parameters.Add(p);
                }

                cmd.CommandText = sql;
                return cmd.EnumerateRecords(ToEntity);
            }, "ExecuteQuery");
        }

        /// <summary>
        /// Runs caller-written SQL that returns no rows and gives back the affected-row count
        /// reported by the provider.
        /// </summary>
        public virtual int ExecuteNoneQuery(string sql, params IDataParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var p in dataParameters)
                {
                    cmd.Parameters.Add(p);
                }

                cmd.CommandText = sql;

                return cmd.ExecuteNonQuery();
            }, "ExecuteNoneQuery");
        }

        /// <summary>
        /// Runs caller-written SQL and returns the provider's first-column, first-row value
        /// unconverted.
        /// </summary>
        public virtual object ExecuteScalar(string sql, params IDataParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var p in dataParameters)
                {
                    cmd.Parameters.Add(p);
                }

                cmd.CommandText = sql;
                
                return cmd.ExecuteScalar();
            }, "ExecuteScalar" );
        }

        /// <summary>
        /// Loads one entity by key with the same column selection as All.
        /// </summary>
        public virtual T1 Find(T2 key)
        {
            // A null or default key, such as 0 for int, returns default(T1) without touching the
            // database.
            if (key == null || key.Equals(default(T2))) return default(T1);

            return DbExecute(cmd =>
            {
                string name = "";
                StringBuilder sb = new StringBuilder(1000);
                string conditionString = "";

                foreach (PropertyInfo info in T1Type.GetProperties())
                {
                    object[] attrs = info.GetCustomAttributes(NotMappedAttributeType, true);
                    if (attrs != null && attrs.Length > 0) continue;

                    name = info.Name;

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    sb.Append(name.SqlEscape()).Append(", ");

                    // Only the key property adds the WHERE condition, and the key is typed from
                    // the property's CLR type.
                    if (info.Name == KeyName)
                    {
                        conditionString = name.SqlEscape() + "=@" + name;
                        cmd.Parameters.Add(cmd.CreateParameter(name, info.PropertyType.ToDbType(), key));
                    }
                }

                // If T1 has no mapped scalar property named KeyName, there is nothing to filter
                // on, so the result is default(T1).
                if (string.IsNullOrEmpty(conditionString)) return default(T1);

                cmd.CommandText = "SELECT " + sb.ToString(0, sb.Length - 2) + " FROM " + GetPluralizedName() + " WHERE " + conditionString;

                // Returns the first row, or default(T1) when none matches.
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");
        }

        /// <summary>
        /// Counts all rows in the table; a null scalar gives 0.
        /// </summary>
        public virtual int Count()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName();
                object count = cmd.ExecuteScalar();
                if (count != null)
                { return (int)count; }

                return 0;
            },"Count");
        }

        /// <summary>
        /// Reports whether a row with this key exists. Unlike Find and Delete, it does not screen
        /// out a default key before querying.
        /// </summary>
        public virtual bool Exsits(T2 key)
        {
            return DbExecute(cmd =>
            {
                string conditionString = KeyName.SqlEscape() + "=@" + KeyName;
                cmd.Parameters.Add(cmd.CreateParameter(KeyName, typeof(T2).ToDbType(), key));

                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + " WHERE " + conditionString;
                
                // COUNT(*) is unboxed directly as int.
                return ((int)cmd.ExecuteScalar()) > 0;
            }, "Exsits");
        }

        /// <summary>
        /// Counts rows where one property equals value, matching the property exactly as FindAll by
        /// property does. It returns 0 without querying when no mapped scalar property matches.
        /// </summary>
        public virtual int Count<T3>(string propertyName, T3 value)
        {
            return DbExecute(cmd =>
            {
                string name = "";
                string conditionString = "";

                foreach (PropertyInfo info in T1Type.GetProperties())
                {
                    object[] attrs = info.GetCustomAttributes(NotMappedAttributeType, true);
                    if (attrs != null && attrs.Length > 0) continue;

                    name = info.Name;

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    {
                        // 특정 컬럼으로 찾기
                        if (info.Name == propertyName)
                        {
                            if (value == null || value.Equals(DBNull.Value))
                            {
                                conditionString = name.SqlEscape() + " IS NULL";
                            }
                            else
                            {
                                conditionString = name.SqlEscape() + "=@" + name;
                                cmd.Parameters.Add(cmd.CreateParameter(name, info.PropertyType.ToDbType(), value));
                            }
                        }
                    }
                }
                
                if (string.IsNullOrEmpty(conditionString)) return 0;

                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + " WHERE " + conditionString;

                return (int)cmd.ExecuteScalar();
            }, "Count");
        }

        /// <summary>
        /// Returns the maximum of maxPropertyName over rows where propertyName equals value.
        /// </summary>
        public virtual T4 Max<T3,T4>(string propertyName, T3 value, string maxPropertyName)
        {
            return DbExecute(cmd =>
            {
                string name = "";
                string conditionString = "";
                string maxChlaseString = "";

                foreach (PropertyInfo info in T1Type.GetProperties())
                {
                    object[] attrs = info.GetCustomAttributes(NotMappedAttributeType, true);
                    if (attrs != null && attrs.Length > 0) continue;

                    name = info.Name;

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    {
                        // 특정 컬럼으로 찾기
                        if (info.Name == propertyName)
                        {
                            if (value == null || value.Equals(DBNull.Value))
                            {
                                conditionString = name.SqlEscape() + " IS NULL";
                            }
                            else
                            {
                                conditionString = name.SqlEscape() + "=@" + name;
                                cmd.Parameters.Add(cmd.CreateParameter(name, info.PropertyType.ToDbType(), value));
                            }
                        }

                        // 특정 컬럼의 최대값 컬럼
                        if (info.Name == maxPropertyName)
                        {
                            // Builds the aggregate expression, e.g. MAX("Version").
                            maxChlaseString = "MAX(" + name.SqlEscape() + ")";
                        }
                    }
                }

                // With no matching filter property, no SQL runs and default(T4) is returned.
                if (string.IsNullOrEmpty(conditionString)) return default(T4);

                cmd.CommandText = "SELECT " + maxChlaseString + " FROM " + GetPluralizedName() + " WHERE " + conditionString ;

                // The scalar is unboxed directly, so T4 must be the exact runtime type the
                // provider returns for that column.
                return (T4)cmd.ExecuteScalar();
            }, "Max");
        }

        /// <summary>
        /// Inserts one entity built from its Addable properties. It returns true only when exactly
        /// one row is inserted, and false for null input or when no column qualifies.
        /// </summary>
        public virtual bool Add(T1 resource)
        {
            if (resource == null)
                return false;

            return DbExecute(cmd =>
            {
                PropertyInfo[] setterInfos = T1Type.GetProperties();

                List<string> names = new List<string>(setterInfos.Length);

                Type addableType = typeof(AddableAttribute);

                foreach ( PropertyInfo info in setterInfos )
                {
                    object[] attrs = info.GetCustomAttributes(addableType, true);
                    // Properties without the Addable attribute are left out of the insert.
                    if (attrs == null || attrs.Length < 1) continue;

                    object value = info.GetValue(resource, null);

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    {
                        // A reference-typed property that is a unique entity is stored as its key
                        // value, or NULL when it is left empty, in a column named after the
                        // property. Other reference types are never inserted.
                        Type genericArgType = info.PropertyType.GetIUniqueEntityGenericArgument();
                        if (genericArgType != null)
                        {
                            names.Add(info.Name);
                            // The referenced entity's key is read through its property named by
                            // this entity's KeyName.
                            value = value == null ? null : info.PropertyType.GetProperty(KeyName).GetValue( value, null );
                            cmd.Parameters.Add(cmd.CreateParameter(info.Name, genericArgType.ToDbType(), value));
                        }
                        continue;
                    }

                    // Null scalar values are omitted entirely, so those columns take whatever the
                    // database supplies.
                    if (value != null)
                    {
                        names.Add(info.Name);
                        cmd.Parameters.Add(cmd.CreateParameter(info.Name, info.PropertyType.ToDbType(), value));
                    }
                }

                if(names.Count ==0) return false;

                // For Name and Age this yields INSERT INTO Table ("Name", "Age") VALUES (@Name,
                // @Age).
                cmd.CommandText = "INSERT INTO " + GetPluralizedName() + " (" + string.Join(", ", names.Select(a => a.SqlEscape())) + ")" + " VALUES (" + string.Join(", ", names.Select(a => "@" + a)) + ")";

                return cmd.ExecuteNonQuery() == 1;
            }, "Add");
        }

        /// <summary>
        /// Inserts like Add, then returns the key the database generated, or default(T2) on null
        /// input, no columns or no inserted row.
        /// </summary>
        public virtual T2 AddAutoKeyEntity( T1 resource)
        {
            if (resource == null)
                return default(T2);

            return DbExecute(cmd =>
            {
                PropertyInfo[] setterInfos = T1Type.GetProperties();

                List<string> names = new List<string>(setterInfos.Length);

                Type addableType = typeof(AddableAttribute);

                foreach (PropertyInfo info in setterInfos)
                {
                    object[] attrs = info.GetCustomAttributes(addableType, true);
                    if (attrs == null || attrs.Length < 1) continue;

                    object value = info.GetValue(resource, null);

                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    {
                        Type genericArgType = info.PropertyType.GetIUniqueEntityGenericArgument();
                        if (genericArgType != null)
                        {
                            names.Add(info.Name);
                            value = value == null ? null : info.PropertyType.GetProperty(KeyName).GetValue(value, null);
                            cmd.Parameters.Add(cmd.CreateParameter(info.Name, genericArgType.ToDbType(), value));
                        }
                        continue;
                    }

                    if (value != null)
                    {
                        names.Add(info.Name);
                        cmd.Parameters.Add(cmd.CreateParameter(info.Name, info.PropertyType.ToDbType(), value));
                    }
                }

                if (names.Count == 0) return default(T2);

                cmd.CommandText = "INSERT INTO " + GetPluralizedName() + " (" + string.Join(", ", names.Select(a => a.SqlEscape())) + ")" + " VALUES (" + string.Join(", ", names.Select(a => "@" + a)) + ")";

                if (cmd.ExecuteNonQuery() < 1) return default(T2);

                // @@IDENTITY is SQL Server's last identity value generated on this connection. The
                // same command is reused, with the insert parameters still attached but
                // unreferenced.
                cmd.CommandText = "SELECT @@IDENTITY";
                object o = cmd.ExecuteScalar();

                if (o == null)
                {
                    return default(T2);
                }

                // The identity value is converted to T2, e.g. a numeric 42 becomes int 42.
                return (T2)Convert.ChangeType(o, typeof(T2));
                
            }, "AddAutoKeyEntity");
        }

        /// <summary>
        /// Updates the Editable scalar properties of the row whose key matches the entity's key. It
        /// returns true only when exactly one row changes.
        /// </summary>
        public virtual bool Update(T1 resource)
        {
            if (resource == null)
                return false;

            return DbExecute(cmd =>
            {
                PropertyInfo[] setterInfos = T1Type.GetProperties();
                List<string> names = new List<string>(30);

                Type editableType = typeof(EditableAttribute);
                Type bitflagsType = typeof(BitFlagsAttribute);

                T2 key = default( T2 );

                foreach (PropertyInfo info in setterInfos )
                {
                    // The key is captured before the Editable filter, so it is found even when the
                    // key property itself is not editable.
                    if ( info.Name == KeyName )
                    {
                        // Casting from the boxed value requires the key property's type to be
                        // exactly T2.
                        key = (T2)info.GetValue(resource);
                    }

                    object[] attrs = info.GetCustomAttributes(editableType, true);
                    if (attrs == null || attrs.Length<1) continue;

                    object value = info.GetValue(resource, null);

                    // Reference-typed Editable properties other than string are not updated,
                    // unlike Add, which stores unique-entity references as keys.
                    if (!info.PropertyType.IsValueType && info.PropertyType != typeof(string) && !info.PropertyType.IsEnum)
                    { continue; }

                    object[] flagAttrs = info.GetCustomAttributes(bitflagsType, true);
                    if (flagAttrs == null || flagAttrs.Length == 0)
                    {
                        names.Add(info.Name.SqlEscape() + "=@" + info.Name);
                    }
                    else
                    {
                        // BitFlags columns are OR-ed with the stored value: stored 0101 and a
                        // parameter of 0010 give 0111, so this update can set bits but never clear
                        // them.
                        names.Add(info.Name.SqlEscape() + "=" + info.Name.SqlEscape() + " | @" + info.Name);
                    }

                    cmd.Parameters.Add(cmd.CreateParameter(info.Name, info.PropertyType.ToDbType(), value));
                }

                if (names.Count == 0) return false;

                // The key is checked only after the loop, so an entity with a default key is never
                // sent to the database.
                if (key == null || key.Equals(default(T2))) return false;

                cmd.Parameters.Add(cmd.CreateParameter(KeyName, typeof(T2).ToDbType(), key));
                cmd.CommandText = "UPDATE " + GetPluralizedName() + " SET " + string.Join(", ", names) + " WHERE " + KeyName.SqlEscape() + "=@" + KeyName;

                return cmd.ExecuteNonQuery() == 1;
            }, "Update");
        }

        /// <summary>
        /// Deletes the row with this key. A null or default key returns false without querying, and
        /// true means exactly one row was removed.
        /// </summary>
        public virtual bool Delete(T2 key)
        {
            if (key == null || key.Equals(default(T2))) return false;
            return DbExecute(cmd =>
            {
                cmd.Parameters.Add(cmd.CreateParameter(KeyName, typeof(T2).ToDbType(), key));
                cmd.CommandText = "DELETE FROM " + GetPluralizedName() + " WHERE " + KeyName.SqlEscape() + "=@" + KeyName;
                return cmd.ExecuteNonQuery() == 1;
            }, "Delete");
        }

        /// <summary>
        /// Removes every row in the table and returns how many were deleted.
        /// </summary>
        public virtual int DeleteAll()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "DELETE FROM " + GetPluralizedName();
                return cmd.ExecuteNonQuery();
            }, "DeleteAll");
        }
    }
}
