/*
 * Groups document types under a category. The list of types starts empty, not null, so callers can
 * add to it without a null check.
 */
using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Id 1 is purchase, 2 sales and 3 inventory count.
    /// </summary>
    public class DocumentCategory
    {
        public DocumentCategory()
        {
        }

        /// <summary>
        /// Sets only the id and name, and LanguageKey stays null.
        /// </summary>
        public DocumentCategory(object id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public object Id { get; set; }

        public string Name { get; set; }

        public string LanguageKey { get; set; }

        public List<DocumentType> DocumentTypes { get; set; } = new List<DocumentType>();
    }
}
