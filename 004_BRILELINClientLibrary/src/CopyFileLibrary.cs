using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementation;
using BRILELIN.Application.Implementations;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Common.Library.Port;
using BRILELIN.Core.Logging;

namespace BRILELIN.Client.Library
{
    /// <summary>
    /// The client's main work: copies the invoice XML files that the tax invoicing program exports
    /// (file names "FPDM_FPHM_JQBH_yyyyMMddHHmmss.XML") into &lt;program&gt;\DownloadFiles\&lt;NSRSBH&gt;\yyyy\yyyyMMdd,
    /// records each copy, asks the invoice platform for the PDF of every copy not yet finished and
    /// saves it under &lt;program&gt;\DownloadPDFs (or the folder of the Config2 setting)\&lt;NSRSBH&gt;\yyyy\yyyyMMdd.
    /// </summary>
    public static class CopyFileLibrary
    {
        private static string startupPath;

        /// <summary>
        /// The program folder, by default the one of the running executable.
        /// </summary>
        public static string StartupPath
        {
            get { return startupPath ?? System.Windows.Forms.Application.StartupPath; }
            set { startupPath = value; }
        }

        /// <summary>
        /// The invoicing program folders registered for the taxpayer (registry, see RegeditHelper).
        /// </summary>
        public static List<string> GetZCBPathList(string nsrsbh)
        {
            return RegeditHelper.Read(nsrsbh) ?? new List<string>();
        }

        /// <summary>
        /// Registered taxpayers (code and platform set) whose number contains text.
        /// </summary>
        public static List<ConfigDataObject> cbNSRSBH_OnKeyUp(string text)
        {
            return new ConfigImpl().GetAllList().FindAll(item => !string.IsNullOrEmpty(item.ZCM) && !string.IsNullOrEmpty(item.PTBM) && item.NSRSBH.Contains(text ?? string.Empty));
        }

        /// <summary>
        /// Copies the new export files of every registered taxpayer (configs), from its configured
        /// XML folders or else from &lt;invoicing program&gt;\OutPutFile\EInvExportFile. A file that
        /// cannot be read stays where it is and is named in errorMessage; ok turns false only when a
        /// copy cannot be recorded or written.
        /// </summary>
        public static void DownloadFiles(ref List<ConfigDataObject> configs, ref bool ok, ref string errorMessage)
        {
            configs = new ConfigImpl().GetAllListWithPtbm();
            var errors = new List<string>();
            var pathService = new PathConfigImpl();
            foreach (var config in configs)
            {
                var sources = pathService.GetList(config.NSRSBH).Select(path => path.XMLPATH).ToList();
                if (sources.Count == 0)
                {
                    sources = GetZCBPathList(config.NSRSBH).Select(path => Path.Combine(path, "OutPutFile", "EInvExportFile")).ToList();
                }
                var destDirectory = Path.Combine(StartupPath, "DownloadFiles", config.NSRSBH);
                foreach (var source in sources.Where(Directory.Exists))
                {
                    var machineNo = GetMachineNO(source, config.NSRSBH);
                    foreach (var file in Directory.GetFiles(source, "*.XML").Where(name => name.EndsWith(".XML", StringComparison.OrdinalIgnoreCase)))
                    {
                        bool failed;
                        var error = CopyOne(file, source, machineNo, destDirectory, config.NSRSBH, out failed);
                        if (error == null) continue;
                        errors.Add(error);
                        if (failed)
                        {
                            ok = false;
                            errorMessage = string.Join(Environment.NewLine, errors);
                            return;
                        }
                    }
                }
            }
            errorMessage = string.Join(Environment.NewLine, errors);
        }

