using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统节点类型
    /// </summary>
    public enum SysNodeType
    {
        /// <summary>
        /// 总部
        /// </summary>
        HEADQUARTERS,

        /// <summary>
        /// 营业部
        /// </summary>
        TRADECENTER,
    }
}
