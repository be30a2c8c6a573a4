using JalviRel.Core;
using System;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// File formats for settlement data files. Custom is 0, so an unset or default field reads as
    /// Custom, not as a real format. The numeric values are codes, so keep them fixed when adding
    /// members and append new ones after SQLITE.
    /// </summary>
    public enum SettFileFormat
    {
        /// <summary>
        /// Default value of the enum, taken whenever no format is set.
        /// </summary>
        Custom = 0,
        DBF = 1,
        TXT = 2,
        XLS = 3,
        XLSX = 4,
        XML = 5,
        JSON = 6,
        SQLITE = 7,
    }

    /// <summary>
    /// 结算业务系统
    /// </summary>
    [Obsolete("使用ISettNodeService的方法")]
    public enum SettBusinSystem
    {
        /// <summary>
        /// 主柜台
        /// </summary>
        Main = 1,

        /// <summary>
        /// 资金系统
        /// </summary>
        Acct = 2,

        /// <summary>
        /// 代销系统
        /// </summary>
        Fund = 3,

        /// <summary>
        /// 场内期权系统
        /// </summary>
        Opt = 4,

        /// <summary>
        /// 场外期权系统
        /// </summary>
        Otc = 5,

        /// <summary>
        /// 融资融券
        /// </summary>
        Secu = 6,

        /// <summary>
        /// 参考系统
        /// </summary>
        Ref = 7,

        /// <summary>
        /// 未知
        /// </summary>
        Unknown = 9999,
    }

    /// <summary>
    /// 定义结算数据来源
    /// </summary>
    /// <remarks>
    /// 数据来源，1：上海交易所，2：深圳交易所，3：股转公司，4：场外交易机构，5：银行，6：外部系统
    /// </remarks>
    public enum SettDataSource
    {
        /// <summary>
        /// 上海交易所
        /// </summary>
        ShangHaiExchange = 1,

        /// <summary>
        /// 深圳交易所 
        /// </summary>
        ShenZhenExchange = 2,

        /// <summary>
        /// 股权交易所
        /// </summary>
        EquitiesExchange = 3,

        /// <summary>
        /// OTC交易所
        /// </summary>
        OTCExchange = 4,

        /// <summary>
        /// 银行
        /// </summary>
        Bank = 5,

        /// <summary>
        /// 外部系统
        /// </summary>
        ExternSystem = 6,

        /// <summary>
        /// 港股通
        /// </summary>
        HongKongExchange= 7,

        /// <summary>
        /// 美股通
        /// </summary>
        USAExchange=8,
    }    
}
