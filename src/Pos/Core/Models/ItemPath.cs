namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// A group with its full path of group names.
    /// </summary>
    public class ItemPath
    {
        public object Id { get; set; }

        public string Path { get; set; }
    }
}
