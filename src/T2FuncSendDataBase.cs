/*
 * Abstract base for objects that supply a T2 function to send, capturing the sub-flow's pub info
 * at construction for subclasses building that function.
 */
using System;
using JalviRel.Net.T2;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys
{
    public abstract class T2FuncSendDataBase : IT2FuncSendData, IDisposable
    {
        #region Properties

        public IT2FunctionPubInfo PubInfo
        {
            get;
            private set;
        }
        #endregion

        #region Constructors

        protected T2FuncSendDataBase(ISubFlow subFlow)
        {
            this.PubInfo = subFlow.FlowContext.PubInfo;
        }

        ~T2FuncSendDataBase()
        {
            Dispose(false);
        }
        #endregion

        #region Methods

        public abstract IT2Function GetFuncToSend(IT2FuncSendDataContext sendDataContext);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releasing only drops the pub info reference; both the Dispose and the finalizer paths do
        /// this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.PubInfo = null;
        }
        #endregion
    }
}
