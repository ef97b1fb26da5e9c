/*
 * Copies the NSRSBH values returned by RegeditHelper.Read into the ConfigImpl store. Each value is
 * added only when the store does not already hold it, so the lists that read from the store will
 * show it.
 */
using System.Collections.Generic;
using BRILELIN.Application.Implementations;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Port;

namespace BRILELIN.Client
{
    public class CommonMethod
    {
        /// <summary>
        /// 初始化未注册纳税人
        /// </summary>
        public static void InitialNSRInfo(ConfigImpl configImpl)
        {
            List<string> nsrsbhList=RegeditHelper.Read();
            // If RegeditHelper.Read returns null, the method ends and nothing is added. An empty
            // list simply skips the loop.
            if(nsrsbhList==null)
            {
                return;
            }
            string nsrsbhTemp="";
            for (int i = 0; i < nsrsbhList.Count; i++)
            {
                if (i == nsrsbhList.Count - 1)
                {
                    nsrsbhTemp = nsrsbhTemp + "'" + nsrsbhList[i] + "'";
                }
                else
                {
                    nsrsbhTemp = nsrsbhTemp + "'" + nsrsbhList[i] + "',";
                }
                // The Exist check keeps duplicates out. Both InitializeScript and
                // NSRInfoConfigWin.Page_Load call this method, and repeat calls add only
                // identifiers that are new.
                if (!configImpl.Exist(nsrsbhList[i]))
                {
                    configImpl.Add(nsrsbhList[i]);
                }
            }
            nsrsbhTemp = "(" + nsrsbhTemp + ")";
        }
    }
}
