using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Services
{
    /// <summary>
    /// Reads the starting cash records and document ids that the data migration copies.
    /// </summary>
    public class DocumentHelperService : LocalService
    {
        private StartingCashRepository startingCashRepository;
        private DocumentRepository documentRepository;

        public DocumentHelperService(String dataFile) : base(dataFile)
        {
            this.startingCashRepository = this.InitializeRepository<StartingCashRepository>();
            this.documentRepository = this.InitializeRepository<DocumentRepository>();
        }

        /// <summary>
        /// Every starting cash record, open or closed.
        /// </summary>
        public IEnumerable<StartingCashRecord> GetStartingCashRecords()
        {
            return this.startingCashRepository.GetStartingCashRecords();
        }

        /// <summary>
        /// The lowest document id above the given one, or null.
        /// </summary>
        public object GetNextDocumentId(object id)
        {
            return this.documentRepository.GetNextDocumentId(id);
        }

        /// <summary>
        /// The highest document id below the given one, or null.
        /// </summary>
        public object GetPreviousDocumentId(object id)
        {
            return this.documentRepository.GetPreviousDocumentId(id);
        }
    }
}
