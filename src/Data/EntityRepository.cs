/*
 * Builds SELECT, INSERT, UPDATE and DELETE statements from the entity type and runs them through
 * Repository. Every time a statement or its parameter list is built, GetColumnProperties queries
 * the table's columns again, so only properties whose names the table actually has take part.
 * Parameters are named after the properties, matching the @Name placeholders the statements
 * contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brinevex.Data
{
    /// <summary>
    /// Repository of one entity type with working defaults taken from the type: the table is
    /// named like the class, its columns are the simple public properties whose names the table
    /// has, and the key is Id (or the first column property when the type has no Id).
    /// </summary>
    public abstract class EntityRepository<T> : Repository
    {
        /// <summary>
        /// The name is fixed per closed generic type, so EntityRepository&lt;Product&gt; always
        /// uses [Product].
        /// </summary>
        private static readonly string TableName = "[" + typeof(T).Name + "]";

        protected virtual string SelectQueryString
        {
            get
            {
                // Each read of this property makes one extra round trip to fetch the table's
                // column names.
                return "SELECT " + string.Join(", ", GetColumnProperties().Select(p => "[" + p.Name + "]")) + " FROM " + TableName;
            }
        }

        /// <summary>
        /// Inserts every column property but Id, which the database generates.
        /// </summary>
        protected virtual string InsertQueryString
        {
            get
            {
                // When the type has no Id column, nothing is excluded here, and every column
                // property is inserted.
                var properties = GetColumnProperties().Where(p => !IsId(p)).ToList();
                return "INSERT INTO " + TableName + " (" + string.Join(", ", properties.Select(p => "[" + p.Name + "]")) +
                    ") VALUES (" + string.Join(", ", properties.Select(p => "@" + p.Name)) + ")";
            }
        }

        protected T GetEntity(string sql, params QueryParameter[] parameters)
        {
            return GetEntity<T>(sql, parameters);
        }

        public virtual IEnumerable<T> All()
        {
            return GetEntities<T>(SelectQueryString);
        }

        public virtual T GetById(object id)
        {
            PropertyInfo key = GetKeyProperty();
            // With an Id property this ends in "WHERE [Id]=@Id"; without one, the first column
            // property is used as the key.
            return GetEntity(SelectQueryString + " WHERE [" + key.Name + "]=@" + key.Name, QueryParameter.Single(key.Name, id));
        }

        public virtual bool Insert(T entity)
        {
            // Returns true when at least one row was inserted.
            return Execute(InsertQueryString, GetParameters(entity)) > 0;
        }

        /// <summary>
        /// Inserts the entity and returns the value the database generated for the identity column.
        /// </summary>
        public virtual TId Insert<TId>(T entity, string identityColumn)
        {
            string sql = InsertQueryString;
            // The output clause goes just before " VALUES", giving for example "INSERT INTO [Tax]
            // ([Name]) OUTPUT INSERTED.[Id] VALUES (@Name)". An overridden InsertQueryString
            // without " VALUES" makes IndexOf return -1, and string.Insert then throws.
            int values = sql.IndexOf(" VALUES", StringComparison.OrdinalIgnoreCase);
            sql = sql.Insert(values, " OUTPUT INSERTED.[" + identityColumn + "]");

            // The inserted identity comes back as the first column of the first row, converted to
            // TId.
            return Get<TId>(sql, GetParameters(entity));
        }

        public virtual void Update(T entity)
        {
            PropertyInfo key = GetKeyProperty();
            // Every column except the key is written, and the key is used only in the WHERE
            // clause.
            var properties = GetColumnProperties().Where(p => p != key);

            string sql = "UPDATE " + TableName + " SET " + string.Join(", ", properties.Select(p => "[" + p.Name + "]=@" + p.Name)) +
                " WHERE [" + key.Name + "]=@" + key.Name;

            // The affected-row count is ignored, so when no row matches the key nothing changes
            // and no error is raised.
            Execute(sql, GetParameters(entity));
        }

        public virtual void Delete(object id)
        {
            PropertyInfo key = GetKeyProperty();
            Execute("DELETE FROM " + TableName + " WHERE [" + key.Name + "]=@" + key.Name, QueryParameter.Single(key.Name, id));
        }

        private static bool IsId(PropertyInfo property)
        {
            return string.Equals(property.Name, "Id", StringComparison.OrdinalIgnoreCase);
        }

        private IList<PropertyInfo> GetColumnProperties()
        {
            // WHERE 1=0 returns no rows, but the reader still carries the column names, which the
            // extractor returns as one list for First to take.
            List<string> columns = GetList<List<string>>("SELECT * FROM " + TableName + " WHERE 1=0", new ColumnNameExtractor()).First();
            return DataConversion.GetColumnProperties(typeof(T), columns);
        }

        private PropertyInfo GetKeyProperty()
        {
            return DataConversion.GetKeyProperty(GetColumnProperties());
        }

        private List<QueryParameter> GetParameters(T entity)
        {
            // byte[] properties become ImageQueryParameter, so a null image still binds as
            // varbinary instead of going through Bind.
            return GetColumnProperties()
                .Select(p => p.PropertyType == typeof(byte[])
                    ? new ImageQueryParameter(p.Name, (byte[])p.GetValue(entity))
                    : new QueryParameter(p.Name, p.GetValue(entity)))
                .ToList();
        }

        private class ColumnNameExtractor : IDataExtractor<List<string>>
        {
            public IEnumerable<List<string>> Extract(System.Data.IDataReader reader)
            {
                // Reader.Read is never called here; only the column names from the result schema
                // are needed.
                return new[] { DataConversion.GetColumnNames(reader) };
            }
        }
    }
}
