using JalviRel.Core;
using JalviRel.Net.T2;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 批量执行方法接口
    /// </summary>
    internal interface IBatchDealAction
    {
        /// <summary>
        /// 批处理阶段
        /// </summary>
        int Stage { get; }

        /// <summary>
        /// 批处理执行方法名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 执行方法
        /// </summary>
        void Invoke();
    }
}
