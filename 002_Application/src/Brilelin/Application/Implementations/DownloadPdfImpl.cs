using System.Collections.Generic;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Services;
using BRILELIN.Domain.Repositories;
using BRILELIN.Infrastructure;
using BRILELIN.Domain.Entities;


namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// Every method here returns a fixed value without using the repository fields, so callers get
    /// no data back from it.
    /// </summary>
    public class DownloadPdfImpl : IDownloadPdfService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<DownloadPdfEntity> _repository;

        public bool Update(DownloadPdfDataObject aggregateRoot) { return true; }
        public int Add(DownloadPdfDataObject aggregateRoot) { return 0; }
        public bool ExistsPdf(string FILENAME) { return true; }
        public int Delete(DownloadPdfDataObject aggregateRoot) { return 0; }
        /// <summary>
        /// totalCount is always set to 0 and the list returned is null, so callers must check for
        /// null before iterating.
        /// </summary>
        public List<DownloadPdfDataObject> GetList(ParaDownloadPdfDataObject aggregateRoot,int pageIndex, int pageSize, out int totalCount, string orderBy) { totalCount = 0; return null; }
        public List<DownloadPdfDataObject> GetListNew(ParaDownloadPdfDataObject aggregateRoot, int pageIndex, int pageSize, out int totalCount, string orderBy){ totalCount = 0; return null; }
        /// <summary>
        /// Always returns null, so callers must handle a missing record.
        /// </summary>
        public DownloadPdfDataObject GetFirstByFileName(string fileName) { return null; }
    }
}
