/*
 * Marks a class as a migration importer and names the step it runs in.
 */
using System;

namespace DataMigration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ImporterAttribute : Attribute
    {
        public ImporterAttribute(ImportOrder order)
        {
            Order = order;
        }

        public ImportOrder Order { get; }
    }
}
