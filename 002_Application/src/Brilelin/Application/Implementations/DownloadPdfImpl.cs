/*
 * Serves generated-PDF records to the application layer by converting between data objects and
 * DownloadPdfEntity. Work goes to a repository taken from one context manager, which the
 * constructor creates for each instance, and results are converted back. Update is the only method
 * here that calls Commit. Add and Delete return what PersistNewItem and PersistDeletedItem return.
 * The search and lookup methods cast the repository to DownloadPdfRepository to reach its own
 * query methods.
 */
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Services;
using BRILELIN.Domain.Repositories;
using BRILELIN.Infrastructure;
using BRILELIN.Domain.Entities;


namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// Generated-PDF records (UT_DownloadPdf) through the download repository and its unit of work.
    /// </summary>
    public class DownloadPdfImpl : IDownloadPdfService
    {
        /// <summary>
        /// The repository below is taken from this manager, and Update calls Commit on it after
        /// _repository.Update.
        /// </summary>
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<DownloadPdfEntity> _repository;

        public DownloadPdfImpl()
        {
            _repositoryContextManager = ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<DownloadPdfEntity>();
        }

        /// <summary>
        /// Used by ExistsPdf, the searches and GetFirstByFileName; throws InvalidCastException if
        /// GetRepository returned some other repository type.
        /// </summary>
        private DownloadPdfRepository Repository { get { return (DownloadPdfRepository)_repository; } }

        /// <summary>
        /// Updates the record with the same FILENAME through the unit of work.
        /// </summary>
        public bool Update(DownloadPdfDataObject aggregateRoot)
        {
            // A null argument, or a FILENAME with no stored record, returns false before the
            // repository is touched, so nothing is updated or committed.
            if (aggregateRoot == null || !ExistsPdf(aggregateRoot.FILENAME)) return false;
            _repository.Update(ServiceSupport.ToEntity<DownloadPdfEntity>(aggregateRoot));
            _repositoryContextManager.Commit();
            return true;
        }
        public int Add(DownloadPdfDataObject aggregateRoot) { return _repository.PersistNewItem(ServiceSupport.ToEntity<DownloadPdfEntity>(aggregateRoot)); }
        public bool ExistsPdf(string FILENAME) { return Repository.DownloadPdfGetFirstByFileName(FILENAME) != null; }
        public int Delete(DownloadPdfDataObject aggregateRoot) { return _repository.PersistDeletedItem(ServiceSupport.ToEntity<DownloadPdfEntity>(aggregateRoot)); }
        /// <summary>
        /// The client's search (taxpayer, codes, date range, delivery status) over registered taxpayers, one page.
        /// </summary>
        public List<DownloadPdfDataObject> GetList(ParaDownloadPdfDataObject aggregateRoot,int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            // The repository sets totalCount; pageIndex, pageSize and orderBy pass through
            // unchanged, and each row is converted back to a data object.
            return ServiceSupport.ToDataObjects<DownloadPdfDataObject>(Repository.DoDownloadPdfGetList(ServiceSupport.ToEntity<ParaDownloadPdfEntity>(aggregateRoot), pageIndex, pageSize, out totalCount, orderBy));
        }
        public List<DownloadPdfDataObject> GetListNew(ParaDownloadPdfDataObject aggregateRoot, int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            return ServiceSupport.ToDataObjects<DownloadPdfDataObject>(Repository.DoDownloadPdfGetListNew(ServiceSupport.ToEntity<ParaDownloadPdfEntity>(aggregateRoot), pageIndex, pageSize, out totalCount, orderBy));
        }
        /// <summary>
        /// Null when no record has this file name.
        /// </summary>
        public DownloadPdfDataObject GetFirstByFileName(string fileName) { return ServiceSupport.ToDataObject<DownloadPdfDataObject>(Repository.DownloadPdfGetFirstByFileName(fileName)); }
    }
}
