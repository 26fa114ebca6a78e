/*
 * Holds the company's own details: name, an address split into parts, country, tax number,
 * contacts, logo and bank account. DataAnnotations attributes state the limits, and only Name is
 * marked Required. The string limits are 255 or 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class Company
    {
        public object Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        [MaxLength(255)]
        public string StreetName { get; set; }

        [MaxLength(255)]
        public string AdditionalStreetName { get; set; }

        [MaxLength(50)]
        public string BuildingNumber { get; set; }

        [MaxLength(50)]
        public string PlotIdentification { get; set; }

        [MaxLength(255)]
        public string CitySubdivisionName { get; set; }

        [MaxLength(50)]
        public string PostalCode { get; set; }

        [MaxLength(255)]
        public string City { get; set; }

        [MaxLength(255)]
        public string CountrySubentity { get; set; }

        /// <summary>
        /// A Country reference rather than a length-limited string.
        /// </summary>
        public Country Country { get; set; }

        [MaxLength(50)]
        public string TaxNumber { get; set; }

        [MaxLength(255)]
        public string Email { get; set; }

        [MaxLength(50)]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Raw image bytes, with no length attribute.
        /// </summary>
        public byte[] Logo { get; set; }

        /// <summary>
        /// A nested object, not a set of flat columns.
        /// </summary>
        public BankAccount BankAccount { get; set; }
    }
}
