namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统常量
    /// </summary>
    public static class Const
    {
        #region Constants
        /// <summary>
        /// 分支机构类型-管理公司
        /// </summary>
        public const char CNST_BRANCHTYPE_MANAGE_BRANCH = '1';
        /// <summary>
        /// 分支机构类型-产品专户
        /// </summary>
        public const char CNST_BRANCHTYPE_PROCDUCT_BRANCH = '2';
        /// <summary>
        /// 分支机构类型-特殊专户
        /// </summary>
        public const char CNST_BRANCHTYPE_SPEC_BRANCH = '3';
        /// <summary>
        /// 分支机构类型-普通机构
        /// </summary>
        public const char CNST_BRANCHTYPE_BRANCH = '4';
        /// <summary>
        /// 机构账户类型-手续费账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_FARE = '0';
        /// <summary>
        /// 机构账户类型-利息账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_INTEREST = '1';
        /// <summary>
        /// 机构账户类型-罚息账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_FINE = '2';
        /// <summary>
        /// 机构账户类型-手续费和利息共用账户 
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_INT_FAX = '3';
        /// <summary>
        /// 机构账户类型-三合一账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_DEFAULT = '4';
        /// <summary>
        /// 机构账户类型-休眠账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_SLEEP = '5';
        /// <summary>
        /// 机构账户类型-总账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_MAIN = '6';
        /// <summary>
        /// 机构账户类型-待处理账户
        /// </summary>
        public const char CNST_BRANCHACCOUNTTYPE_UNSTAND = '7';
        #endregion
    }
}
