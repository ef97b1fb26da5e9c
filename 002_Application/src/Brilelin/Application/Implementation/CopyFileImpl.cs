using System;
using System.Collections.Generic;
using BRILELIN.Domain.Repositories;
using BRILELIN.Domain.Entities;
using BRILELIN.Infrastructure;
using AutoMapper;
using BRILELIN.Application.Services;
using BRILELIN.Domain;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Implementation
{
    public class CopyFileImpl : ICopyFileService
    {
        /// <summary>
        /// The constructor never assigns these fields, so they stay null unless set from outside.
        /// No method here reads them.
        /// </summary>
        public IRepositoryContextManager _repositoryContextManager;

        public IRepository<CopyFileEntity> _repository;

        public CopyFileImpl()
        {
        }

        /// <summary>
        /// Always returns true for any name, including null.
        /// </summary>
        public bool Exists(string FILENAME)
        {
            return true;
        }
   
        /// <summary>
        /// Every write method returns 0 and stores nothing.
        /// </summary>
        public int Update(CopyFileDataObject aggregateRoot)
        {
            return 0;
        }


        public int Add(CopyFileDataObject aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Returns null, not an empty list, so callers must check for null before iterating.
        /// </summary>
        public List<CopyFileDataObject> GetList(string fileName)
        {
            return null;
        }

        public List<CopyFileDataObject> GetAllNotFinisedList(DateTime? startDate)
        {
            return null;
        }

        public List<CopyFileDataObject> GetAllNotFinisedList(string NSRSBH)  
        {
            return null;
        }

        /// <summary>
        /// Reports success without doing any work.
        /// </summary>
        public bool FinishPDF(CopyFileDataObject aggregateRoot)
        {
             return true;
        }

        public int Delete(CopyFileDataObject aggregateRoot)
        {
            return 0;
        }

        public bool UpdatePDFFinish(CopyFileDataObject aggregateRoot)
        {
            return true;
        }
    }
}
