/*
 * Passes document add, modify and remove notifications straight to the document repository, one
 * repository call per event; removal hands over only the document's Id, so the repository deletes
 * by key.
 */
using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Models;

internal class DocumentChangeHandler
{
    private DocumentRepository documentRepository;

    public DocumentChangeHandler(DocumentRepository repository)
    {
        documentRepository = repository;
    }

    internal void OnDocumentAdded(Document document)
    {
        documentRepository.Insert(document);
    }

    internal void OnDocumentModified(Document document)
    {
        documentRepository.Update(document);
    }

    internal void OnDocumentRemoved(Document document)
    {
        documentRepository.Delete(document.Id);
    }
}
