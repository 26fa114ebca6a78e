/*
 * Has no members; Default is one shared instance created once.
 */
namespace Brinevex.Pos.Core.Models
{
    public class Package
    {
        public static Package Default { get; } = new Package();
    }
}
