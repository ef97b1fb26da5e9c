/*
 * Declares the contract for tracking CopyFileDataObject records by file name. Add, update and
 * delete return an int, while PDF-finish operations return a bool. Two overloads list records that
 * are not yet finished: one across all owners from an optional start date, the other for one
 * NSRSBH.
 */
using System;
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Services
{
    public interface ICopyFileService
    {
        bool Exists(string FILENAME);

        int Update(CopyFileDataObject aggregateRoot);

        int Add(CopyFileDataObject entity);

        /// <summary>
        /// 得到当前所有未推送到底层税户结果文件
        /// </summary>
        /// <param name="startDate">搜索的起始日期，用于优化与保护</param>
        List<CopyFileDataObject> GetAllNotFinisedList(DateTime? startDate);

        /// <summary>
        /// 得到当前所有未推送到底层优盘文件
        /// </summary>
        /// <param name="NSRSBH">税户</param>
        List<CopyFileDataObject> GetAllNotFinisedList(string NSRSBH);

        /// <summary>
        /// 得到当前某个补充的文件
        /// </summary>
        List<CopyFileDataObject> GetList(string fileName);

        /// <summary>
        /// FinishPDF and UpdatePDFFinish both take a whole record rather than a key.
        /// </summary>
        bool FinishPDF(CopyFileDataObject entity);

        bool UpdatePDFFinish(CopyFileDataObject entity);
        int Delete(CopyFileDataObject aggregateRoot);
    }
}
