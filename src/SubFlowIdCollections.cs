using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// Step identifiers are matched as plain strings, so changing a value breaks any flow step or
    /// configuration that uses the old text. The constant names differ from their values in some
    /// places, for example SubFlowId_SettCheckBefore holds "AutoSettCheckBefore", so search by
    /// value.
    /// </summary>
    public static class SubFlowIdCollections
    {

        /// <summary>
        /// UFT数据库设置事件编号
        /// </summary>
        public const string SubFlowId_UFTDataToDB = "UFTDataToDB";

        /// <summary>
        /// 日终自动结算前置检查事件编号
        /// </summary>
        public const string SubFlowId_SettCheckBefore = "AutoSettCheckBefore";

        /// <summary>
        /// 日终自动结算后置检查事件编号
        /// </summary>
        public const string SubFlowId_SettCheckAfter = "AutoSettCheckAfter";

        /// <summary>
        /// 许可证校验工作
        /// </summary>
        public const string SysInit_许可证校验 = "许可证校验";

        /// <summary>
        /// 系统初始化工作
        /// </summary>
        public const string SysInit_SystemInit = "SystemInit";

        /// <summary>
        /// 日终结算处理工作
        /// </summary>
        public const string SysInit_SettDateUpdate = "SettDateUpdate";

        /// <summary>
        /// 节点关闭工作
        /// </summary>
        public const string SettFinal_SettFinal = "SettFinal";
    }
}
