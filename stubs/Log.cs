// Stand-in for the host's logging (JalviRel.Log): a log context that writes each log to standard
// output.
using System;
using JalviRel.Flow;

namespace JalviRel.Log
{
    public enum LogDest
    {
        TXT,
    }

    public interface ILogObject
    {
        int Level { get; set; }
        int Category { get; set; }
        string Provider { get; set; }
        string Stage { get; set; }
        IFlowContext FlowInfo { get; set; }
        string Content { get; set; }
    }

    public class LogObject : ILogObject
    {
        public int Level { get; set; }
        public int Category { get; set; }
        public string Provider { get; set; }
        public string Stage { get; set; }
        public IFlowContext FlowInfo { get; set; }
        public string Content { get; set; }
    }

    public static class LogFactory
    {
        public static ILogObject CreateNewLog(int kind)
        {
            return new LogObject();
        }
    }

    public interface ILogContext
    {
        void WriteLog(ILogObject log);
        void WriteLog(ILogObject log, LogDest dest);
    }

    public class LogContext : ILogContext
    {
        public void WriteLog(ILogObject log)
        {
            Console.WriteLine("[log " + log.Level + "] " + log.Provider + "." + log.Stage + ": " + log.Content);
        }

        public void WriteLog(ILogObject log, LogDest dest)
        {
            WriteLog(log);
        }
    }
}