        /// <summary>
        /// Copies, records and removes one export file; null when done or already recorded,
        /// else the reason (failed: the copy could not be recorded or written).
        /// </summary>
        private static string CopyOne(string file, string sourceDirectory, string machineNo, string destDirectory, string nsrsbh, out bool failed)
        {
            failed = false;
            if (!string.IsNullOrEmpty(CheckFileName(file))) return file + "文件命名错误";
            string day = string.Empty, year = string.Empty, destPath = string.Empty, destName = string.Empty;
            var preAddress = GetPreAddress(file, destDirectory, ref day, ref year);
            GetFileName(file, sourceDirectory, preAddress, ref destPath, ref destName);
            if (new CopyFileImpl().Exists(Path.GetFileNameWithoutExtension(file))) return null;
            var header = new InvoiceHeaderDataObject();
            string fileName = string.Empty, message = string.Empty;
            if (string.IsNullOrEmpty(CollectFileXML(file, ref header, ref fileName, ref message)))
            {
                LogHelper.Write("读取文件:" + file + "失败 " + message);
                return string.IsNullOrEmpty(message) ? "读取文件:" + file + "失败" : message;
            }
            CopyFileDataObject copy = null;
            if (!SaveCopyFile(day, year, destPath, destName, machineNo, nsrsbh, header, fileName, ref copy))
            {
                failed = true;
                return "纳税人" + nsrsbh + "数据保存未成功";
            }
            if (!CheckDirectory(preAddress) || !CheckXmlFile(destName, file))
            {
                failed = true;
                return "纳税人" + nsrsbh + "文件拷贝未成功";
            }
            File.Delete(file);
            return null;
        }

