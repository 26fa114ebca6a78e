/*
 * An immutable pair of an id and an optional date, both set only by the constructor.
 */
using System;

namespace Brinevex.Pos.Core.Models
{
    public class EntityDate
    {
        public EntityDate(object id, DateTime? date)
        {
            this.Id = id;
            this.Date = date;
        }

        public object Id { get; }

        public DateTime? Date { get; }
    }
}
