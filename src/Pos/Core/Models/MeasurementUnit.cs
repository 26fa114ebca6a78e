/*
 * Holds a measurement unit's id and name.
 */
namespace Brinevex.Pos.Core.Models
{
    public class MeasurementUnit
    {
        public object Id { get; set; }

        public string Name { get; set; }
    }
}
