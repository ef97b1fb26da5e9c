/*
 * Serves a request for one page of a stored invoice as a JPG image and answers with a
 * Base64-encoded JSON reply. IMG decodes the request, and CheckRequst compares its fields with the
 * row that InvoiceRequest reads from the SQLite table UT_DownloadPdf. tmpPdf turns that row's
 * BYZD7 data into a temporary PDF through two functions bound at run time from DATAPROC2.dll, and
 * PdfToPic renders the page with PDFToX.dll. CheckRequst must run before tmpPdf, because it fills
 * the row object that tmpPdf reads. The temporary PDF and image are deleted once read, and every
 * outcome, including exceptions, is reported as a return code in the reply.
 */
using System;
using System.Linq;
using System.Text;
using BRILELIN.InvoicePush.DataObjects;
using BRILELIN.InvoicePush.Helper;
using Newtonsoft.Json;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Runtime.InteropServices;

namespace BRILELIN.InvoicePush
{
    public class InvoiceSearch
    {
        //进度状态回调函数
        public delegate void CB_PROGRESS(int nMin, int nMax, int nCur);
        /// <summary>
        /// Progress callback that PdfToPic passes to ExportIMG_EX for each export; it is whatever a
        /// caller has assigned to this static at that moment.
        /// </summary>
        public static CB_PROGRESS callback;

        #region 函数

        //设置许可证路径
        [DllImport("PDFToX.dll")]
        public static extern int SetRCPath(string rc_path);

        /**
        *************************函数说明**************************
        打开PDF文件
        PDFFileName: PDF文件名,
        pswd: 密码,

        返回打开PDF文件的句柄，返回大于0为成功，负数为失败
       **************************************************************
       */
        [DllImport("PDFToX.dll")]
        public static extern int OpenPDF(String szPDFFileName,
            string szPWD);
        /**
           *************************函数说明**************************
           关闭PDF文件
           PDFFileName: PDF文件名,  
           返回0为成功，负数为失败
          **************************************************************
          */
        [DllImport("PDFToX.dll")]
        public static extern int ClosePDF(string szPDFFileName);

        /**
        *************************函数说明**************************
        导出PDF文件为IMG
        Dir:导出目录,
        nFrom:起始页,
        nTo:结束页 ,0表示全部
        options: 转换参数，NULL，则为默认输出,

        返回0为成功，负数为失败
         **************************************************************
        */
        [DllImport("PDFToX.dll")]
        public static extern int ExportIMG_EX(
            int hPDF,
               String szDir,
               String szPrefix,
               int nFrom,
               int nTo,
               int hOptions,
            CB_PROGRESS ProgressFun);

        /**
        *************************函数说明**************************
        设置图像纵向DPI
        返回0为成功，负数为失败
        **************************************************************
        */
        [DllImport("PDFToX.dll")]
        public static extern int SetImageYDpi(int hOptions,
            int yDpi);

        /**
        *************************函数说明**************************
        设置图像横向DPI
        返回0为成功，负数为失败
        **************************************************************
        */
        [DllImport("PDFToX.dll")]
        public static extern int SetImageXDpi(int hOptions,
            int yDpi);

        /**
        *************************函数说明**************************
        获取图像参数句柄
        返回大于0为成功，负数为失败
        **************************************************************
        */
        [DllImport("PDFToX.dll")]
        public static extern int GetImageOptionsHandle(int hOptions);

        /**
        *************************函数说明**************************
        关闭图像参数句柄
        返回0为成功，负数为失败
        **************************************************************
        */
        [DllImport("PDFToX.dll")]
        public static extern int CloseImageOptionsHandle(int hOptions);

        //取得PDF文件总页数
        [DllImport("PDFToX.dll")]
        public static extern int GetPageNum(int hPDF);

        //关闭当前的PDF文件
        [DllImport("PDFToX.dll")]
        public static extern int ClosePDF(int hPDF);

        #endregion

