/*
 * Declares the contract for DownloadPdfDataObject records: existence check and lookup by file
 * name, add, update and delete, plus paged queries filtered by a ParaDownloadPdfDataObject.
 */
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Services
{
    public interface IDownloadPdfService
    {
        bool ExistsPdf(string FILENAME);

        bool Update(DownloadPdfDataObject aggregateRoot);

        int Add(DownloadPdfDataObject aggregateRoot);
        int Delete(DownloadPdfDataObject aggregateRoot);

        /// <summary>
        /// pageIndex and pageSize select the page, orderBy is a plain string, and the total comes
        /// back through the out totalCount.
        /// </summary>
        List<DownloadPdfDataObject> GetList(ParaDownloadPdfDataObject aggregateRoot, int pageIndex, int pageSize, out int totalCount, string orderBy);


        /// <summary>
        /// GetListNew has the same signature as GetList, so callers can switch between them.
        /// </summary>
        List<DownloadPdfDataObject> GetListNew(ParaDownloadPdfDataObject aggregateRoot, int pageIndex, int pageSize, out int totalCount, string orderBy);


        DownloadPdfDataObject GetFirstByFileName(string fileName);
    }
}
