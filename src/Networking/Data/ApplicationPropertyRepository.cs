/*
 * Stores named application properties as an upsert keyed on Name. Insert first runs an UPDATE of
 * Value for that Name and calls the base insert only when no row changed, so saving the same name
 * twice leaves one row. GetById takes the property name as its key.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Linq;

namespace Brinevex.Networking.Data
{
    public class ApplicationPropertyRepository : EntityRepository<ApplicationProperty>
    {
        private static readonly string UPDATE = "UPDATE ApplicationProperty SET [Value]=@Value WHERE Name=@Name";
        private static readonly string SELECT_PROPERTY = "SELECT Name, Value FROM ApplicationProperty WHERE Name=@Name";

        public override bool Insert(ApplicationProperty property)
        {
            var parameters = new QueryParameter[]{
                new QueryParameter("Name", property.Name),
                new QueryParameter("Value", property.Value)
            };

            // Update the existing entry first, insert only if no entry was updated
            if (Execute(UPDATE, parameters) == 0)
            {
                base.Insert(property);
            }

            // Returns true both after an update and after an insert; the base Insert's return
            // value is not passed on.
            return true;
        }

        public override ApplicationProperty GetById(object name)
        {
            return this.GetEntity(SELECT_PROPERTY, QueryParameter.Single("Name", name));
        }
    }
}
