namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 账户类型
    /// </summary>
    public static class AcctType
    {
        #region Constants
        /// <summary>
        /// 资金账户
        /// </summary>
        public const char FUND_ACCT = '1';

        /// <summary>
        /// 银行账户
        /// </summary>
        public const char BANK_ACCT = '4';
        /// <summary>
        /// 证券账户
        /// </summary>
        public const char SECU_ACCT = '5';
        /// <summary>
        /// 客户号
        /// </summary>
        public const char CLIENT_ID = '6';
        /// <summary>
        /// 产品账户
        /// </summary>
        public const char PROD_ACCT = 'A';
        /// <summary>
        /// 资产管理账户
        /// </summary>
        public const char ACODE_ACCT = 'B';
        /// <summary>
        /// 期权账户
        /// </summary>
        public const char OPT_SECUACCT = 'C';
        #endregion
    }
}