        public static string IMG(string inputErpXmlSource, string versionDll)
        {
            respondIMG respond = new respondIMG();
            string resultData;
            try
            {
                string val = Gdtkl.DTKL;
                // The success code is set first, and each failure branch below overwrites it.
                respond.returnStateInfo.returnCode = "1000";
                respond.returnStateInfo.returnMessage = "发票图片查询成功";
                //开始执行业务
                string reCode = String.Empty;
                string reMessage = String.Empty;
                string errorflag = String.Empty;
                if (versionDll == "1.0.0.1")
                {
                    String requestData = Base64Helper.Base64Decode(inputErpXmlSource);
                    DownloadPdfDataObject pdf = new DownloadPdfDataObject();
                    using (var sr = new StringReader(requestData))
                    {
                        // The result is dynamic, so fields such as pagenum and dtkl are looked up
                        // at run time. A JSON null deserializes to null and takes the 2001 branch.
                        dynamic requestIMG = new JsonSerializer().Deserialize<object>(new JsonTextReader(sr));
                        if (requestIMG == null)
                        {
                            LogHelper.Write("解析发票图片请求报文出错");
                            respond.returnStateInfo.returnCode = "2001";
                            respond.returnStateInfo.returnMessage = "解析发票图片请求报文出错。";
                        }
                        else
                        {
                            if (!CheckRequst(requestIMG, ref reCode, ref reMessage, ref pdf))
                            {
                                respond.returnStateInfo.returnCode = reCode;
                                respond.returnStateInfo.returnMessage = reMessage;
                            }
                            else
                            {
                                //获取图片页数
                                string strPageNum = requestIMG.pagenum;
                                // int.Parse throws on a non-numeric pagenum, and the outer catch
                                // turns that into code 2010.
                                int iPageNum = int.Parse(strPageNum);
                                // Uses the row that CheckRequst stored in pdf. The image is
                                // written to the folder of this temporary PDF.
                                string tmppdfPath = tmpPdf(pdf);

                                //目录
                                string strDir = System.IO.Path.GetDirectoryName(tmppdfPath);

                                int maxPage = 0;
                                // maxPage receives the PDF's total page count and goes back as
                                // max_page, so the caller learns which page numbers exist.
                                string picPath = PdfToPic(tmppdfPath, iPageNum, strDir, ref maxPage);
                                //pdf转图片
                                #region pmg
                                FileStream fs = new FileStream(picPath, FileMode.Open, FileAccess.Read);
                                BinaryReader br = new BinaryReader(fs);
                                // The whole image is read into memory. fs.Length is cast to int,
                                // which limits this to files under 2 GB.
                                byte[] byteImg = br.ReadBytes((int)fs.Length);
                                fs.Close();
                                br.Close();
                                fs.Dispose();
                                br.Dispose();

                                //图片base64编码
                                string strImgInfo = Convert.ToBase64String(byteImg);

                                //删除图片
                                File.Delete(picPath);
                                #endregion
                                //返回数据
                                respond.content.fp_dm = pdf.FPDM;
                                respond.content.fp_hm = pdf.FPHM;
                                // Always "jpg", matching the extension that PdfToPic builds into
                                // the file name.
                                respond.content.img_type = "jpg";
                                respond.content.img = strImgInfo;
                                respond.content.max_page = maxPage.ToString();

                            }

                        }
                    }

                }
                else
                {
                    respond.returnStateInfo.returnCode = "0001";
                    respond.returnStateInfo.returnMessage = "BrilelinInvoice.dll版本不匹配。";
                }
                // Runs on both success and failure paths. On failure, the content fields keep
                // their defaults.
                respond.returnStateInfo.returnMessage = Base64Helper.Base64Encode(respond.returnStateInfo.returnMessage);
                string jsonStr = JsonConvert.SerializeObject(respond);
                resultData = Base64Helper.Base64Encode(jsonStr);
            }
            catch (Exception ex)
            {
                // A fresh respondIMG is used, so partial content from the failed attempt is not
                // returned.
                respondIMG form = new respondIMG();
                form.returnStateInfo.returnCode = "2010";
                form.returnStateInfo.returnMessage = Base64Helper.Base64Encode(ex.Message.ToString());
                string error_jsonstr = JsonConvert.SerializeObject(form);
                resultData = Base64Helper.Base64Encode(error_jsonstr);
            }
            return resultData;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first mismatch decides reCode and reMessage. pdf is
        /// filled as soon as the row is found, even if a later check fails.
        /// </summary>
        private static bool CheckRequst(dynamic requestIMG, ref string reCode, ref string reMessage, ref DownloadPdfDataObject pdf)
        {
            string strXsfNm;
            string strFpDm;
            string strFpHm;
            string strGmfMc;
            string strKpRq;
            string strHjje;
            string strHjSe;
            string strJym;

            // The dynamic token is checked before any lookup, so a wrong token always yields 2002.
            if (requestIMG.dtkl != Gdtkl.DTKL || requestIMG.dtkl == string.Empty)
            {
                reCode = "2002";
                reMessage = "发票图片查询动态口令错误。";
                return false;
            }

            // Side effect: APPConfig.DZFPPath becomes the folder of SFRZ.getBrilelinPath() with a
            // trailing backslash.
            APPConfig.DZFPPath = Path.GetDirectoryName(SFRZ.getBrilelinPath()) + "\\";

            strXsfNm = requestIMG.xsf_nsrsbh;
            strFpDm = requestIMG.fp_dm;
            strFpHm = requestIMG.fp_hm;

            strGmfMc = requestIMG.gmf_mc;

            strKpRq = requestIMG.kprq;
            strHjje = requestIMG.hjje;
            strHjSe = requestIMG.hjse;
            strJym = requestIMG.jym;

            // The lookup key is seller tax number, invoice code and invoice number. A null result
            // means no matching row.
            pdf = InvoiceRequest(strXsfNm, strFpDm, strFpHm);
            if (pdf == null)
            {
                reCode = "2003";
                reMessage = "发票号码代码在客户端中不存在。";
                return false;
            }

            if (pdf.GHFMC != strGmfMc)
            {
                reCode = "2004";
                reMessage = "购买方名称不正确。";
                return false;
            }
            // kprq must be the invoice date as eight digits, year then month then day, each
            // zero-padded.
            if (pdf.KPRQ.ToString("yyyyMMdd") != strKpRq)
            {
                reCode = "2005";
                reMessage = "开票日期不正确。";
                return false;
            }
            // These are exact string comparisons with no numeric parsing, so a stored "100.00"
            // does not match a requested "100.0".
            if (pdf.KPJE != strHjje)
            {
                reCode = "2006";
                reMessage = "合计金额不正确。";
                return false;
            }
            if (pdf.HJSE != strHjSe)
            {
                reCode = "2007";
                reMessage = "合计税额不正确。";
                return false;
            }
            if (pdf.JYM != strJym)
            {
                reCode = "2008";
                reMessage = "校验码不正确。";
                return false;
            }
            // BYZD7 is the input tmpPdf decodes into the PDF, so a row without it cannot produce
            // an image.
            if (pdf.BYZD7 == null)
            {
                reCode = "2009";
                reMessage = "发票图片在客户端中还未生成。";
                return false;
            }

            return true;


        }

        /// <summary>
        /// Parameterized query on the three key columns. The caller treats a null from
        /// QueryForObject as no match.
        /// </summary>
        public static DownloadPdfDataObject InvoiceRequest(string strNSRSBH, string fPDM, string fPHM)
        {
            string invoiceStr = string.Empty;
            string sqlSelectInvoice = "select BYZD7,FPHM,FPDM,ZCM,GHFMC,KPRQ,KPJE,HJSE,JYM  from UT_DownloadPdf where NSRSBH=@NSRSBH and FPDM=@FPDM and FPHM=@FPHM;";

            SQLiteParameter[] param = new SQLiteParameter[]{
                 new SQLiteParameter("@NSRSBH",System.Data.DbType.String),
                     new SQLiteParameter("@FPDM",System.Data.DbType.String),
                 new SQLiteParameter("@FPHM",System.Data.DbType.String)
        };
            param[0].Value = strNSRSBH;
            param[1].Value = fPDM;
            param[2].Value = fPHM;

            return Sqlite.QueryForObject<DownloadPdfDataObject>(sqlSelectInvoice, param);
        }

        /// <summary>
        /// Loads DATAPROC2.dll and binds two exported functions by name. FUNC21 fills a 10000-byte
        /// buffer and returns a length, and FUNC22 converts that buffer into that many bytes of
        /// Base64 text. The decoded PDF bytes are written to the system temp folder, and the file
        /// path is returned.
        /// </summary>
        static string tmpPdf(DownloadPdfDataObject ob)
        {
            // DATAPROC2.dll is loaded from the directory returned by SFRZ.getBrilelinPath, not from
            // the process search path.
            int model = NativeMethod.LoadLibrary(Path.GetDirectoryName(SFRZ.getBrilelinPath()) + "\\DATAPROC2.dll");
            IntPtr pAddressOfFunctionToCall = NativeMethod.GetProcAddress(model, "_FUNC21@32");
            FUNC21 fun = (FUNC21)Marshal.GetDelegateForFunctionPointer(
            pAddressOfFunctionToCall,
            typeof(FUNC21));

            IntPtr pAddressOfFunctionToCall2 = NativeMethod.GetProcAddress(model, "_FUNC22@12");
            FUNC22 fun2 = (FUNC22)Marshal.GetDelegateForFunctionPointer(
            pAddressOfFunctionToCall2,
            typeof(FUNC22));

            string strPDFFDXX = ob.BYZD7;

            string strPath = System.IO.Path.GetTempPath();

            // The invoice number is padded to eight digits, e.g. "123" becomes "00000123". Values
            // already eight or more characters long are unchanged.
            string strFPHM = ob.FPHM.ToString().PadLeft(8, '0');

            Byte[] tmpLenthBuf = new Byte[10000];
            // Passing ref to element 0 hands native code the start of the array to write into.
            // Empty strings fill the argument positions this call does not use.
            Int32 lenth = fun(strPDFFDXX, "", ob.ZCM, "", strFPHM, "", ob.FPDM, ref tmpLenthBuf[0]);
            LogHelper.Write("FUN21:" + lenth);
            // All 10000 bytes are decoded with the default ANSI code page, not just the bytes that
            // were written.
            string low_code = System.Text.Encoding.Default.GetString(tmpLenthBuf, 0, tmpLenthBuf.Length);
            // The output buffer is sized by the length that FUNC21 returned.
            Byte[] strderrpinOut = new Byte[lenth];
            fun2(low_code, lenth, ref strderrpinOut[0]);
            string tmpconpressInvoice = System.Text.Encoding.Default.GetString(strderrpinOut, 0, strderrpinOut.Length);
            //先获取是base64过后的，需要再次转码

            Byte[] pdfcontent = CommonHelper.GetBase64Content(tmpconpressInvoice);
            // GetTempPath ends with a separator, so this gives e.g.
            // <temp>xietong_<FPDM>_00000123.pdf.
            string strPdfPath = strPath + "xietong_" + ob.FPDM + "_" + strFPHM + ".pdf";

            using (FileStream fs = File.Create(strPdfPath))
            {
                fs.Write(pdfcontent, 0, pdfcontent.Length);
                fs.Close();
            }

            // The library is released only after both delegates have been called and the file has
            // been written.
            NativeMethod.FreeLibrary(model);

            return strPdfPath;

        }

        /// <summary>
        /// Must match the native export: seven ANSI string arguments, then a reference to the first
        /// byte of the caller's output buffer.
        /// </summary>
        private delegate int FUNC21([MarshalAs(UnmanagedType.LPStr)] string para0,
            [MarshalAs(UnmanagedType.LPStr)] string para1, [MarshalAs(UnmanagedType.LPStr)] string para2,
            [MarshalAs(UnmanagedType.LPStr)] string para3, [MarshalAs(UnmanagedType.LPStr)] string para4,
            [MarshalAs(UnmanagedType.LPStr)] string para5, [MarshalAs(UnmanagedType.LPStr)] string para6,
            ref byte outstr);

        /// <summary>
        /// Takes the text from FUNC21 and its length, and writes the result into the buffer passed
        /// by ref.
        /// </summary>
        private delegate int FUNC22([MarshalAs(UnmanagedType.LPStr)] string para0,
            int lenth, ref byte outstr);

        /// <summary>
        /// Renders one page to a JPG in picSavePath, sets MaxPage to the page count, and deletes
        /// the source PDF. The returned path is built from the library's naming pattern rather than
        /// read back from it. For page 3 of xietong_A_00000123.pdf it is
        /// picSavePath\pic-xietong_A_000001230003.jpg.
        /// </summary>
        private static string PdfToPic(string pdfSavePath, int page, string picSavePath, ref int MaxPage)
        {
            int dpNumber = 2;

            //说明：pdf转为图片功能(PDFToX.dll)，须设置许可证路径，否则此方法调用时，会弹出窗口（此库需导出相应的方法）。
            string parentDir = Path.GetDirectoryName(SFRZ.getBrilelinPath());
            //设置图片解析库许可证路径
            SetRCPath(parentDir+"\\rc");

            // The PDF is opened with an empty password.
            int hPDF = OpenPDF(pdfSavePath, "");
            int opt = GetImageOptionsHandle(dpNumber);

            // The page count is read before export, so MaxPage is set even for a page outside the
            // document.
            MaxPage = GetPageNum(hPDF);

            string pdfName = Path.GetFileNameWithoutExtension(pdfSavePath);
            string targetDir = picSavePath;
            // The same value for start and end page exports just the requested page.
            ExportIMG_EX(hPDF, targetDir, "pic-", page, page, opt, callback);
            CloseImageOptionsHandle(opt);
            ClosePDF(hPDF);

            //删除PDF
            File.Delete(pdfSavePath);
            // "000" is always inserted before the page number, so page 12 gives ...00012.jpg.
            string strPdfPath = picSavePath + "\\pic-" + pdfName + "000" + page.ToString() + ".jpg";
            return strPdfPath;
        }
    }
}
