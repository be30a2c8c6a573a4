// Stand-in for the host's node service (JalviRel.Node): the nodes, each with the business-property
// characters it serves, and the version of each deployed business.
using System.Collections.Generic;
using System.Linq;

namespace JalviRel.Node
{
    public enum SettBusinSystem
    {
        Settl,
        Strike,
        CLEANUP,
        VerCheck,
        VerApply,
        OptSettle,
        OverMarket,
    }

    public interface ISettNodeInfo
    {
        int NodeId { get; }
    }

    public interface ISettBusinDeployInfo
    {
        string Version { get; }
    }

    public interface ISettNodeService
    {
        IReadOnlyList<ISettNodeInfo> GetAllValidNodeList();
        IReadOnlyList<ISettNodeInfo> GetValidNodeListByBusi(string flowId, char flowKind, int batchNo, char businessProp);
        ISettBusinDeployInfo GetSettBusinDeploy(SettBusinSystem busin);
    }

    public class SettNodeInfo : ISettNodeInfo
    {
        public int NodeId { get; set; }

        /// <summary>
        /// The business-property characters that the node serves.
        /// </summary>
        public string BusinessProps { get; set; }
    }

    public class SettBusinDeployInfo : ISettBusinDeployInfo
    {
        public string Version { get; set; }
    }

    public class SettNodeService : ISettNodeService
    {
        public List<SettNodeInfo> Nodes { get; } = new List<SettNodeInfo>();

        public Dictionary<SettBusinSystem, SettBusinDeployInfo> Deploys { get; } = new Dictionary<SettBusinSystem, SettBusinDeployInfo>();

        public IReadOnlyList<ISettNodeInfo> GetAllValidNodeList()
        {
            return Nodes;
        }

        public IReadOnlyList<ISettNodeInfo> GetValidNodeListByBusi(string flowId, char flowKind, int batchNo, char businessProp)
        {
            return Nodes.Where(n => n.BusinessProps.IndexOf(businessProp) >= 0).ToList();
        }

        public ISettBusinDeployInfo GetSettBusinDeploy(SettBusinSystem busin)
        {
            SettBusinDeployInfo info;
            return Deploys.TryGetValue(busin, out info) ? info : null;
        }
    }
}
