/*
 * Declares the contract for adding, updating and querying PushHistoryDataObject records, with both
 * paged listing and lookups by FPHM together with FPDM.
 */
using System;
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;
namespace BRILELIN.Application.Services
{
    public interface IPushHistoryService
    {
        int Add(PushHistoryDataObject obj);


        /// <summary>
        /// Filters by NSRSBH, an optional start and end date and an int Type, and hands the total
        /// back through the out totalCount.
        /// </summary>
        List<PushHistoryDataObject> GetList(int pageSize, int pageIndex, string NSRSBH, DateTime? start, DateTime? end, int Type, out int totalCount);


        List<PushHistoryDataObject> GetMailHistoryList(string FPHM, string FPDM);

        PushHistoryDataObject GetHistoryEntity(string FPHM, string FPDM);

        /// <summary>
        /// Takes a raw where string instead of typed fields.
        /// </summary>
        PushHistoryDataObject GetEntity(string where);


        int Update(PushHistoryDataObject aggregateRoot);
    }
}
