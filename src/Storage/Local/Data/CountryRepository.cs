using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Reads and writes the country list; All returns countries sorted by name.
    /// </summary>
    public class CountryRepository : DataRepository<Country>
    {
        private static readonly string
            SELECT_ALL_COUNTRIES = "SELECT Id, Name, Code FROM Country ORDER BY Name",
            SELECT_BY_ID = "SELECT Id, Name, Code FROM Country WHERE Id=:Id",
            INSERT_COUNTRY = "INSERT INTO Country (Name, Code) VALUES (:Name, :Code)",
            UPDATE_COUNTRY = "UPDATE Country SET Name=:Name, Code=:Code WHERE Id=:Id",
            COUNTRY_EXISTS = "SELECT EXISTS (SELECT Id FROM Country WHERE Id=:Id)",
            SELECT_ID_BY_CODE = "SELECT Id FROM Country WHERE Code=:Code COLLATE NOCASE";

        /// <summary>
        /// Returns all countries.
        /// </summary>
        public override IEnumerable<Country> All()
        {
            using (var db = new Connector(this.DataFile))
            {
                return db.Select<Country>(SELECT_ALL_COUNTRIES, null);
            }
        }

        /// <summary>
        /// Returns the country for the specified id, or null.
        /// </summary>
        public override Country GetById(object id)
        {
            using (var db = new Connector(this.DataFile))
            {
                return db.SelectEntity<Country>(SELECT_BY_ID, SQLiteQueryParameter.Single("Id", id));
            }
        }

        /// <summary>
        /// Inserts a new Country record; only a positive new id is copied onto the entity.
        /// </summary>
        public override bool Insert(Country entity)
        {
            long id;

            this.Execute(INSERT_COUNTRY, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("Name", entity.Name),
                new SQLiteQueryParameter("Code", entity.Code)
            }, out id);

            if (id > 0)
            {
                entity.Id = id;
            }

            return id > 0;
        }

        /// <summary>
        /// Updates a Country.
        /// </summary>
        public void Update(Country country)
        {
            this.Execute(UPDATE_COUNTRY,
                new SQLiteQueryParameter("Id", country.Id),
                new SQLiteQueryParameter("Name", country.Name),
                new SQLiteQueryParameter("Code", country.Code));
        }

        /// <summary>
        /// Checks if a country exists.
        /// </summary>
        public bool Exists(object id)
        {
            return Get<long>(COUNTRY_EXISTS, SQLiteQueryParameter.Single("Id", id)) == 1;
        }

        /// <summary>
        /// Returns the country id by the country code, or 0 when no country has that code; if codes
        /// repeat, the first row returned decides the id.
        /// </summary>
        public int GetIdByCode(string code)
        {
            return Convert.ToInt32(Get<long>(SELECT_ID_BY_CODE, SQLiteQueryParameter.Single("Code", code)));
        }
    }
}
