using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 交易系统状态
    /// </summary>
    public static class SystemStatus
    {
        /// <summary>
        /// 停止
        /// </summary>
        public const char STOP = '0';

        /// <summary>
        /// 运行
        /// </summary>
        public const char RUN = '1';

        /// <summary>
        /// 测试
        /// </summary>
        public const char TEST = '2';

        /// <summary>
        /// 维护
        /// </summary>
        public const char REPAIR = '5';

        /// <summary>
        /// 结算
        /// </summary>
        public const char SETTLE = '6';
    }
}
