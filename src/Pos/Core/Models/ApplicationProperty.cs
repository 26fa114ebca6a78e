/*
 * Holds a name and a string value. The parameterless constructor leaves both null.
 */
namespace Brinevex.Pos.Core.Models
{
    public class ApplicationProperty
    {
        public ApplicationProperty()
        {
        }

        public ApplicationProperty(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
