using System.Collections.Generic;

namespace DataMigration
{
    /// <summary>
    /// The services read from and written to, and the id maps (source id to target id) that
    /// later importers read.
    /// </summary>
    public class ImportContext
    {
        public ImportContext(SourceServices source, TargetServices target)
        {
            Source = source;
            Target = target;
        }

        public SourceServices Source { get; }

        public TargetServices Target { get; }

        public Dictionary<object, object> Taxes { get; } = new Dictionary<object, object>();

        public Dictionary<object, object> ProductGroups { get; } = new Dictionary<object, object>();

        public Dictionary<object, object> Products { get; } = new Dictionary<object, object>();

        public Dictionary<object, object> PaymentTypes { get; } = new Dictionary<object, object>();

        public Dictionary<object, object> Users { get; } = new Dictionary<object, object>();

        public Dictionary<object, object> Customers { get; } = new Dictionary<object, object>();
    }
}
