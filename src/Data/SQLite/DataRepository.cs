/*
 * Builds SQL from T's properties and the table's live columns. Each operation first reads the
 * table's column names with a query that returns no rows, matches them to T's properties through
 * DataConversion, and then writes SELECT, INSERT, UPDATE or DELETE text with :Name placeholders.
 * The placeholders are bound by Repository.Execute or a Connector. Each call opens new connectors,
 * so the column lookup is repeated: once for All and Delete, twice for GetById and Insert, and
 * three times for Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// Repository of one entity type with working defaults taken from the type: the table is
    /// named like the class, its columns are the simple public properties whose names the table
    /// has, and the key is Id (or the first column property when the type has no Id).
    /// </summary>
    public abstract class DataRepository<T> : Repository
    {
        /// <summary>
        /// Brackets quote the class name as an identifier; it is computed once for each closed type
        /// T.
        /// </summary>
        private static readonly string TableName = "[" + typeof(T).Name + "]";

        public virtual IEnumerable<T> All()
        {
            using (var connector = new Connector(this.DataFile))
            {
                // Select reads every row into a list before the connector is disposed, so the
                // returned rows stay usable.
                return connector.Select<T>(GetSelectQuery());
            }
        }

        public virtual T GetById(object id)
        {
            PropertyInfo key = GetKeyProperty();
            using (var connector = new Connector(this.DataFile))
            {
                // The key's name serves as both column and parameter; for the key Id the text ends
                // with WHERE [Id]=:Id, and id is bound to Id.
                return connector.SelectEntity<T>(GetSelectQuery() + " WHERE [" + key.Name + "]=:" + key.Name, SQLiteQueryParameter.Single(key.Name, id));
            }
        }

        /// <summary>
        /// Inserts every column property but Id, which the database generates.
        /// </summary>
        public virtual bool Insert(T entity)
        {
            // A property named Id in any casing is left out of both the column list and the value
            // list.
            var properties = GetColumnProperties().Where(p => !string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase)).ToList();
            string sql = "INSERT INTO " + TableName + " (" + string.Join(", ", properties.Select(p => "[" + p.Name + "]")) +
                ") VALUES (" + string.Join(", ", properties.Select(p => ":" + p.Name)) + ")";

            // Parameters are built for every column property, Id included, though the SQL names
            // only the others.
            return Execute(sql, GetParameters(entity)) > 0;
        }

        public virtual void Update(T entity)
        {
            PropertyInfo key = GetKeyProperty();
            // Every column except the key goes into SET; the key appears only in WHERE.
            var properties = GetColumnProperties().Where(p => p != key);

            string sql = "UPDATE " + TableName + " SET " + string.Join(", ", properties.Select(p => "[" + p.Name + "]=:" + p.Name)) +
                " WHERE [" + key.Name + "]=:" + key.Name;

            Execute(sql, GetParameters(entity));
        }

        public virtual void Delete(object id)
        {
            PropertyInfo key = GetKeyProperty();
            Execute("DELETE FROM " + TableName + " WHERE [" + key.Name + "]=:" + key.Name, SQLiteQueryParameter.Single(key.Name, id));
        }

        private string GetSelectQuery()
        {
            // Only matched columns are listed, so a table column without a property is never read.
            return "SELECT " + string.Join(", ", GetColumnProperties().Select(p => "[" + p.Name + "]")) + " FROM " + TableName;
        }

        private IList<PropertyInfo> GetColumnProperties()
        {
            using (var connector = new Connector(this.DataFile))
            {
                // WHERE 1=0 returns no rows, but the reader still carries the table's column
                // names; passing a null connection makes the read use its own connection.
                List<string> columns = connector.Read("SELECT * FROM " + TableName + " WHERE 1=0", null, null, DataConversion.GetColumnNames);
                return DataConversion.GetColumnProperties(typeof(T), columns);
            }
        }

        private PropertyInfo GetKeyProperty()
        {
            return DataConversion.GetKeyProperty(GetColumnProperties());
        }

        private List<SQLiteQueryParameter> GetParameters(T entity)
        {
            // Property values are read from the entity by reflection, giving one parameter per
            // column property with the same name.
            return GetColumnProperties().Select(p => new SQLiteQueryParameter(p.Name, p.GetValue(entity))).ToList();
        }
    }
}
