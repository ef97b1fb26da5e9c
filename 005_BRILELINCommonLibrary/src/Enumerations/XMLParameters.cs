/*
 * Collects string constants for building and reading invoice-platform XML. They fall into regex
 * patterns for patching documents, interface codes, composite-format templates whose {n} slots
 * String.Format fills, XPath expressions and bare element names. The XPath expressions start with
 * //, so they match an element at any depth. The templates are plain text, so a value containing
 * <, > or & goes in unescaped unless the caller escapes it first. WSInterface uses the interface
 * codes, the XPath constants and the FPTSLSH name when it posts requests and reads replies.
 */
using System.Web;
using ICSharpCode.SharpZipLib.Zip;

namespace BRILELIN.Common.Library.Enumerations
{
    public class XMLParameters
    {
        /// <summary>
        /// Matches an XML declaration up to its first &gt;, e.g. &lt;?xml version="1.0"
        /// encoding="utf-8"?&gt;. The \s* lets version follow ?xml with or without spaces, and a
        /// declaration lacking version does not match.
        /// </summary>
        public const string xmlHeadRegex = @"<\?xml\s*version[^>]+>";

        /// <summary>
        /// Used as a regex pattern this matches only the literal self-closed element.
        /// replacePDFFileSegment is the filled form with {0} as the text between the tags, so
        /// replacing one with the other turns &lt;PDF_FILE/&gt; into
        /// &lt;PDF_FILE&gt;text&lt;/PDF_FILE&gt;.
        /// </summary>
        public const string pdfFileRegex = "<PDF_FILE/>";
        public const string replacePDFFileSegment = "<PDF_FILE>{0}</PDF_FILE>";
        /// <summary>
        /// Needs at least one character of text and no child elements:
        /// &lt;content&gt;abc&lt;/content&gt; matches, while &lt;content&gt;&lt;/content&gt; and
        /// &lt;content/&gt; do not.
        /// </summary>
        public const string contentRegex = @"<content>[^<]+</content>";

        /// <summary>
        /// Interface codes. WSInterface passes INTRA_DSQYXX as the first argument of PostEnvelope
        /// for the registration query, and INTRA_MAIL for the e-mail push.
        /// </summary>
        public const string INTRA_DSPTXX = "EI.DSPTXX.U.EC.INTRA";
        public const string INTRA_DSQYXX = "EI.DSQYXX.U.EC.INTRA";
        public const string INTRA_FPKJ = "ECXML.FPKJ.UPLOAD.E_INV";
        public const string INTRA_FPXZ = "ECXML.FPKJ.QUERY.E_INV";
        public const string INTRA_CAXGXZ = "EI.CAZSXX.U.EC.INTRA";
        public const string INTRA_FPQZ = "ECXML.FPQZ.BC.E.INV";
        public const string INTRA_MAIL = "ECXML.EMAILPHONEFPTS.TS.E.INV";

        public const string SJY = "20";
        
        public const string APP = "YOUR_APP_ID";

        ///报销单
        //报销企业信息上传
        public const string INTRA_BCDSQYXX = "ECXML.FPKJ.BC.E_INV";
        public const string INTRA_PDFXZ = "ECXML.PDFXZ.BC.E_INV";
        //报销企业信息查询
        public const string INTRA_DSQYXXZ = "ECXML.DSQYXX.U.CX.INTRA";
        public const string INTRA_FPKJJG = "ECXML.FPKJJG.BC.E_INV";
        #region xmlPublicSegment
        /// <summary>
        /// Wraps the whole inner XML, passed as {0}, in an interface element with version DZFP1.0
        /// and an empty default namespace. Braces inside the inserted argument are copied as they
        /// are, since String.Format only parses the format string.
        /// </summary>
        public const string xmlFramework = "<?xml version=\"1.0\" encoding=\"utf-8\"?><interface xmlns=\"\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:schemaLocation=\"http://www.chinatax.gov.cn/tirip/dataspec/interfaces.xsd\" version=\"DZFP1.0\">{0}</interface>";

        /// <summary>
        /// Element names matching tags in xmlFrontGlobal, including the capital W of passWord.
        /// </summary>
        public const string globalInfo = "globalInfo";
        public const string password = "passWord";

        //returnStateInfo Segment
        public const string returnStateInfo = "returnStateInfo";
        /// <summary>
        /// Child names under returnStateInfo. CheckOcxResponse reaches the same elements through
        /// literal //returnStateInfo/returnCode and //returnStateInfo/returnMessage paths.
        /// </summary>
        public const string returnCode = "returnCode";
        public const string returnMessage = "returnMessage";

        //Data Segment
        public const string content = "//content";

