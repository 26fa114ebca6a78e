namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// The access level a named action requires.
    /// </summary>
    public class SecurityKey
    {
        public string Name { get; set; }

        public int Level { get; set; }
    }
}
