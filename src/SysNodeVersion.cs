using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统节点版本
    /// </summary>
    public static class SysNodeVersion
    {
        /// <summary>
        /// 投衍证券
        /// </summary>
        public const string UF20 = "0";

        /// <summary>
        /// TRADE06
        /// </summary>
        public const string TRADE06 = "10";

        /// <summary>
        /// 金证证券
        /// </summary>
        public const string KD_SECU = "20";

        /// <summary>
        /// 顶点软件
        /// </summary>
        public const string SGD_SECU = "30";

        /// <summary>
        /// 顶点软件
        /// </summary>
        public const string SGD_FUTU = "31";

        /// <summary>
        /// APEX综合业务系统
        /// </summary>
        public const string APEX_SECU = "40";

        /// <summary>
        /// 实盘业务系统
        /// </summary>
        public const string HS_AUTH = "81";
    }
}
