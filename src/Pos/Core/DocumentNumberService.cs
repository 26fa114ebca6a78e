using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade;

namespace Brinevex.Pos.Core
{
    /// <summary>
    /// Numbers a document from its type's code, its year and the counter value, for example INV-2026-000042.
    /// </summary>
    public class DocumentNumberService : IDocumentNumberService
    {
        public string GetNextDocumentNumberFor(Document document, int counter)
        {
            return string.Format("{0}-{1}-{2:000000}", document.DocumentType.Code, document.Date.Year, counter);
        }
    }
}
