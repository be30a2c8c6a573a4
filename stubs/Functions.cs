// Stand-in for the host's SDK (JalviRel.SDK, JalviRel.SDK.Pub, JalviRel.SDK.UF20, JalviRel.Data): the
// back-end functions that the module calls, with their request fields. T2Context answers them.
using JalviRel.Net.T2;

namespace JalviRel.Data
{
    public class SqlQueryRequest
    {
        public string Sql { get; set; }
        public int SubSystemId { get; set; }
        public int SystemId { get; set; }
    }

    public interface ISqlQueryFunc
    {
        int ReturnCode { get; }
        string ErrorInfo { get; }
        string ErrorPathInfo { get; }
        IUnPacker RecvUnpacker { get; }
        object CustomData { get; set; }
        string GetQuerySql();
    }

    /// <summary>
    /// Runs Request.Sql for Request.SubSystemId at node Request.SystemId.
    /// </summary>
    public abstract class SqlQueryFuncBase : T2FuncBase<SqlQueryRequest>, ISqlQueryFunc
    {
        public string GetQuerySql()
        {
            return Request.Sql;
        }
    }
}

namespace JalviRel.SDK
{
    public class SqlQueryDbInfoFunc : JalviRel.Data.SqlQueryFuncBase
    {
    }
}

namespace JalviRel.SDK.UF20
{
    public class SqlQueryFunc : JalviRel.Data.SqlQueryFuncBase
    {
    }

    public class 资金日终_系统参数查询_Func : T2FuncBase
    {
    }

    public class 资金日终_系统配置查询_Func : T2FuncBase
    {
    }

    public class BusinFlagQueryFunc : T2FuncBase
    {
    }
}

namespace JalviRel.SDK.Pub
{
    public class SqlQueryFunc : JalviRel.Data.SqlQueryFuncBase
    {
    }

    public class SettArg_SettBusinDeployQueryFunc : T2FuncBase
    {
    }

    public class FlowRequest
    {
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public string FlowId { get; set; }
        public char FlowKind { get; set; }
    }

    public class FlowParamLoadRequest : FlowRequest
    {
        public string ParamData { get; set; }
    }

    public class SettAcctQueryRequest : FlowRequest
    {
        public char AcctType { get; set; }
    }

    public class SettAcctLoadRequest : SettAcctQueryRequest
    {
        public string VersionNo { get; set; }

        /// <summary>
        /// The client ids, as a quoted list: 'a','b'.
        /// </summary>
        public string Sql { get; set; }
    }

    public class UFTDataWriteToDBRequest : FlowRequest
    {
        public int SettNodeGroupId { get; set; }
        public string TableName { get; set; }
    }

    public class UFTDataWriteToDBClearRequest : UFTDataWriteToDBRequest
    {
        /// <summary>
        /// 0 all rows, 1 the rows whose fund_account is in DeleteCondition, 2 the others.
        /// </summary>
        public int ActionIn { get; set; }
        public string DeleteCondition { get; set; }
    }

    public class SettUft_系统管理_清算流程自定义参数加载_Func : T2FuncBase<FlowParamLoadRequest>
    {
    }

    public class SettArg_清算保留账号加载_Func : T2FuncBase<SettAcctLoadRequest>
    {
    }

    public class SettArg_清算排除账号加载_Func : T2FuncBase<SettAcctLoadRequest>
    {
    }

    public class SettUft_系统管理_清算保留账号查询_Func : T2FuncBase<SettAcctQueryRequest>
    {
    }

    public class SettUft_系统管理_清算排除账号查询_Func : T2FuncBase<SettAcctQueryRequest>
    {
    }

    public class SettArg_UFTDataWriteToDBClearFunc : T2FuncBase<UFTDataWriteToDBClearRequest>
    {
    }

    public class SettArg_UFTDataWriteToDBFunc : T2FuncBase<UFTDataWriteToDBRequest>
    {
    }
}
