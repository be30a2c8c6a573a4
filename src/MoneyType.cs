using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 资金币种：0：人民币 1：美元 2：港币
    /// </summary>
    public static class MoneyType
    {
        /// <summary>
        /// 人民币
        /// </summary>
        public const string RMB = "0";

        /// <summary>
        /// 美元
        /// </summary>
        public const string USD = "1";

        /// <summary>
        /// 港币
        /// </summary>
        public const string HKD = "2";
    }
}
