/*
 * Holds a country's id, name and code. Company and Customer reference it.
 */
namespace Brinevex.Pos.Core.Models
{
    public class Country
    {
        public object Id { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }
    }
}