        //公用请求/响应子块
        public const string request_common_fpkj_fpt = "//FPKJXX_FPTXX";
        public const string request_common_fpxxxz = "//REQUEST_FPXXXZ";
        public const string response_common_fpxxxz = "//RESPONSE_FPXXXZ";

        //ocx transfer
        public const string ReturnOCXMsgXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ROOT><OUTPUT_RESULT><JG_DM>{0}</JG_DM><JG_MS>{1}</JG_MS></OUTPUT_RESULT></ROOT>";
        #endregion

        #region request
        /// <summary>
        /// Needs thirteen format arguments, {0} to {12}, which appear out of order: {7} is the
        /// content near the end, {8} the taxpayerId and {9} the authorizationCode. Passing fewer
        /// makes String.Format throw FormatException. terminalCode 1 and version 2 are fixed, and
        /// returnCode and returnMessage always go out as empty elements.
        /// </summary>
        public const string xmlFrontGlobal = "<globalInfo><appId>YOUR_APP_ID</appId><terminalCode>1</terminalCode><version>2</version><interfaceCode>{0}</interfaceCode><requestCode>{1}</requestCode><requestTime>{2}</requestTime><responseCode>{3}</responseCode><dataExchangeId>{4}</dataExchangeId><userName>{5}</userName><passWord>{6}</passWord><taxpayerId>{8}</taxpayerId><authorizationCode>{9}</authorizationCode></globalInfo><returnStateInfo><returnCode /><returnMessage /></returnStateInfo><Data><dataDescription><zipCode>{10}</zipCode><encryptCode>{11}</encryptCode><codeType>{12}</codeType></dataDescription><content>{7}</content></Data>";

        /// <summary>
        /// Three arguments: {0} NSRSBH, {1} QQLX, {2} BYZD.
        /// </summary>
        public const string xmlFrontDSQYXX = "<REQUEST_DSQYXX class=\"REQUEST_DSQYXX\"><NSRSBH>{0}</NSRSBH><QQLX>{1}</QQLX><BYZD>{2}</BYZD></REQUEST_DSQYXX>";


        //发票开具确认上报
        public const string strREQUESTFPQZ = "<REQUEST_FPQZ class=\"REQUEST_FPQZ\"><FPQZ_INFO>{31}</FPQZ_INFO><FPQZ_FPT class=\"FPQZ_FPT\"><FPQQLSH>{0}</FPQQLSH><KPLX>{1}</KPLX><DKBZ>{34}</DKBZ><SGBZ>{35}</SGBZ><BMB_BBH>{30}</BMB_BBH><QD_BZ>{32}</QD_BZ><QDXMMC>{33}</QDXMMC><XSF_NSRSBH>{2}</XSF_NSRSBH><XSF_MC>{3}</XSF_MC><XSF_DZDH>{4}</XSF_DZDH><XSF_YHZH>{5}</XSF_YHZH><GMF_NSRSBH>{6}</GMF_NSRSBH><GMF_MC>{7}</GMF_MC><GMF_DZDH>{8}</GMF_DZDH><GMF_YHZH>{9}</GMF_YHZH><KPR>{10}</KPR><SKR>{11}</SKR><FHR>{12}</FHR><YFP_DM>{13}</YFP_DM><YFP_HM>{14}</YFP_HM><JSHJ>{15}</JSHJ><HJJE>{16}</HJJE><HJSE>{17}</HJSE><BZ>{18}</BZ><FPZT>{19}</FPZT><JQBH>{20}</JQBH><FP_DM>{21}</FP_DM><FP_HM>{22}</FP_HM><KPRQ>{23}</KPRQ><FP_MW>{24}</FP_MW><JYM>{25}</JYM><EWM>{26}</EWM><PDF_XZFS>{27}</PDF_XZFS></FPQZ_FPT><FPQZ_XMXXS class=\"FPQZ_XMXX;\" size=\"{28}\">{29}</FPQZ_XMXXS></REQUEST_FPQZ>";

        //FPQZ项目组合
        public const string xmlFPKJXXXMXX = "<FPQZ_XMXX class=\"FPQZ_XMXX\"><FPHXZ>{0}</FPHXZ><XMMC>{1}</XMMC><GGXH>{2}</GGXH><DW>{3}</DW><XMSL>{4}</XMSL><XMDJ>{5}</XMDJ><XMJE>{6}</XMJE><SL>{7}</SL><SE>{8}</SE><HSBZ>{9}</HSBZ><SPBM>{10}</SPBM><ZXBM>{11}</ZXBM><YHZCBS>{12}</YHZCBS><LSLBS>{13}</LSLBS><ZZSTSGL>{14}</ZZSTSGL><KCE>{15}</KCE></FPQZ_XMXX>";
        #endregion