        /// <summary>
        /// Empty when the file name has the export form (four '_' parts, the fourth starting with
        /// the date yyyyMMdd); otherwise the part that should hold the date.
        /// </summary>
        public static string CheckFileName(string file)
        {
            var parts = Path.GetFileNameWithoutExtension(file).Split('_');
            if (parts.Length < 4) return Path.GetFileName(file);
            DateTime date;
            return parts[3].Length >= 8 && DateTime.TryParseExact(parts[3].Substring(0, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out date)
                ? string.Empty : parts[3];
        }

        /// <summary>
        /// The dated folder dest\yyyy\yyyyMMdd\ of an export file (day and year set from its
        /// name); empty when the name holds no date.
        /// </summary>
        public static string GetPreAddress(string file, string destDirectory, ref string day, ref string year)
        {
            if (!string.IsNullOrEmpty(CheckFileName(file))) return string.Empty;
            day = Path.GetFileNameWithoutExtension(file).Split('_')[3].Substring(0, 8);
            year = day.Substring(0, 4);
            return Path.Combine(destDirectory, year, day) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// destPath: the folder the file is copied to; destName: the full name of the copy.
        /// </summary>
        public static void GetFileName(string file, string sourceDirectory, string preAddress, ref string destPath, ref string destName)
        {
            if (string.IsNullOrEmpty(preAddress)) return;
            destPath = preAddress;
            destName = Path.Combine(preAddress, Path.GetFileName(file));
        }

        /// <summary>
        /// The tax device number (third name part) of the first export file in the folder, or empty.
        /// </summary>
        public static string GetMachineNO(string sourceDirectory, string nsrsbh)
        {
            if (!Directory.Exists(sourceDirectory)) return string.Empty;
            var file = Directory.GetFiles(sourceDirectory).FirstOrDefault(name => string.IsNullOrEmpty(CheckFileName(name)));
            return file == null ? string.Empty : Path.GetFileNameWithoutExtension(file).Split('_')[2];
        }

        /// <summary>
        /// Reads an exported invoice (COMMON_FPKJ_FPT with its COMMON_FPKJ_XMXX lines) into header
        /// and returns the PDF request (REQUEST_FPQZ) built from it; fileName is the record name of
        /// the file. Returns "-1" for an invoice whose status (FPZT) is not "0", and "" when the
        /// file cannot be read, with the reason in msg.
        /// </summary>
        public static string CollectFileXML(string file, ref InvoiceHeaderDataObject header, ref string fileName, ref string msg)
        {
            fileName = Path.GetFileNameWithoutExtension(file);
            try
            {
                var document = new XmlDocument { XmlResolver = null };
                document.Load(file);
                var headerNode = document.SelectSingleNode("//COMMON_FPKJ_FPT");
                if (headerNode == null)
                {
                    msg = "校验文件:" + file + "失败，没有发票头(COMMON_FPKJ_FPT)";
                    return string.Empty;
                }
                header = Deserialize<InvoiceHeaderDataObject>(headerNode);
                if (string.IsNullOrEmpty(header.InvoiceCode) || string.IsNullOrEmpty(header.InvoiceNumber))
                {
                    msg = "校验文件:" + file + "失败，发票代码或号码为空";
                    return string.Empty;
                }
                if (header.InvoiceStatus != "0") return "-1";
                var lines = new StringBuilder();
                var details = document.SelectNodes("//COMMON_FPKJ_XMXX");
                foreach (XmlNode node in details)
                {
                    var line = Deserialize<InvoiceDetailDataObject>(node);
                    lines.AppendFormat(XMLParameters.xmlFPKJXXXMXX, string.IsNullOrEmpty(line.InvoiceLineNature) ? "0" : line.InvoiceLineNature, line.ProductName, line.Specification,
                        line.MeasureUnit, line.Quantity, line.UnitPrice, line.Amount, line.TaxRate, line.TaxAmount, line.TaxInclusiveFlag, line.ProductCode,
                        line.ItemCategoryCode, line.PreferentialPolicyFlag, line.ZeroRateFlag, line.VatSpecialManagement, "");
                }
                double total;
                double.TryParse(header.TotalWithTax, out total);
                var info = Convert.ToBase64String(Encoding.UTF8.GetBytes("SJLY" + Convert.ToChar(2) + "01-单机版开票" + Convert.ToChar(3) + "FPLX" + Convert.ToChar(2) + "01-增普"));
                return string.Format(XMLParameters.strREQUESTFPQZ, header.InvoiceCode + header.InvoiceNumber, total >= 0 ? "0" : "1", header.SellerTaxpayerId, header.SellerName,
                    header.SellerAddressPhone, header.SellerBankAccount, header.BuyerTaxpayerId, header.BuyerName, header.BuyerAddressPhone, header.BuyerBankAccount,
                    header.Drawer, header.Payee, header.Reviewer, "", "", header.TotalWithTax, header.TotalAmount, header.HJSE, header.Remarks, header.InvoiceStatus,
                    header.TaxDeviceNumber, header.InvoiceCode, header.InvoiceNumber, header.IssueDate, HttpUtility.HtmlEncode(header.InvoiceCipher), header.VerificationCode,
                    header.QrCode, "1", details.Count, lines.ToString(), header.TaxCodeVersion, info, "", "", "", "");
            }
            catch (Exception exception) when (exception is XmlException || exception is IOException || exception is InvalidOperationException)
            {
                msg = "读取文件:" + file + "失败 " + exception.Message;
                return string.Empty;
            }
        }

        private static T Deserialize<T>(XmlNode node)
        {
            using (var reader = new XmlNodeReader(node))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Records the copy of an export file (not yet finished); copy is the saved record with its ID.
        /// </summary>
        public static bool SaveCopyFile(string day, string year, string destPath, string destName, string machineNo, string nsrsbh, InvoiceHeaderDataObject header, string fileName, ref CopyFileDataObject copy)
        {
            double total;
            double.TryParse(header.TotalWithTax, out total);
            var service = new CopyFileImpl();
            var record = new CopyFileDataObject
            {
                BLLDATE = day,
                BLLYEAR = year,
                FILENAME = fileName,
                FILEPATH = destName,
                NSRSBH = nsrsbh,
                ISFINISHED = "0",
                OPERATEDATE = DateTime.Now,
                MACHINENO = machineNo,
                FPDM = header.InvoiceCode,
                FPHM = header.InvoiceNumber,
                KPRQ = IssueDate(header),
                KPJE = header.TotalAmount,
                GHFMC = header.BuyerName,
                KPHJJE = total,
            };
            if (service.Add(record) == 0) return false;
            copy = service.GetList(fileName).LastOrDefault(item => item.NSRSBH == nsrsbh);
            return copy != null;
        }

        /// <summary>
        /// Creates the folder when missing; true when it exists.
        /// </summary>
        public static bool CheckDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            Directory.CreateDirectory(path);
            return Directory.Exists(path);
        }

        /// <summary>
        /// Copies the export file to destName (replacing an older copy); true when the copy is
        /// there with the source's length.
        /// </summary>
        public static bool CheckXmlFile(string destName, string sourceFile)
        {
            if (string.IsNullOrEmpty(destName) || !File.Exists(sourceFile)) return false;
            File.Copy(sourceFile, destName, true);
            return File.Exists(destName) && new FileInfo(destName).Length == new FileInfo(sourceFile).Length;
        }

        /// <summary>
        /// The PDF folder: the Config2 setting or &lt;program&gt;\DownloadPDFs; the taxpayers' folders are below it.
        /// </summary>
        private static string PdfFolder()
        {
            var settings = new SysConfigImpl();
            var folder = settings.Exist() ? settings.Get().Config2 : null;
            return string.IsNullOrWhiteSpace(folder) ? Path.Combine(StartupPath, "DownloadPDFs") : folder;
        }

        /// <summary>
        /// The PDF folder of the taxpayer for this year, created when missing.
        /// </summary>
        public static string YearGetTruePath(string nsrsbh)
        {
            return NoYearGetTruePath(DateTime.Now.Year.ToString(), nsrsbh, DateTime.Now.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// The PDF folder of the taxpayer for the day when it exists, else for the year, else the
        /// taxpayer's folder (created when missing).
        /// </summary>
        public static string NoYearGetTruePath(string year, string nsrsbh, string day)
        {
            var root = Path.Combine(PdfFolder(), nsrsbh);
            if (Directory.Exists(Path.Combine(root, year, day))) return Path.Combine(root, year, day);
            if (Directory.Exists(Path.Combine(root, year))) return Path.Combine(root, year);
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Asks the platform for the PDF of every copy in files (all unfinished copies when files
        /// is empty). A PDF is saved as &lt;record name&gt;.pdf in its dated folder and recorded, and the
        /// copy is marked finished ("2" for an invoice not in normal status). A failure is stored
        /// in the copy's BYZD3; taxpayers whose registration is incomplete go into errors.
        /// isUpdateSoft is true when a PDF was made; msg is the 9981 key when the client must be
        /// upgraded (the run stops there), or the error that ended the run.
        /// </summary>
        public static void DownloadPdf(ref List<string> errors, out bool isUpdateSoft, ref bool ok, ref List<CopyFileDataObject> files, ref string msg, ref bool isAuto)
        {
            isUpdateSoft = false;
            errors = errors ?? new List<string>();
            var copyService = new CopyFileImpl();
            var configService = new ConfigImpl();
            try
            {
                if (files == null || files.Count == 0)
                {
                    files = copyService.GetAllNotFinisedList((DateTime?)null);
                    var configs = new Dictionary<string, ConfigDataObject>();
                    foreach (var file in files)
                    {
                        ConfigDataObject config;
                        if (!configs.TryGetValue(file.NSRSBH, out config))
                        {
                            config = configs[file.NSRSBH] = configService.GetConfigDataObject(file.NSRSBH) ?? new ConfigDataObject();
                        }
                        file.DSPTBM = config.DSPTBM;
                        file.PTBM = config.PTBM;
                        file.ZCM = config.ZCM;
                        file.SQM = config.SQM;
                    }
                }
                var pdfFolder = PdfFolder();
                foreach (var file in files)
                {
                    if (string.IsNullOrEmpty(file.DSPTBM) || string.IsNullOrEmpty(file.PTBM) || string.IsNullOrEmpty(file.ZCM))
                    {
                        if (!errors.Contains(file.NSRSBH)) errors.Add(file.NSRSBH);
                        continue;
                    }
                    var code = DownloadOne(file, pdfFolder, copyService);
                    if (code == ReturnOCXResult.C9981.Key)
                    {
                        msg = code;
                        return;
                    }
                    isUpdateSoft |= code == ReturnOCXResult.Result0000.Key;
                }
            }
            catch (Exception exception)
            {
                LogHelper.Write("生成PDF失败 " + exception);
                ok = false;
                msg = exception.Message;
            }
        }

        /// <summary>
        /// One copy: the platform's return code ("0000" when the PDF was saved), or "" when the
        /// export file could not be read.
        /// </summary>
        private static string DownloadOne(CopyFileDataObject file, string pdfFolder, CopyFileImpl copyService)
        {
            var header = new InvoiceHeaderDataObject();
            string fileName = string.Empty, message = string.Empty;
            var request = CollectFileXML(file.FILEPATH, ref header, ref fileName, ref message);
            if (request == "-1")
            {
                file.ISFINISHED = "2";
                copyService.FinishPDF(file);
                return "-1";
            }
            if (string.IsNullOrEmpty(request))
            {
                file.BYZD3 = string.IsNullOrEmpty(message) ? "读取文件:" + file.FILEPATH + "失败" : message;
                copyService.FinishPDF(file);
                return string.Empty;
            }
            var folder = Path.Combine(pdfFolder, file.NSRSBH, file.BLLYEAR, file.BLLDATE);
            Directory.CreateDirectory(folder);
            string tempFile, savePath;
            var erp = file.DSPTBM + "|" + header.InvoiceCode + "-" + header.InvoiceNumber + "|" + header.InvoiceStatus + "|" + file.NSRSBH;
            var result = WSInterface.AnalyzeFPDownloadRequest(erp, folder, file.NSRSBH, file.DSPTBM, file.PTBM, file.SQM, file.ZCM, out tempFile, out savePath);
            if (result.ReturnCode != ReturnOCXResult.Result0000.Key || string.IsNullOrEmpty(tempFile))
            {
                LogHelper.Write("NSRSBH：" + file.NSRSBH + " FILENAME:" + file.FILENAME + " 生成PDF失败 " + result.ReturnCode + " " + result.ReturnInfo);
                file.BYZD3 = result.ReturnCode + "|" + result.ReturnInfo;
                copyService.FinishPDF(file);
                return result.ReturnCode;
            }
            var pdfName = file.FILENAME + ".pdf";
            var pdfPath = Path.Combine(savePath, pdfName);
            File.Copy(tempFile, pdfPath, true);
            File.Delete(tempFile);
            RecordPdf(file, header, pdfName, pdfPath);
            file.ISFINISHED = "1";
            file.BYZD3 = string.Empty;
            copyService.FinishPDF(file);
            return result.ReturnCode;
        }

        private static void RecordPdf(CopyFileDataObject file, InvoiceHeaderDataObject header, string pdfName, string pdfPath)
        {
            double total;
            double.TryParse(header.TotalWithTax, out total);
            var pdf = new DownloadPdfDataObject
            {
                BLLDATE = file.BLLDATE.Insert(6, "-").Insert(4, "-"),
                BLLYEAR = file.BLLYEAR,
                FILENAME = pdfName,
                FILEPATH = pdfPath,
                NSRSBH = file.NSRSBH,
                OPERATEDATE = DateTime.Now,
                PTBM = file.PTBM,
                ZCM = file.ZCM,
                FPQQLSH = header.InvoiceCode + header.InvoiceNumber,
                FPDM = header.InvoiceCode,
                FPHM = header.InvoiceNumber,
                KPRQ = IssueDate(header),
                KPJE = header.TotalAmount,
                MACHINENO = file.MACHINENO,
                GHFMC = header.BuyerName,
                KPHJJE = total,
            };
            var service = new DownloadPdfImpl();
            if (!service.Update(pdf))
            {
                service.Add(pdf);
            }
        }

        /// <summary>
        /// The issue time of the invoice (KPRQ, yyyyMMddHHmmss), or now when it cannot be read.
        /// </summary>
        private static DateTime IssueDate(InvoiceHeaderDataObject header)
        {
            DateTime issued;
            return DateTime.TryParseExact(header.IssueDate, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out issued) ? issued : DateTime.Now;
        }
    }
}
