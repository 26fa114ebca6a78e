/*
 * Holds one business partner. The same address and contact fields as Company carry the same length
 * limits. Flags mark the record as a customer, a supplier, enabled or tax exempt. Discounts and
 * loyalty cards hang off the record as sequences. Only Name is required.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class Customer
    {
        public object Id { get; set; }

        [MaxLength(50)]
        public string Code { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        [MaxLength(50)]
        public string TaxNumber { get; set; }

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

        public Country Country { get; set; }

        [MaxLength(255)]
        public string Email { get; set; }

        [MaxLength(50)]
        public string PhoneNumber { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// IsCustomer and IsSupplier are independent, so one record can be both, or neither.
        /// </summary>
        public bool IsCustomer { get; set; }

        public bool IsSupplier { get; set; }

        public bool IsTaxExempt { get; set; }

        /// <summary>
        /// A plain int that is zero by default; no range is checked here.
        /// </summary>
        public int DueDatePeriod { get; set; }

        /// <summary>
        /// Unlike the dates on Document, both dates are nullable, so a customer may have neither.
        /// </summary>
        public DateTime? DateCreated { get; set; }

        public DateTime? DateUpdated { get; set; }

        /// <summary>
        /// Null means the customer has no discounts.
        /// </summary>
        public IEnumerable<CustomerDiscount> Discounts { get; set; }

        /// <summary>
        /// Cards are plain strings, with no model of their own.
        /// </summary>
        public IEnumerable<string> LoyaltyCards { get; set; }
    }
}
