/*
 * A place where stock is kept, known by its id and name.
 */
namespace Brinevex.Pos.Core.Models
{
    public class Warehouse
    {
        public object Id { get; set; }

        public string Name { get; set; }
    }
}
