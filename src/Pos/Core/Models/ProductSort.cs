namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Code sorts by product code; the others sort by name.
    /// </summary>
    public enum ProductSort
    {
        None = 0,
        Name = 1,
        Code = 2
    }
}
