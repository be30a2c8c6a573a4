// Stand-in for the host's back-end servers: T2Context answers each T2 call from SQLite files, one per
// database user, in a back-end folder with a subfolder for each node that has databases of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalviRel.Core;
using JalviRel.Data;
using JalviRel.Log;
using JalviRel.SDK.Pub;
using JalviRel.SDK.UF20;
using Microsoft.Data.Sqlite;

namespace JalviRel.Net.T2
{
    public class T2Context : IT2Context
    {
        /// <summary>
        /// The answer of a subsystem that has no database at the node.
        /// </summary>
        private const int NoDatabase = 120165;

        /// <summary>
        /// The node that no call addresses, whose files are the back-end folder's own.
        /// </summary>
        private const int OwnFolder = 0;

        private static readonly Dictionary<int, string> Users = new Dictionary<int, string>
        {
            { 1, "hs_user" }, { 2, "hs_asset" }, { 3, "hs_secu" }, { 4, "hs_ofund" }, { 5, "hs_bond" },
            { 6, "hs_crdt" }, { 7, "hs_sett" }, { 8, "hs_fund" }, { 9, "hs_data" }, { 10, "hs_auth" },
            { 12, "hs_arch" }, { 15, "hs_prod" }, { 18, "hs_opt" }, { 19, "hs_ref" }, { 40, "hs_cbs" },
            { 53, "hs_cash" }, { 71, "hs_settarg" }, { 72, "hs_settplus" },
        };

        /// <summary>
        /// For each account type, the fields kept for it and the table that holds them.
        /// </summary>
        private static readonly Dictionary<char, string[]> KeptAccountSources = new Dictionary<char, string[]>
        {
            { '1', new[] { "client_id, fund_account", "hs_asset.fundaccount" } },
            { '6', new[] { "client_id", "hs_asset.fundaccount" } },
            { '5', new[] { "client_id, stock_account, exchange_type", "hs_secu.stockholder" } },
            { '4', new[] { "client_id, bank_no, bank_account, client_account", "hs_asset.bankaccount" } },
            { 'A', new[] { "client_id, prod_account, prodta_no", "hs_prod.prodaccount" } },
            { 'C', new[] { "client_id, stock_account, exchange_type", "hs_opt.optholder" } },
        };

        private const string KeptAccountTable = "create table if not exists hs_settarg.settkeepacct (keep_kind, init_date, batch_no, flow_id, flow_kind, acct_type, client_id, fund_account, stock_account, exchange_type, bank_no, bank_account, client_account, prod_account, prodta_no)";
        private const string KeptAccountFlow = "keep_kind = @p0 and init_date = @p1 and batch_no = @p2 and flow_id = @p3 and flow_kind = @p4 and acct_type = @p5";

        public T2Context(string backendFolder, string configDirectory)
        {
            BackendFolder = Path.GetFullPath(backendFolder);
            ConfigContext = new ConfigContext { ConfigDirectory = configDirectory };
        }

        public string BackendFolder { get; private set; }

        public IConfigContext ConfigContext { get; private set; }

        public ILogContext LogContext { get; } = new LogContext();

