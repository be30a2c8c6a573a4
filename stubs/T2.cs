// Stand-in for the host's T2 bus (JalviRel.Net.T2): a function call with its reply handlers, the rows
// of an answer, and the ESB message that addresses a node. T2Context (Backend.cs) answers the calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalviRel.Core;
using JalviRel.Log;

namespace JalviRel.Net.T2
{
    public interface IT2Context
    {
        IConfigContext ConfigContext { get; }
        ILogContext LogContext { get; }
    }

    public interface IT2FunctionPubInfo
    {
    }

    public interface IT2Function
    {
    }

    public interface IT2FuncSendDataContext
    {
    }

    public interface IT2FuncSendData
    {
        IT2Function GetFuncToSend(IT2FuncSendDataContext sendDataContext);
    }

    public class T2FunctionReplyEventArgs : EventArgs
    {
    }

    public class T2FunctionExpiredEventArgs : EventArgs
    {
    }

    public interface IESBTag
    {
        void SetInt(int value, int index);
    }

    public interface IESBMessage
    {
        IESBTag GetTag(int tagNo);
    }

    public class ESBMessage : IESBMessage
    {
        private readonly Dictionary<int, ESBTag> tags = new Dictionary<int, ESBTag>();

        public IESBTag GetTag(int tagNo)
        {
            ESBTag tag;
            if (!tags.TryGetValue(tagNo, out tag))
            {
                tag = new ESBTag();
                tags.Add(tagNo, tag);
            }
            return tag;
        }

        /// <summary>
        /// The first value of a tag, if it was set.
        /// </summary>
        public int? GetInt(int tagNo)
        {
            ESBTag tag;
            return tags.TryGetValue(tagNo, out tag) ? tag.Value : null;
        }

        private class ESBTag : IESBTag
        {
            public int? Value;

            public void SetInt(int value, int index)
            {
                Value = value;
            }
        }
    }

    public interface IUnPacker
    {
        bool IsEOF { get; }
        int RowCount { get; }
        int GetRowCount();
        void Next();
        int FindFieldIndex(string name);
        int GetInt(string name);
        string GetStr(string name);
        string GetStr(int index);
        char GetChar(string name);
    }

    /// <summary>
    /// The rows of an answer, read with a cursor; a field that the answer lacks reads as empty.
    /// </summary>
    public class UnPacker : IUnPacker
    {
        private readonly List<string> fields;
        private readonly List<object[]> rows;
        private int current;

        public UnPacker(List<string> fields, List<object[]> rows)
        {
            this.fields = fields;
            this.rows = rows;
        }

        public bool IsEOF { get { return current >= rows.Count; } }

        public int RowCount { get { return rows.Count; } }

        public int GetRowCount()
        {
            return rows.Count;
        }

        public void Next()
        {
            current++;
        }

        public int FindFieldIndex(string name)
        {
            return fields.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        }

        private object Value(int index)
        {
            return index < 0 || IsEOF ? null : rows[current][index];
        }

        public int GetInt(string name)
        {
            object value = Value(FindFieldIndex(name));
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public string GetStr(int index)
        {
            object value = Value(index);
            return value == null ? string.Empty : Convert.ToString(value);
        }

        public string GetStr(string name)
        {
            return GetStr(FindFieldIndex(name));
        }

        public char GetChar(string name)
        {
            string value = GetStr(name);
            return value.Length > 0 ? value[0] : '\0';
        }
    }

    public abstract class T2FuncBase : IT2Function, IDisposable
    {
        private ESBMessage sendESB;

        public object Owner { get; set; }
        public int TimeOut { get; set; } = 30000;
        public object CustomData { get; set; }
        public bool IsShowErrorLog { get; set; } = true;
        public string FlowId { get; set; }
        public string SubFlowId { get; set; }

        public int ReturnCode { get; set; }
        public string ErrorInfo { get; internal set; }
        public string ErrorPathInfo { get; internal set; }
        public IUnPacker RecvUnpacker { get; internal set; }

        public EventHandler<T2FunctionReplyEventArgs> FuncReply { get; set; }
        public EventHandler<T2FunctionExpiredEventArgs> FuncExpired { get; set; }
        public EventHandler Reply { get; set; }
        public EventHandler Expired { get; set; }

        public IESBMessage GetSendESB(IT2Context t2Context)
        {
            if (sendESB == null)
            {
                sendESB = new ESBMessage();
            }
            return sendESB;
        }

        /// <summary>
        /// The node that the call is addressed to: ESB tag 46 where it was set, else the given one.
        /// </summary>
        internal int GetTargetNode(int systemId)
        {
            int? node = sendESB == null ? null : sendESB.GetInt(46);
            return node ?? systemId;
        }

        public void Execute(IT2Context t2Context)
        {
            Execute(t2Context, null);
        }

        public void Execute(IT2Context t2Context, IT2FunctionPubInfo pubInfo)
        {
            ((T2Context)t2Context).Answer(this);
            if (ReturnCode != 0 && IsShowErrorLog)
            {
                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = 20;
                log.Provider = GetType().Name;
                log.Stage = "Execute";
                log.Content = "错误号：" + ReturnCode + " 错误信息：" + ErrorInfo;
                t2Context.LogContext.WriteLog(log);
            }
        }

        /// <summary>
        /// Answers on the thread pool and raises the reply, or the expiry when no answer came within
        /// TimeOut ms.
        /// </summary>
        public void AsynExecute(IT2Context t2Context, IT2FunctionPubInfo pubInfo)
        {
            Task work = Task.Run(() => Execute(t2Context, pubInfo));
            Task.WhenAny(work, Task.Delay(TimeOut)).ContinueWith(done =>
            {
                if (done.Result == work)
                {
                    if (FuncReply != null)
                    {
                        FuncReply(this, new T2FunctionReplyEventArgs());
                    }
                    else if (Reply != null)
                    {
                        Reply(this, EventArgs.Empty);
                    }
                }
                else if (FuncExpired != null)
                {
                    FuncExpired(this, new T2FunctionExpiredEventArgs());
                }
                else if (Expired != null)
                {
                    Expired(this, EventArgs.Empty);
                }
            });
        }

        public void Dispose()
        {
            RecvUnpacker = null;
        }
    }

    /// <summary>
    /// A call with its request fields.
    /// </summary>
    public abstract class T2FuncBase<TRequest> : T2FuncBase where TRequest : new()
    {
        public TRequest Request { get; } = new TRequest();
    }
}
