using JalviRel.Core;
using JalviRel.Flow;
using JalviRel.Net.T2;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 处理查询数据事件定义(obsolete)
    /// </summary>
    /// <param name="qryFunc"></param>
    [Obsolete("该方法已弃用")]
    public delegate T2FuncBase DealQueryDataDelegate_1(T2FuncBase qryFunc);


    /// <summary>
    /// 处理查询数据事件定义
    /// </summary>
    /// <param name="qryFunc"></param>
    public delegate T2FuncBase DealQueryDataDelegate_1n(T2FuncBase qryFunc, T2FunctionReplyEventArgs args);

    /// <summary>
    /// 处理查询数据事件定义(obsolete)
    /// </summary>
    /// <param name="qryFunc"></param>
    [Obsolete("该方法已弃用")]
    public delegate IReadOnlyCollection<T2FuncBase> DealQueryDataDelegate_2(T2FuncBase qryFunc);


    /// <summary>
    /// 处理查询数据事件定义
    /// </summary>
    /// <param name="qryFunc"></param>
    public delegate IReadOnlyCollection<T2FuncBase> DealQueryDataDelegate_2n(T2FuncBase qryFunc, T2FunctionReplyEventArgs args);
}
