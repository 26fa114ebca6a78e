/*
 * Holds a register's id and its name, which is limited to 255 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class CashRegister
    {
        public object Id { get; set; }

        [MaxLength(255)]
        public string Name { get; set; }
    }
}