        #region response FPQZ
        /// <summary>
        /// The leading // finds RESPONSE_FPQZ at any depth, so it matches whether or not the reply
        /// is wrapped in interface and content elements.
        /// </summary>
        public const string response_FPQZ = "//RESPONSE_FPQZ";
        #endregion

        #region response COMMON_FPKJ
        /// <summary>
        /// SelectNodes with response_FPKJXMXX returns every item element in the document, one
        /// XmlNode each, e.g. three nodes for a list of three items.
        /// </summary>
        public const string response_FPKJXMXXS = "//COMMON_FPKJ_XMXXS";
        public const string response_FPKJXMXX = "//COMMON_FPKJ_XMXX";
        public const string response_COMMONFPKJ = "//REQUEST_COMMON_FPKJ";
        public const string response_FPKJFPT = "//COMMON_FPKJ_FPT";
        #endregion

        #region response dspt
        /// <summary>
        /// GetPlaninfo turns each element matched by response_DOWNLOADDSPTXX into one list entry.
        /// </summary>
        public const string response_DOWNLOADDSPTXX = "//RESPONSE_DOWNLOAD_DSPTXX";
        public const string response_DOWNLOADDSPTXXS = "//RESPONSE_DOWNLOAD_DSPTXXS";
        #endregion

        #region response dsqy
        /// <summary>
        /// GetPlaninfo deserializes the first element matched by response_DJDSQYXX, in document
        /// order, into the taxpayer registration value.
        /// </summary>
        public const string response_DJDSQYXX = "//RESPONSE_DJDSQYXX";
        public const string response_ENTINFO = "//RESPONSE_ENTINFO";
        #endregion

        #region 发邮件或短信
        /// <summary>
        /// {0} takes the TSFSXX content, such as a block from xmlTSFSXXNODES, {1} the size
        /// attribute and {2} the FPXX elements. The size is written as given, and nothing here ties
        /// it to the count of FPXX elements in {2}.
        /// </summary>
        public const string strREQUESTEMAILPHONEFPTS = "<REQUEST_EMAILPHONEFPTS class=\"REQUEST_EMAILPHONEFPTS\"><TSFSXX class=\"TSFSXX\">{0}</TSFSXX><FPXXS class=\"FPXX;\" size=\"{1}\">{2}</FPXXS></REQUEST_EMAILPHONEFPTS >";
        //发送方式项目组合，0为发邮件，1为发短信
        public const string xmlTSFSXXNODES = "<COMMON_NODES class=\"COMMON_NODE;\" size=\"3\"><COMMON_NODE><NAME>TSFS</NAME><VALUE>{0}</VALUE></COMMON_NODE><COMMON_NODE><NAME>SJ</NAME><VALUE>{1}</VALUE></COMMON_NODE><COMMON_NODE><NAME>EMAIL</NAME><VALUE>{2}</VALUE></COMMON_NODE></COMMON_NODES>";
        //发送信息项目组合，0为发邮件，1为发短信
        public const string xmlEMAILPHONEFPTSMXX = "<FPXX class=\"FPXX\"><COMMON_NODES class=\"COMMON_NODE;\" size=\"4\"><COMMON_NODE><NAME>FPQQLSH</NAME><VALUE>{0}</VALUE></COMMON_NODE><COMMON_NODE><NAME>NSRSBH </NAME><VALUE>{1}</VALUE></COMMON_NODE><COMMON_NODE><NAME>FP_DM</NAME><VALUE>{2}</VALUE></COMMON_NODE><COMMON_NODE><NAME>FP_HM</NAME><VALUE>{3}</VALUE></COMMON_NODE></COMMON_NODES></FPXX>";

        /// <summary>
        /// SendMailRequest walks every node matched by response_NODE and keeps the VALUE whose
        /// trimmed NAME equals response_FPTSLSH.
        /// </summary>
        public const string response_EMAILPHONEFPTS = "//RESPONSE_EMAILPHONEFPTS";
        public const string response_NODES = "//COMMON_NODES";
        public const string response_NODE = "//COMMON_NODE";
        public const string response_Name = "//NAME";
        public const string response_Value = "//VALUE";
        /// <summary>
        /// Compared after Trim, so a NAME of " FPTSLSH " still matches.
        /// </summary>
        public const string response_FPTSLSH = "FPTSLSH";
        #endregion

        #region 发票属性
        /// <summary>
        /// Field names, each value the upper-case tag as written in the XML. Many of them, such as
        /// FPQQLSH, KPLX, YFP_DM, BMB_BBH, XMMC, SPBM and FP_HM, are also tags inside the FPQZ
        /// request and item templates.
        /// </summary>
        public const string fpqqlsh = "FPQQLSH";
        public const string dssbh = "DSSBH";
        public const string nsrsbh = "NSRSBH";
        public const string nsrmc = "NSRMC";
        public const string nsrdzdah = "NSRDZDAH";

