namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 业务属性
    /// </summary>
    public static class BusinessProp
    {
        #region Constants
        /// <summary>
        /// 用户管理
        /// </summary>
        public const char User = '0';
        /// <summary>
        /// 调度权限
        /// </summary>
        public const char Auth = '1';
        /// <summary>
        /// 账户管理
        /// </summary>
        public const char Acct = '2';
        /// <summary>
        /// 存档管理
        /// </summary>
        public const char Arch = '3';
        /// <summary>
        /// 受理交易
        /// </summary>
        public const char Acpt = '4';
        /// <summary>
        /// 资金流水
        /// </summary>
        public const char Asset = '5';
        /// <summary>
        /// 证券交易
        /// </summary>
        public const char Secu = '6';
        /// <summary>
        /// 基金交易
        /// </summary>
        public const char Ofund = '7';
        /// <summary>
        /// 债券交易
        /// </summary>
        public const char Bond = '8';
        /// <summary>
        /// 信用交易
        /// </summary>
        public const char Crdt = '9';
        /// <summary>
        /// 期货
        /// </summary>
        public const char Futu = 'a';
        /// <summary>
        /// 参考行情
        /// </summary>
        public const char Ref = 'b';
        /// <summary>
        /// 场外市场
        /// </summary>
        public const char Otc = 'c';
        /// <summary>
        /// 产品成本
        /// </summary>
        public const char Prod = 'd';
        /// <summary>
        /// 三方存管
        /// </summary>
        public const char Pay = 'e';
        /// <summary>
        /// 期货公司
        /// </summary>
        public const char Ufx = 'f';
        /// <summary>
        /// 期权交易
        /// </summary>
        public const char Opt = 'n';
        /// <summary>
        /// 银行接口
        /// </summary>
        public const char Bop = 'v';
        #endregion

        /// <summary>
        /// 分级结算
        /// </summary>
        public const char SettPlus = 'J';
    }
}
