/*
 * Declares a sub-flow contract that is also disposable and exposes a read-only DataSyncParam.
 */
using JalviRel.Flow;
using JalviRel.Net.T2;
using System;
using JalviRel.Core;

namespace JalviRel.Module.Pub.Sys
{
    public interface ISubFlow_DataSyncBase : ISubFlow, IDisposable
    {
        DataSyncParam Param { get; }
    }
}
