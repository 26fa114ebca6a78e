using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Models;

/// <summary>
/// Maps document add, modify and remove events one-to-one onto repository insert, update and delete
/// by Id.
/// </summary>
internal class DocumentChangeHandler
{
    private DocumentRepository documentRepository;

    public DocumentChangeHandler(DocumentRepository repository)
    {
        documentRepository = repository;
    }

    internal void OnDocumentAdded(Document arg)
    {
        documentRepository.Insert(arg);
    }

    internal void OnDocumentModified(Document arg)
    {
        documentRepository.Update(arg);
    }

    internal void OnDocumentRemoved(Document arg)
    {
        documentRepository.Delete(arg.Id);
    }
}
