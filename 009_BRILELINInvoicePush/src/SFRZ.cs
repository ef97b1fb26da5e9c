/*
 * Authenticates a caller. Auth decodes a Base64 JSON request and checks the taxpayer number
 * against a local SQLite table. It then compares the password, caller version, appid, hour stamp
 * and a derived one-time password, and returns a Base64 JSON reply. Every outcome, exceptions
 * included, is a serialized respondAuth with a four-digit return code, and failures are built by
 * WrongJson. On success a new random token is stored in Gdtkl.DTKL, and the reply carries the
 * installed version and whether the taxpayer is registered.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.Windows.Forms;
using BRILELIN.InvoicePush.DataObjects;
using BRILELIN.InvoicePush.Helper;
using ConfigDataObject = BRILELIN.Application.DataObjects.ConfigDataObject;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace BRILELIN.InvoicePush
{
    public class SFRZ
    {
        /// <summary>
        /// Auth rejects a versionDll argument that differs from this value with code 0001.
        /// </summary>
        public static string versionOfDll = "1.0.0.1";//此版本值
        public static string versionOf51 = "1.0.0.1";//51版本值
        public static string appidOf51 = "YOUR_APP_ID";//调用方appid
        /// <summary>
        /// The password the caller must send. It also feeds the MD5 check of random_pass.
        /// </summary>
        public static string static_pass = "YOUR_PASSWORD";
        /// <summary>
        /// 身份验证
        /// </summary>
        /// <param name="str">base64格式</param>
        /// <returns>返回string，base64格式</returns>
        public static string Auth(string str,string versionDll)
        {

            try
            {
                // Checked before decoding, so a version mismatch returns 0001 even for a malformed
                // payload.
                if (versionDll != versionOfDll)
                {
                    return WrongJson("0001", "BrilelinInvoice.dll版本不匹配。");
                }
                string res = Base64Helper.Base64Decode(str);
                dynamic json_res = new JsonSerializer().Deserialize<dynamic>(new JsonTextReader(new StringReader(res)));
                string strNSRSBH = json_res.nsrsbh;
                string strversion = json_res.version;//版本信息
                string strDate = json_res.systemtime; //时间
                string password = json_res.password;//对方传的密码
                string appid = json_res.appid;//调用方版本信息
                string random_pass = json_res.random_pass;
                //检验服务器是否存在该纳税人商品码、授权码、平台编码(检验纳税人识别号是否存在)，首先二次注册的时候得先注册平台才能进行身份认证。
                bool reg = false;



                // The taxpayer lookup runs before the credential checks, so an unknown number
                // yields 0008 first. reg reports whether a registration code exists.
                string ok = CheckNSRSBH(strNSRSBH, out reg);

                if (ok != null)
                {
                    return ok;
                }


                if (string.Compare(password, static_pass) != 0)
                {
                    return WrongJson("0003", "密码错误。");
                }

                if (string.Compare(strversion, versionOf51) != 0)
                {
                    return WrongJson("0004", "调用方版本信息不正确。");
                }


                if (string.Compare(appid, appidOf51) != 0)
                {
                    return WrongJson("0005", "调用方appid不正确。");
                }

                // Only the hour is compared. systemtime must start with local yyyyMMddHH, so a
                // call stamped hour 12 and received at hour 13 fails with 0006. Fewer than 10
                // characters throws, and the catch turns that into 0009.
                DateTime dtNow = DateTime.Now;
                string strdtNow = dtNow.ToString("yyyyMMddHH");
                strDate = strDate.Substring(0, 10);
                if (string.Compare(strdtNow, strDate) != 0)
                {
                    LogHelper.Write("调用时间与当前时间不符");
                    return WrongJson("0006", "调用时间与当前时间不符。");
                }

                // The first 10 characters are the caller's prefix. The whole value must equal that
                // prefix followed by the Base64 of the lowercase hex MD5 of prefix + password +
                // today's yyyyMMdd.
                string str_local_pass = random_pass.Substring(0, 10);

                string str_random_pass_confirm = str_local_pass + Base64Helper.Base64Encode(SFRZ.EncryptWithMD5(str_local_pass + password + dtNow.ToString("yyyyMMdd")));
                if (string.Compare(random_pass, str_random_pass_confirm) != 0)
                {
                    return WrongJson("0007", "随机密码错误。");
                }


                respondAuth respond = new respondAuth();

                respond.returnStateInfo.returnCode = "1000";
                // The message is Base64-encoded inside the JSON, and the serialized JSON is
                // Base64-encoded again as a whole.
                respond.returnStateInfo.returnMessage = Base64Helper.Base64Encode("身份认证成功。");

                //获取到动态口令后，返回
                Gdtkl.DTKL = CommonHelper.GetRandomString(10);
                // Gdtkl.DTKL is a shared static, so each successful call replaces the previous
                // token.
                respond.content.dtkl = Gdtkl.DTKL;

                //获取EIS版本
                respond.content.BRILELIN_version = ConfigHelper.GetAppSettingValue("InstallVersion");
                // reg comes from CheckNSRSBH, Y when the taxpayer's row has a non-empty ZCM.
                if (!reg)
                {
                    respond.content.reg = "N";
                }
                else
                {
                    respond.content.reg = "Y";
                }
                string str_result = JsonConvert.SerializeObject(respond);
                str_result = Base64Helper.Base64Encode(str_result);
                return str_result;
            }
            catch (Exception ex)
            {
                // Any exception, such as a null field reaching Substring, returns 0009 carrying
                // the exception message.
                LogHelper.Write("51身份认证报错:" + ex.Message.ToString());
                return WrongJson("0009", "51身份认证其他报错:" + ex.Message.ToString());
            }
        }


        /// <summary>
        /// 处理ok，返回null，不ok返回前端处理好的json.
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <returns></returns>
        private static string CheckNSRSBH(string nsrsbh, out bool reg)
        {
            reg = false;
            try
            {
                //获取税盘控件的目录，然后赋值给DZFPPath。不然找不到数据库。
                DataObjects.APPConfig.DZFPPath = Path.GetDirectoryName(getBrilelinPath()) + "\\";

                // Single quotes are doubled so the number stays inside the SQL literal, and null
                // is queried as empty.
                string sql = "select ZCM,PTBM,SQM,DSPTBM  from UT_Config where NSRSBH='" + (nsrsbh ?? string.Empty).Replace("'", "''") + "'";

                ConfigDataObject entity = Sqlite.QueryForObject<ConfigDataObject>(sql);

               // A found row counts as success even without a registration code; only reg tells
               // the two cases apart.
               if (entity != null)
                {
                    if (!string.IsNullOrEmpty(entity.ZCM))
                    {
                        reg = true;
                    }
                    return null;
                }
                return WrongJson("0008", "该纳税人识别号在增值税电子发票软件中不存在");
            }
            catch (Exception ex)
            {
                // Database errors share code 0008 with the not-found case and differ only in the
                // message.
                return WrongJson("0008", "查询数据库出错：" + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 32 lowercase hex characters, two per byte of the
        /// 16-byte digest.
        /// </summary>
        private static string EncryptWithMD5(string source)
        {
            byte[] sor = UTF8Encoding.UTF8.GetBytes(source);
            MD5 md5 = MD5.Create();
            byte[] result = md5.ComputeHash(sor);
            StringBuilder strbul = new StringBuilder(40);
            for (int i = 0; i < result.Length; i++)
            {
                //加密结果"x2"结果为32位,"x3"结果为48位,"x4"结果为64位
                strbul.Append(result[i].ToString("x2"));
            }
            return strbul.ToString();
        }

        /// <summary>
        /// Same envelope as the success path: the message is Base64 inside the JSON, and then the
        /// whole JSON is Base64-encoded.
        /// </summary>
        private static string WrongJson(string code, string messge)
        {
            //这句做成一个方法，返回错误信息
            respondAuth respond = new respondAuth();
            respond.returnStateInfo.returnCode = code;

            string str = messge;
            respond.returnStateInfo.returnMessage = Base64Helper.Base64Encode(str);
            string str_result = JsonConvert.SerializeObject(respond);
            str_result = Base64Helper.Base64Encode(str_result);
            return str_result;
        }

        /// <summary>
        /// 获取增票软件/BRILELIN.client.exe目录
        /// </summary>
        /// <returns></returns>
        public static string getBrilelinPath()
        {
            try
            {
                string ProcessKey = "增值税电子普通发票软件";
                string valuePath = string.Empty;
                string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
                RegistryKey lm = Registry.LocalMachine;
                // Opens the App Paths entry read-only. If the key is absent, rk is null and the
                // next call throws into the catch.
                RegistryKey rk = lm.OpenSubKey(regPath + ProcessKey + ".exe", false);

                object data = rk.GetValue(valuePath);
                RegistryValueKind vk = rk.GetValueKind(valuePath);
                if (vk == RegistryValueKind.String)
                {
                    return data.ToString();
                }
                // A non-string value yields the text "error". Failures return the exception
                // message instead, so callers get text rather than a path in both cases.
                return "error";
            }
            catch (Exception ex)
            {
                LogHelper.Write(ex.Message.ToString());
                return ex.Message.ToString();
            }
        }

    }
}
