using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Brinevex.Pos.Core.Models
{
    public class User
    {
        public object Id { get; set; }

        [MaxLength(255)]
        public string FirstName { get; set; }

        [MaxLength(255)]
        public string LastName { get; set; }

        public int AccessLevel { get; set; }

        public bool IsEnabled { get; set; }

        [MaxLength(255)]
        public string Email { get; set; }

        /// <summary>
        /// Null on update keeps the stored password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// First and last name separated by a space, leaving out a missing part.
        /// </summary>
        public string FullName => string.Join(" ", new[] { this.FirstName, this.LastName }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
    }
}
