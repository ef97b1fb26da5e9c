using System;
using System.Collections.Generic;
using System.Linq;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Services;
using BRILELIN.Domain.Entities;
using BRILELIN.Domain.Repositories;

namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// E-mail push history of generated invoices (UT_PushHistory) through the push-history repository.
    /// </summary>
    public class PushHistoryImpl : IPushHistoryService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<PushHistoryEntity> _repository;

        public PushHistoryImpl()
        {
            _repositoryContextManager = ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<PushHistoryEntity>();
        }

        private PushHistoryRepository Repository { get { return (PushHistoryRepository)_repository; } }

        public int Add(PushHistoryDataObject obj)
        {
            return _repository.PersistNewItem(ServiceSupport.ToEntity<PushHistoryEntity>(obj));
        }

        /// <summary>
        /// One page of a taxpayer's pushes between the optional dates, newest first.
        /// </summary>
        public List<PushHistoryDataObject> GetList(int pageSize, int pageIndex, string NSRSBH, DateTime? start, DateTime? end, int Type, out int totalCount)
        {
            return ServiceSupport.ToDataObjects<PushHistoryDataObject>(Repository.GetListPushHistory(pageSize, pageIndex, NSRSBH, start, end, Type, out totalCount));
        }

        /// <summary>
        /// The distinct addresses an invoice was pushed to.
        /// </summary>
        public List<PushHistoryDataObject> GetMailHistoryList(string FPHM, string FPDM)
        {
            return ServiceSupport.ToDataObjects<PushHistoryDataObject>(Repository.GetMailHistoryList(FPHM, FPDM));
        }

        /// <summary>
        /// The latest push of an invoice; null when it was never pushed.
        /// </summary>
        public PushHistoryDataObject GetHistoryEntity(string FPHM, string FPDM)
        {
            return ServiceSupport.ToDataObject<PushHistoryDataObject>(Repository.GetHistoryEntity(FPHM, FPDM).FirstOrDefault());
        }

        public PushHistoryDataObject GetEntity(string where)
        {
            return ServiceSupport.ToDataObject<PushHistoryDataObject>(_repository.Get(where).FirstOrDefault());
        }

        public int Update(PushHistoryDataObject aggregateRoot)
        {
            return _repository.PersistUpdatedItem(ServiceSupport.ToEntity<PushHistoryEntity>(aggregateRoot));
        }
    }
}