        /// <summary>
        /// Builds a back end in backendFolder from the &lt;user&gt;.sql scripts of scriptFolder, and
        /// each subfolder's scripts into a subfolder of the same name.
        /// </summary>
        public static void Build(string scriptFolder, string backendFolder)
        {
            Directory.CreateDirectory(backendFolder);
            foreach (string script in Directory.GetFiles(scriptFolder, "*.sql"))
            {
                string file = Path.Combine(backendFolder, Path.GetFileNameWithoutExtension(script) + ".db");
                using (var conn = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
                {
                    conn.Open();
                    Run(conn, File.ReadAllText(script));
                }
            }
            foreach (string folder in Directory.GetDirectories(scriptFolder))
            {
                Build(folder, Path.Combine(backendFolder, Path.GetFileName(folder)));
            }
        }

        internal void Answer(T2FuncBase func)
        {
            func.ReturnCode = 0;
            func.ErrorInfo = string.Empty;
            func.ErrorPathInfo = string.Empty;
            func.RecvUnpacker = null;
            int node = func.GetTargetNode(0);
            try
            {
                switch (func)
                {
                    case SqlQueryFuncBase query:
                        string user;
                        if (!Users.TryGetValue(query.Request.SubSystemId, out user))
                        {
                            throw new BackendException(NoDatabase, "子系统" + query.Request.SubSystemId + "没有数据库");
                        }
                        func.RecvUnpacker = Query(user, func.GetTargetNode(query.Request.SystemId), query.Request.Sql);
                        break;
                    case 资金日终_系统参数查询_Func _:
                        func.RecvUnpacker = Query("hs_user", node, "select branch_no as main_branch_no, branch_name as main_branch_name, init_date, sys_status, system_name, counter_type from hs_user.sysarg");
                        break;
                    case 资金日终_系统配置查询_Func _:
                        func.RecvUnpacker = Query("hs_user", node, "select * from hs_user.sysconfig");
                        break;
                    case BusinFlagQueryFunc _:
                        func.RecvUnpacker = Query("hs_user", node, "select * from hs_user.businflag");
                        break;
                    case SettArg_SettBusinDeployQueryFunc _:
                        func.RecvUnpacker = Query("hs_settarg", node, "select busin_flow, businsys_name, version_no from hs_settarg.settbusindeploy");
                        break;
                    case SettUft_系统管理_清算流程自定义参数加载_Func load:
                        KeepFlowParam(node, load.Request);
                        break;
                    case SettArg_清算保留账号加载_Func load:
                        KeepAccounts("P", load.Request);
                        break;
                    case SettArg_清算排除账号加载_Func load:
                        KeepAccounts("I", load.Request);
                        break;
                    case SettUft_系统管理_清算保留账号查询_Func query:
                        func.RecvUnpacker = KeptAccounts("P", query.Request);
                        break;
                    case SettUft_系统管理_清算排除账号查询_Func query:
                        func.RecvUnpacker = KeptAccounts("I", query.Request);
                        break;
                    case SettArg_UFTDataWriteToDBClearFunc clear:
                        ClearTable(node, clear.Request);
                        break;
                    case SettArg_UFTDataWriteToDBFunc write:
                        func.RecvUnpacker = WriteTable(node, write.Request);
                        break;
                    default:
                        throw new BackendException(-1, func.GetType().Name + "没有应答");
                }
            }
            catch (BackendException ex)
            {
                func.ReturnCode = ex.Code;
                func.ErrorInfo = ex.Message;
            }
            catch (SqliteException ex)
            {
                func.ReturnCode = ex.SqliteErrorCode;
                func.ErrorInfo = ex.Message;
            }
            catch (Exception ex)
            {
                func.ReturnCode = -1;
                func.ErrorInfo = ex.Message;
            }
        }

        /// <summary>
        /// Keeps the flow's parameters for the node in the back-end folder's own hs_settarg, as
        /// the kept accounts are, whatever node the call is addressed to.
        /// </summary>
        private void KeepFlowParam(int node, FlowParamLoadRequest request)
        {
            using (SqliteConnection conn = Open("hs_settarg", OwnFolder))
            {
                Run(conn, "create table if not exists hs_settarg.flowparam (node_id, init_date, batch_no, flow_id, flow_kind, param_data, primary key (node_id, init_date, batch_no, flow_id, flow_kind))");
                Run(conn, "insert or replace into hs_settarg.flowparam values (@p0, @p1, @p2, @p3, @p4, @p5)", node, request.InitDate, request.BatchNo, request.FlowId, request.FlowKind, request.ParamData);
            }
        }

        /// <summary>
        /// Keeps for the flow the accounts of the request's type that the listed clients hold.
        /// </summary>
        private void KeepAccounts(string kind, SettAcctLoadRequest request)
        {
            string[] source;
            if (!KeptAccountSources.TryGetValue(request.AcctType, out source))
            {
                throw new BackendException(-1, "账户类型" + request.AcctType + "不支持");
            }
            List<object> values = FlowValues(kind, request);
            string clients = InList(values, QuotedValues(request.Sql));
            using (SqliteConnection conn = Open("hs_settarg", OwnFolder))
            {
                Run(conn, KeptAccountTable);
                Run(conn, "delete from hs_settarg.settkeepacct where " + KeptAccountFlow + " and client_id in (" + clients + ")", values.ToArray());
                Run(conn, "insert into hs_settarg.settkeepacct (keep_kind, init_date, batch_no, flow_id, flow_kind, acct_type, " + source[0] + ") select distinct @p0, @p1, @p2, @p3, @p4, @p5, " + source[0] + " from " + source[1] + " where client_id in (" + clients + ")", values.ToArray());
            }
        }

        private UnPacker KeptAccounts(string kind, SettAcctQueryRequest request)
        {
            using (SqliteConnection conn = Open("hs_settarg", OwnFolder))
            {
                Run(conn, KeptAccountTable);
                return Read(conn, "select * from hs_settarg.settkeepacct where " + KeptAccountFlow, FlowValues(kind, request).ToArray());
            }
        }

        private static List<object> FlowValues(string kind, SettAcctQueryRequest request)
        {
            return new List<object> { kind, request.InitDate, request.BatchNo, request.FlowId, request.FlowKind, request.AcctType };
        }

        private void ClearTable(int node, UFTDataWriteToDBClearRequest request)
        {
            string table = "hs_settarg." + Identifier(request.TableName);
            using (SqliteConnection conn = Open("hs_settarg", node))
            {
                if (request.ActionIn == 0)
                {
                    Run(conn, "delete from " + table);
                }
                else
                {
                    var values = new List<object>();
                    string accounts = InList(values, QuotedValues(request.DeleteCondition));
                    Run(conn, "delete from " + table + " where fund_account " + (request.ActionIn == 1 ? "in" : "not in") + " (" + accounts + ")", values.ToArray());
                }
            }
        }

        private UnPacker WriteTable(int node, UFTDataWriteToDBRequest request)
        {
            string table = Identifier(request.TableName);
            using (SqliteConnection conn = Open("hs_settarg", node))
            {
                Run(conn, "insert into hs_settarg." + table + " select * from uft." + table);
                return Read(conn, "select '0' as split_type, (select count(*) from uft." + table + ") as rowcount, (select count(*) from hs_settarg." + table + ") as count_local");
            }
        }

        private UnPacker Query(string user, int node, string sql)
        {
            using (SqliteConnection conn = Open(user, node))
            {
                return Read(conn, sql);
            }
        }

        /// <summary>
        /// Opens an in-memory database with the user's file of the node attached first, then the
        /// node's other files, each under its own name.
        /// </summary>
        private SqliteConnection Open(string user, int node)
        {
            string folder = Path.Combine(BackendFolder, node.ToString());
            if (!Directory.Exists(folder))
            {
                folder = BackendFolder;
            }
            string file = Path.Combine(folder, user + ".db");
            if (!File.Exists(file))
            {
                throw new BackendException(NoDatabase, "节点" + node + "没有" + user + "的数据库");
            }

            var conn = new SqliteConnection("Data Source=:memory:;Pooling=False");
            conn.Open();
            string dbName = new DirectoryInfo(folder).Name;
            // sys_context ignores its namespace argument and answers only SERVER_HOST, DB_NAME and
            // SESSION_USER, giving null for any other name. Oracle's SYS_CONTEXT reads the
            // namespace it is given, and in USERENV it raises an error for a parameter it does not
            // know. Here DB_NAME is the name of the folder the files were found in, and
            // SESSION_USER is the user whose file was opened, not values taken from a session.
            conn.CreateFunction("sys_context", (string space, string name) => SysContext(name, dbName, user));
            conn.CreateFunction("nvl", (object value, object other) => value == null || value is DBNull ? other : value);
            conn.CreateFunction("to_char", (string value, string format) => ToChar(value, format));
            Run(conn, "create temp view dual as select 'X' as dummy");
            // This all_users has only username and created, and created is text holding an
            // attached file's creation time. Oracle's ALL_USERS also has USER_ID, holds CREATED as
            // a DATE and lists the database's users. Here it lists the attached files, at most ten
            // of them.
            Run(conn, "create temp table all_users (username, created)");
            IEnumerable<string> files = new[] { file }.Concat(Directory.GetFiles(folder, "*.db").Where(f => f != file).OrderBy(f => f));
            foreach (string db in files.Take(10))
            {
                string name = Identifier(Path.GetFileNameWithoutExtension(db));
                Run(conn, "attach database @p0 as " + name, db);
                Run(conn, "insert into all_users values (@p0, @p1)", name, File.GetCreationTime(db).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return conn;
        }

        private static string SysContext(string name, string dbName, string user)
        {
            switch (name.ToUpperInvariant())
            {
                case "SERVER_HOST": return Environment.MachineName;
                case "DB_NAME": return dbName;
                case "SESSION_USER": return user;
                default: return null;
            }
        }

        /// <summary>
        /// Formats a date with the Oracle tokens YYYY, MM, DD, HH24, MI and SS.
        /// </summary>
        private static string ToChar(string value, string format)
        {
            DateTime date;
            if (value == null || !DateTime.TryParse(value, out date))
            {
                return value;
            }
            // Only YYYY, HH24, DD, MI and SS are rewritten, and MM already means month in .NET.
            // Any other Oracle element reaches .NET formatting as it stands, so a bare HH gives
            // the 24-hour hour, where Oracle's HH is the 12-hour one.
            return date.ToString(format.Replace("HH24", "HH").Replace("YYYY", "yyyy").Replace("DD", "dd").Replace("MI", "mm").Replace("SS", "ss"));
        }

        private static string Identifier(string name)
        {
            if (name == null || !Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                throw new BackendException(-1, "名称" + name + "不合法");
            }
            return name;
        }

        /// <summary>
        /// The values of a quoted list such as 'a','b''c'.
        /// </summary>
        private static IEnumerable<string> QuotedValues(string list)
        {
            return Regex.Matches(list ?? string.Empty, "'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'"));
        }

        /// <summary>
        /// Adds the items to the values and gives the parameter names that stand for them.
        /// </summary>
        private static string InList(List<object> values, IEnumerable<string> items)
        {
            var names = new List<string>();
            foreach (string item in items)
            {
                names.Add("@p" + values.Count);
                values.Add(item);
            }
            return string.Join(",", names);
        }

        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i] is char ? values[i].ToString() : values[i]);
            }
            return cmd;
        }

        private static void Run(SqliteConnection conn, string sql, params object[] values)
        {
            using (SqliteCommand cmd = Command(conn, sql, values))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static UnPacker Read(SqliteConnection conn, string sql, params object[] values)
        {
            using (SqliteCommand cmd = Command(conn, sql, values))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                List<string> fields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
                return new UnPacker(fields, rows);
            }
        }

        private class BackendException : Exception
        {
            public BackendException(int code, string message) : base(message)
            {
                Code = code;
            }

            public int Code { get; private set; }
        }
    }
}