        public const string swjg_dm = "SWJG_DM";

        public const string dkbz = "DKBZ";
        public const string pydm = "PYDM";
        public const string kpxm = "KPXM";

        public const string xhf_nsrsbh = "XHF_NSRSBH";
        public const string xhfmc = "XHFMC";

        public const string ghfmc = "GHFMC";
        public const string ghf_nsrsbh = "GHF_NSRSBH";

        public const string ghf_sf = "GHF_SF";
        public const string ghf_dz = "GHF_DZ";
        public const string ghf_gddh = "GHF_GDDH";
        public const string ghf_sj = "GHF_SJ";
        public const string ghf_email = "GHF_EMAIL";
        public const string ghfqylx = "GHFQYLX";

        public const string hy_dm = "HY_DM";
        public const string hy_mc = "HY_MC";

        public const string kpy = "KPY";
        public const string sky = "SKY";
        public const string kprq = "KPRQ";
        public const string kplx = "KPLX";
        public const string yfp_dm = "YFP_DM";

        public const string yfp_hm = "YFP_HM";
        public const string czdm = "CZDM";

        public const string chyy = "CHYY";
        public const string tschbz = "TSCHBZ";
        public const string kphjje = "KPHJJE";

        public const string bz = "BZ";

        public const string xhf_dz = "XHF_DZ";
        public const string xhf_dh = "XHF_DH";
        public const string xhf_yhzh = "XHF_YHZH";
        public const string fhr = "FHR";
        public const string hjbhsje = "HJBHSJE";
        public const string hjse = "HJSE";
        public const string ghf_yhzh = "GHF_YHZH";
        public const string bmb_bbh = "BMB_BBH";

        public const string xmmc = "XMMC";
        public const string xmdw = "XMDW";
        public const string ggxh = "GGXH";
        public const string xmsl = "XMSL";
        public const string xmdj = "XMDJ";

        public const string xmbm = "XMBM";
        public const string xmje = "XMJE";

        public const string shuilv = "SL";

        public const string hsbz = "HSBZ";
        public const string se = "SE";
        public const string spbm = "SPBM";
        public const string zxbm = "ZXBM";
        public const string yhzcbs = "YHZCBS";
        public const string lslbs = "LSLBS";
        public const string zzstsgl = "ZZSTSGL";

        public const string ddh = "DDH";
        public const string thdh = "THDH";
        public const string dddate = "DDDATE";
        public const string ddmc = "DDMC";

        public const string dw = "DW";

        /// <summary>
        /// sl and shuilv hold the same text, SL, so either one names the same field.
        /// </summary>
        public const string sl = "SL";
        public const string dj = "DJ";
        public const string je = "JE";

        public const string zffs = "ZFFS";
        public const string zflsh = "ZFLSH";
        public const string zfpt = "ZFPT";
        public const string cygs = "CYGS";
        public const string shsj = "SHSJ";
        public const string wldh = "WLDH";
        public const string shdz = "SHDZ";

        public const string byzd1 = "BYZD1";
        public const string byzd2 = "BYZD2";
        public const string byzd3 = "BYZD3";
        public const string byzd4 = "BYZD4";
        public const string byzd5 = "BYZD5";

        public const string dsptbm = "DSPTBM";
        public const string kplsh = "KPLSH";
        public const string fwm = "FWM";
        public const string ewm = "EWM";
        public const string fp_dm = "FP_DM";
        public const string fp_hm = "FP_HM";

        /// <summary>
        /// The element name that pdfFileRegex and replacePDFFileSegment work on.
        /// </summary>
        public const string pdf_file = "PDF_FILE";
        public const string pdf_url = "PDF_URL";
        public const string fpzl_dm = "FPZL_DM";
        #endregion

        #region XML文件

        //查询发票主体信息（申请开具的发票属性）
        public const string QueryMainXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><REQUEST_QUERYMAIN class=\"REQUEST_QUERYMAIN\"><PROTOCOLINFO class=\"PROTOCOLINFO\"><PROTOCOLVER>1.0</PROTOCOLVER></PROTOCOLINFO><REQUEST_INFO class=\"REQUEST_INFO\"><NSRSBH>{0}</NSRSBH><FJH>{1}</FJH><ZDH>0</ZDH><MBLJ>{2}</MBLJ><BYZD1></BYZD1><BYZD2></BYZD2><BYZD3></BYZD3></REQUEST_INFO></REQUEST_QUERYMAIN></root>";

      

        #endregion
    }
}
