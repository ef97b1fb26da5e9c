using System;
using System.Collections.Generic;
using BRILELIN.Domain.Repositories;
using BRILELIN.Domain.Entities;
using BRILELIN.Infrastructure;
using BRILELIN.Application.Services;
using BRILELIN.Domain;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Implementation
{
    public class CopyFileImpl : ICopyFileService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<CopyFileEntity> _repository;
        public CopyFileImpl()
        {
            _repositoryContextManager = BRILELIN.Application.Implementations.ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<CopyFileEntity>();
        }

        public bool Exists(string FILENAME)
        {
            return _repository.Exists("FILENAME=" + BRILELIN.Application.Implementations.ServiceSupport.Quote(FILENAME));
        }

        /// <summary>
        /// Updates the copies whose file name shares the first two '_' parts; returns the rows changed.
        /// </summary>
        public int Update(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistUpdatedItem(ToEntity(aggregateRoot));
        }

        public int Add(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistNewItem(ToEntity(aggregateRoot));
        }

        public List<CopyFileDataObject> GetList(string fileName)
        {
            return ToDataObjects(_repository.GetList("a.FILENAME=" + BRILELIN.Application.Implementations.ServiceSupport.Quote(fileName), "a.ID"));
        }

        /// <summary>
        /// Copies not yet turned into a PDF, operated on or after startDate when it is given.
        /// </summary>
        public List<CopyFileDataObject> GetAllNotFinisedList(DateTime? startDate)
        {
            var where = "a.ISFINISHED=0";
            if (startDate.HasValue)
            {
                where += " and a.OPERATEDATE>=" + BRILELIN.Application.Implementations.ServiceSupport.Quote(startDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return ToDataObjects(_repository.GetList(where, "a.ID"));
        }

        public List<CopyFileDataObject> GetAllNotFinisedList(string NSRSBH)
        {
            return ToDataObjects(_repository.GetList("a.ISFINISHED=0 and a.NSRSBH=" + BRILELIN.Application.Implementations.ServiceSupport.Quote(NSRSBH), "a.ID"));
        }

        /// <summary>
        /// Stores the outcome of a PDF request on the copy with this ID (ISFINISHED and BYZD3-6).
        /// </summary>
        public bool FinishPDF(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistFinishPDFItem(ToEntity(aggregateRoot)) > 0;
        }

        public int Delete(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistDeletedItem(ToEntity(aggregateRoot));
        }

        /// <summary>
        /// Marks the copy finished through the unit of work.
        /// </summary>
        public bool UpdatePDFFinish(CopyFileDataObject aggregateRoot)
        {
            var entity = ToEntity(aggregateRoot);
            entity.ISFINISHED = "1";
            _repository.Update(entity);
            _repositoryContextManager.Commit();
            return true;
        }

        private static CopyFileEntity ToEntity(CopyFileDataObject dataObject)
        {
            return BRILELIN.Application.Implementations.ServiceSupport.ToEntity<CopyFileEntity>(dataObject);
        }

        private static List<CopyFileDataObject> ToDataObjects(IEnumerable<CopyFileEntity> entities)
        {
            return BRILELIN.Application.Implementations.ServiceSupport.ToDataObjects<CopyFileDataObject>(entities);
        }
    }
}
