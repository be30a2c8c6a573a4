/*
 * Parses license strings from the flow's global info into LicenseInfo objects, keyed by the
 * original string. Each string is split on '#' into number=value fields. Field 1 sets the license
 * type, field 3 the expiry date and field 91 an integer read by GetBusinType. IsExpired measures
 * whole days past or until expiry, and GetWaitTimeFromExpiredDays maps a day count to a wait
 * value. Call UpdateData before reading LicenseCollction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统许可证
    /// </summary>
    public class SysLicense
    {
        /// <summary>
        /// 许可证类型
        /// </summary>
        public enum LicenseType
        {
            /// <summary>
            /// 系统许可证
            /// </summary>
            SystemLicense = 0,
            /// <summary>
            /// 业务许可证
            /// </summary>
            BusinessLicense = 1,
            /// <summary>
            /// 其他
            /// </summary>
            Other = 2
        }

        /// <summary>
        /// 许可证
        /// </summary>
        public class LicenseInfo
        {
            /// <summary>
            /// Maps a positive field number to its raw text, filled once in the constructor.
            /// </summary>
            private Dictionary<int, string> dataDict;

            /// <summary>
            /// 许可证数据
            /// </summary>
            public IReadOnlyDictionary<int, string> DataCollection
            {
                get => dataDict; 
            }

            /// <summary>
            /// 许可证类型
            /// </summary>
            public LicenseType LicenseType { get; }

            /// <summary>
            /// 许可证构造函数
            /// </summary>
            /// <param name="licenseInfo"></param>
            public LicenseInfo(string licenseInfo)
            {
                dataDict = new Dictionary<int, string>();
                // For example, "1=4#91=2#x=9#5=#=3" yields {1:"4", 91:"2"}. "x=9" fails to parse
                // as a number, "5=" has no value, and "=3" has its '=' at position 0.
                string[] items = licenseInfo.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                int key = 0; string value = string.Empty;
                foreach(string item in items)
                {
                    int pos = item.IndexOf('=');
                    if(pos> 0)
                    {
                        // A failed TryParse sets key to 0, so the check below skips the field.
                        int.TryParse(item.Substring(0, pos), out key);
                        if(key >0 )
                        {
                            value = string.Empty;
                            // Fields with nothing after '=' are dropped. A repeated field number
                            // makes Add throw.
                            if(pos < (item.Length -1))
                            {
                                dataDict.Add(key, item.Substring(pos+1));
                            }
                        }
                    }
                }
                // Missing field 1 gives an empty string and so the type Other, as does any value
                // other than "0" or "4".
                var t = GetData(1);
                if(t =="0")
                {
                    LicenseType = LicenseType.SystemLicense;
                }
                else if( t == "4")
                {
                    LicenseType = LicenseType.BusinessLicense;
                }
                else
                {
                    LicenseType = LicenseType.Other;
                }
            }

            /// <summary>
            /// Returns an empty string, never null, for an absent field.
            /// </summary>
            public string GetData(int no)
            {
                string data = string.Empty;
                if(dataDict.TryGetValue(no, out data))
                {
                    return data;
                }
                return string.Empty;
            }

            /// <summary>
            /// Returns 0 when field 91 is absent or not an integer.
            /// </summary>
            public int GetBusinType()
            {
                string strData = GetData(91);
                int intData = 0;
                int.TryParse(strData, out intData);
                return intData;
            }

            /// <summary>
            /// 获取许可证到期时间
            /// </summary>
            /// <returns></returns>
            public DateTime GetExpiredTime()
            {
                // A value containing '-' or '/' after its first character goes to DateTime.Parse
                // under the current culture. Otherwise the value is read as a yyyymmdd integer
                // split by /10000, /100%100 and %100. An absent field gives an empty string, and
                // int.Parse throws.
                string strData = GetData(3);
                if( strData.IndexOf('-') >0 || strData.IndexOf('/') >0)
                {
                    return DateTime.Parse(strData);
                }
                else
                {
                    int intData = int.Parse(strData);
                    return new DateTime(intData/10000, (intData/100)%100, intData %100);
                }
            }

            /// <summary>
            /// 判断许可证是否过期
            /// </summary>
            /// <param name="curr">当前日期</param>
            /// <param name="expiredDays">超过过期时间的天数</param>
            /// <returns></returns>
            public bool IsExpired(DateTime curr, out int expiredDays)
            {
                bool isExpired = false;
                DateTime expiredTime = GetExpiredTime();
                // Days are truncated. An expiry 2.5 days before curr gives 2 and true. An equal
                // time gives 0 and false.
                if (expiredTime < curr)
                {
                    expiredDays = (int)(curr - expiredTime).TotalDays;
                    isExpired = true;
                }
                else
                {
                    expiredDays = (int)(expiredTime - curr).TotalDays;
                }

                return isExpired;
            }
        };

        
        public bool IsUpdated { get; private set; }
        /// <summary>
        /// Keyed by the raw license string, so two identical strings make Add throw in UpdateData.
        /// </summary>
        private Dictionary<string, LicenseInfo> LicenseList;

        /// <summary>
        /// Each read builds a new list from the dictionary's values.
        /// </summary>
        public IReadOnlyList<LicenseInfo> LicenseCollction
        {
            get => LicenseList?.Values.ToList();
        }

        public DateTime DefStart
        {
            get => new DateTime(2020, 10, 1);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SysLicense()
        {
            IsUpdated = false;
            LicenseList = new Dictionary<string, LicenseInfo>();
        }

        /// <summary>
        /// 更新许可证
        /// </summary>
        /// <param name="flowConfigInfo">流程配置信息</param>
        public void UpdateData(IFlowConfigInfo flowConfigInfo)
        {
            // Clears before rebuilding, so a throwing constructor leaves a partial list and
            // IsUpdated unchanged.
            LicenseList.Clear();
            IFlowGlobalInfo globalInfo = flowConfigInfo.FlowConfigProvider.GlobalInfo;
            if (globalInfo.LicenseCollection != null && globalInfo.LicenseCollection.Length > 0)
            {
                foreach (var license in globalInfo.LicenseCollection)
                {
                    LicenseInfo licenseInfo = new LicenseInfo(license);
                    LicenseList.Add(license, licenseInfo);
                }
            }
            IsUpdated = true;
        }

        /// <summary>
        /// The result is the day count times 60. For example, 20 days gives 10, so 600. 40 gives
        /// 10+10=20, so 1200. 100 gives 30+10=40, so 2400. Above 120 it gives 60, so 3600. Zero and
        /// negative counts fall in the first branch and give 600.
        /// </summary>
        public int GetWaitTimeFromExpiredDays(int expiredDays)
        {
            int waitDay = 0;
            if (expiredDays <= 30)
            {
                waitDay = 10;
            }
            else if (expiredDays > 30  && expiredDays <= 50)
            {
                waitDay = 10 + (expiredDays - 30);
            }
            else if (expiredDays > 50 && expiredDays <= 90)
            {
                waitDay = 30;
            }
            else if (expiredDays > 90 && expiredDays <= 120)
            {
                waitDay = 30 + (expiredDays - 90);
            }
            else
            {
                waitDay = 60;
            }
            return waitDay * 60;    
        }
    }
}
