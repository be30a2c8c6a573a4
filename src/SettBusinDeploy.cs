/*
 * Fetches the business systems deployed for a flow through one T2 request and turns each returned
 * row into a record holding a system kind, a name and a version. It keeps two views of the result:
 * the records in the order they arrived, and a sorted set of the distinct kinds used for
 * membership tests. Until UpdateData has run once, both views are empty and IsUpdated is false.
 * Each refresh clears IsUpdated first and sets it again at the end. Readers use Contains or
 * BusinInfoCollection against whatever the last refresh published.
 */
using System.Collections.Generic;

using JalviRel.Net.T2;
using JalviRel.SDK.Pub;

namespace JalviRel.Module.Pub.Sys
{
    [System.Obsolete("使用ISettNodeService的方法")]
    public class SettBusinDeploy
    {
        #region Class

        /// <summary>
        /// Records are ordered by Busin alone, so two records of the same kind compare as equal
        /// whatever their Name or Version. The internal setters mean only UpdateData fills them.
        /// </summary>
        public class SettBusinInfo : System.IComparable<SettBusinInfo>
        {
            public SettBusinSystem Busin { get; internal set; }

            public string Name { get; internal set; }

            public string Version { get; internal set; }

            public int CompareTo(SettBusinInfo other)
            {
                return Busin.CompareTo(other.Busin);
            }
        }
        #endregion

        /// <summary>
        /// Rows are kept in unpacker order and duplicates are kept. businSystemSet holds each kind
        /// once, sorted by the enum's ordering.
        /// </summary>
        private List<SettBusinInfo> businInfoList;
        private SortedSet<SettBusinSystem> businSystemSet;

        public bool IsUpdated { get; private set; }

        /// <summary>
        /// This returns the live list. Because UpdateData swaps in a new list instead of clearing
        /// this one, a caller holding an earlier reference keeps seeing the old rows.
        /// </summary>
        public IReadOnlyList<SettBusinInfo> BusinInfoCollection { get { return businInfoList; } }

        public SettBusinDeploy()
        {
            businInfoList = new List<SettBusinInfo>();
            businSystemSet = new SortedSet<SettBusinSystem>();
            IsUpdated = false;
        }

        /// <summary>
        /// Before the first UpdateData this is false for every kind, including Unknown.
        /// </summary>
        public bool Contains(SettBusinSystem settBusin)
        {
            return businSystemSet.Contains(settBusin);
        }

        /// <summary>
        /// Both collections are refilled anew under a lock on this instance and replace the old
        /// ones only at the end, so readers never see them change. If Execute or unpacking throws,
        /// the exception still reaches the caller, but IsUpdated is already true and the
        /// collections may be empty or partly filled.
        /// </summary>
        public void UpdateData(string flowId, IT2Context t2Context)
        {
            lock (this)
            {
                List<SettBusinInfo> infoList = new List<SettBusinInfo>();
                SortedSet<SettBusinSystem> systemSet = new SortedSet<SettBusinSystem>();
                try
                {
                    // While the query runs, IsUpdated reads false. The finally block sets it back
                    // to true whether the query succeeded, returned an error code or threw.
                    this.IsUpdated = false;

                    SettArg_SettBusinDeployQueryFunc req = new SettArg_SettBusinDeployQueryFunc();
                    req.Owner = flowId;
                    req.TimeOut = 60000;
                    // 通过外部传入的T2Context对象执行T2处理
                    req.Execute(t2Context);
                    // If ReturnCode is nonzero or the unpacker is null, no rows are read. Empty
                    // collections are then published with IsUpdated true, so IsUpdated cannot tell
                    // this apart from a deployment with no systems.
                    if (req.ReturnCode == 0)
                    {
                        IUnPacker unpacker = req.RecvUnpacker;
                        if (unpacker != null)
                        {
                            while (!unpacker.IsEOF)
                            {
                                // All three fields are read before Next advances the cursor.
                                // Calling Next earlier would pair these values with the following
                                // row.
                                char busin_flow = unpacker.GetChar("busin_flow");
                                var businsysName = unpacker.GetStr("businsys_name");
                                var versionNo = unpacker.GetStr("version_no");

                                unpacker.Next();

                                SettBusinInfo busInfo = new SettBusinInfo();
                                busInfo.Name = businsysName;
                                busInfo.Version = versionNo;

                                // 各类业务系统:'0'核心,'1'账务,'2'基金,'3'场内期权,'4'场外期权,'5'证券
                                if (busin_flow == '0')
                                {
                                    busInfo.Busin = SettBusinSystem.Main;
                                }
                                else if (busin_flow == '1')
                                {
                                    busInfo.Busin = SettBusinSystem.Acct;
                                }
                                else if (busin_flow == '2')
                                {
                                    busInfo.Busin = SettBusinSystem.Fund;
                                }
                                else if (busin_flow == '3')
                                {
                                    busInfo.Busin = SettBusinSystem.Opt;
                                }
                                else if (busin_flow == '4')
                                {
                                    busInfo.Busin = SettBusinSystem.Otc;
                                }
                                else if (busin_flow == '5')
                                {
                                    busInfo.Busin = SettBusinSystem.Secu;
                                }
                                else if (busin_flow == '6')
                                {
                                    // The code '6' is also recognised and maps to Ref.
                                    busInfo.Busin = SettBusinSystem.Ref;
                                }
                                else
                                {
                                    // Any other character, for example '9', becomes Unknown. That
                                    // record still enters both collections, so after such a row
                                    // Contains(SettBusinSystem.Unknown) is true.
                                    busInfo.Busin = SettBusinSystem.Unknown;
                                }

                                infoList.Add(busInfo);
                                // SortedSet ignores repeats. Two rows with '1' give two list
                                // entries but a single Acct in the set.
                                systemSet.Add(busInfo.Busin);
                            }
                        }
                    }
                }
                finally
                {
                    this.businInfoList = infoList;
                    this.businSystemSet = systemSet;
                    this.IsUpdated = true;
                }
            }
        }
    }
}
