/*
 * Gives a document's next number as text, built from a counter value.
 */
using Brinevex.Pos.Core.Models;

namespace Brinevex.Pos.Facade
{
    public interface IDocumentNumberService
    {
        string GetNextDocumentNumberFor(Document document, int counter);
    }
}
