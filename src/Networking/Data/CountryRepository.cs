using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Reads and writes the country list; All returns countries sorted by name.
    /// </summary>
    public class CountryRepository : EntityRepository<Country>
    {
        private static readonly string
            SELECT_ALL_COUNTRIES = "SELECT Id, Name, Code FROM Country ORDER BY Name";

        /// <summary>
        /// Returns all countries.
        /// </summary>
        /// <returns>Collection of Country model.</returns>
        public override IEnumerable<Country> All()
        {
            return this.GetEntities<Country>(SELECT_ALL_COUNTRIES);
        }

        private static readonly string
            SELECT_BY_ID = "SELECT Id, Name, Code FROM Country WHERE Id=@Id";

        /// <summary>
        /// Returns the country for the specified id.
        /// </summary>
        /// <param name="id">Id of the country.</param>
        /// <returns>Country model</returns>
        public override Country GetById(object id)
        {
            return this.GetEntity<Country>(SELECT_BY_ID, QueryParameter.Single("Id", id));
        }

        private static readonly string INSERT_COUNTRY = "INSERT INTO Country (Name, Code) OUTPUT INSERTED.[Id] VALUES (@Name, @Code)";

        /// <summary>
        /// Inserts a new Country record.
        /// </summary>
        /// <param name="entity">Country model</param>
        /// <returns>Bool value indicating success or failure.</returns>
        public override bool Insert(Country entity)
        {
            var id = this.Get<int>(INSERT_COUNTRY, new QueryParameter("Name", entity.Name), new QueryParameter("Code", entity.Code));

            // Only a positive returned id is copied onto the entity, and the same test decides the
            // result.
            if (id > 0)
            {
                entity.Id = id;
            }

            return id > 0;
        }

        private static readonly string UPDATE_COUNTRY = "UPDATE Country SET Name=@Name, Code=@Code Where Id=@Id";
        /// <summary>
        /// Updates a Country.
        /// </summary>
        /// <param name="country">Country</param>
        public void Update(Country country)
        {
            this.Execute(
                UPDATE_COUNTRY,
                new QueryParameter("Id", country.Id),
                new QueryParameter("Name", country.Name),
                new QueryParameter("Code", country.Code)
            );
        }

        /// <summary>
        /// Returns a single bit, so the result is always true or false and never null.
        /// </summary>
        private static readonly string COUNTRY_EXISTS = "SELECT CAST(CASE WHEN EXISTS (SELECT Id FROM Country WHERE Id=@id) THEN 1 ELSE 0 END AS BIT)";
        /// <summary>
        /// Checks if a country exists.
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>Boolean</returns>
        public bool Exists(object id)
        {
            // The parameter is named Id while the SQL uses @id.
            return Get<bool>(COUNTRY_EXISTS, QueryParameter.Single("Id", id));
        }

        private static readonly string SELECT_ID_BY_CODE = "SELECT Id FROM Country WHERE Code=@Code";
        /// <summary>
        /// Returns the country id by the country code.
        /// </summary>
        /// <param name="code">Country code</param>
        /// <returns>Country id</returns>
        public int GetIdByCode(string code)
        {
            // With no matching code the query returns no row; if codes repeat, the first row
            // returned decides the id.
            return Get<int>(SELECT_ID_BY_CODE, QueryParameter.Single("Code", code));
        }
    }
}
