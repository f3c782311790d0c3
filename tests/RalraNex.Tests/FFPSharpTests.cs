/*
 * These tests run against the live Windows Filtering Platform engine. Each test makes an FFPSharp
 * under its own name and adds filters through its Filters collection. It then checks the engine
 * filter ids recorded in each FFPFilter's internalFilterIdList from a separate engine session.
 * Deleting ids in that session and aborting only probes whether they exist, while committing
 * removes them behind FFPSharp's back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using VpnCommonFramework.Network.Filtering;
using VpnCommonFramework.Network.Filtering.FFPSharp;
using VpnCommonFramework.Network.Filtering.Filters.IPv4;
using Xunit;

namespace RalraNex.Tests
{
    public class FFPSharpTests
    {
        // Whether each engine filter id is present, seen from a session of its own: each is deleted
        // inside a transaction that is then aborted.
        static bool[] InEngine(params ulong[] ids) => DeleteFromEngine(false, ids);

        // Deletes each engine filter id in a session of its own, then commits or aborts; tells which were present.
        static bool[] DeleteFromEngine(bool commit, params ulong[] ids)
        {
            var session = new FWPM_SESSION0();
            IntPtr handle = IntPtr.Zero;
            // A status of 0 is success; any other code fails the test at this step, before any id
            // is touched.
            Assert.Equal(0u, WFPNativeMethods.FwpmEngineOpen0(null, 10u, IntPtr.Zero, ref session, ref handle));
            Assert.Equal(0u, WFPNativeMethods.FwpmTransactionBegin0(handle, 0));
            // ToArray runs the deletions now, inside the transaction; a lazy Select would only run
            // after the commit or abort below, against no open transaction.
            bool[] found = ids.Select(id => WFPNativeMethods.FwpmFilterDeleteById0(handle, id) == 0).ToArray();
            // Aborting undoes every deletion, so a probe leaves the engine as it was; committing
            // makes them stick.
            Assert.Equal(0u, commit ? WFPNativeMethods.FwpmTransactionCommit0(handle) : WFPNativeMethods.FwpmTransactionAbort0(handle));
            WFPNativeMethods.FwpmEngineClose0(handle);
            return found;
        }

        /// <summary>
        /// Reads the private _ffpManager field so a test can call AddFilter with several filters at
        /// once; renaming the field breaks this with a null reference.
        /// </summary>
        static FFPManager Manager(FFPSharp ffp) => (FFPManager)typeof(FFPSharp).GetField("_ffpManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ffp);

        [Fact]
        public void FFPSharp_AddsThreeEngineFiltersPerNetworkFilter_AndRemovesThem()
        {
            using var ffp = new FFPSharp("FFPSharpTests-Add");
            var dns = new IPv4DnsAllowFilter();
            // First throws if the machine has no loopback interface.
            dns.AddNetworkInterfaceCondition(NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback));
            var v4 = NetworkFilter.CreateWhitelistAddressFilter("127.0.0.1");
            var v6 = NetworkFilter.CreateBlacklistAddressFilter("::1");
            ffp.Filters.Add(dns);
            ffp.Filters.Add(v4);
            ffp.Filters.Add(v6);

            // The engine takes an address condition only on the layers of its own IP version.
            var engine = ffp.Filters._ffpFilters;
            // Engine filters follow the order in which the network filters were added.
            Assert.Equal(new[] { dns.FilterName, v4.FilterName, v6.FilterName }, engine.Select(f => f.Name));
            // The "::1" filter is the only one not on IPv4 layers.
            Assert.Equal(new[] { true, true, false }, engine.Select(f => f.isIPv4));
            Assert.Equal(FFPFilter.FilterAction.Allow, engine[1].Action);
            Assert.Equal(FFPFilter.FilterAction.Deny, engine[2].Action);
            // Each network filter maps to three distinct engine ids.
            Assert.All(engine, f => Assert.Equal(3, f.internalFilterIdList.Distinct().Count()));
            Assert.All(InEngine(engine.SelectMany(f => f.internalFilterIdList).ToArray()), Assert.True);

            var v4Ids = engine[1].internalFilterIdList.ToArray();
            Assert.True(ffp.Filters.Remove(v4));
            Assert.All(InEngine(v4Ids), Assert.False);
            // engine is the live list, so v4 is gone from it; this checks that the other filters'
            // ids survived the removal.
            Assert.All(InEngine(engine.SelectMany(f => f.internalFilterIdList).ToArray()), Assert.True);
            Assert.Equal(2, ffp.Filters.Count);
        }

        [Fact]
        public void AddFilter_LaterFilterFails_RollsBackWithoutKeepingIds()
        {
            using var ffp = new FFPSharp("FFPSharpTests-Rollback");
            var good = new FFPFilter("good", FFPFilter.FilterAction.Allow, 5);
            good.AddPortCondition(53);
            // An IPv6 filter given an IPv4 address condition, which the engine rejects, so the
            // second filter of the pair fails after the first went in.
            var bad = new FFPFilter("bad", FFPFilter.FilterAction.Deny, 2) { IPVersion = FFPFilter.FilterIPVersion.IPv6 };
            bad.AddIPv4DestinationCondition(IPAddress.Loopback, IPAddress.None);

            Assert.Throws<InvalidOperationException>(() => Manager(ffp).AddFilter(good, bad));
            // The rollback also empties the id list of the filter that had already been added.
            Assert.Empty(good.internalFilterIdList);
        }

        [Fact]
        public void Remove_FilterIdGoneFromEngine_FailsAndKeepsTheFilter()
        {
            using var ffp = new FFPSharp("FFPSharpTests-Gone");
            var loopback = new IPv4LoopbackAllowFilter();
            ffp.Filters.Add(loopback);
            var ids = ffp.Filters._ffpFilters[0].internalFilterIdList;
            // Commits the deletion of the filter's first engine id, so FFPSharp still lists an id
            // the engine no longer has.
            Assert.All(DeleteFromEngine(true, ids[0]), Assert.True);

            Assert.Throws<InvalidOperationException>(() => ffp.Filters.Remove(loopback));
            Assert.Single(ffp.Filters);
            // The failed removal left the filter's other ids in the engine.
            Assert.All(InEngine(ids.Skip(1).ToArray()), Assert.True);
            // The gone id is forgotten so that Dispose can clear the rest.
            ids.RemoveAt(0);
        }

        [Fact]
        public void Dispose_ClearsFiltersBeforeRemovingSublayerAndProvider()
        {
            // No using here, because the test disposes twice and the second call must not throw.
            var ffp = new FFPSharp("FFPSharpTests-Dispose");
            ffp.Filters.Add(new IPv4LoopbackAllowFilter());
            var ids = ffp.Filters._ffpFilters[0].internalFilterIdList.ToArray();

            // A filter left in the sublayer would make its removal fail and RemoveEngine throw.
            ffp.Dispose();
            Assert.Empty(ffp.Filters);
            Assert.All(InEngine(ids), Assert.False);
            ffp.Dispose();
        }

        [Fact]
        public void Conditions_MissingApplicationOr33rdConditionThrows()
        {
            using var ffp = new FFPSharp("FFPSharpTests-Conditions");
            var app = new NetworkFilter { FilterName = "app" };
            // The path of the runtime's core library is a file that surely exists, so this
            // application condition is accepted.
            app.AddApplicationCondition(typeof(object).Assembly.Location);
            ffp.Filters.Add(app);

            var missing = new NetworkFilter { FilterName = "missing" };
            // A fresh GUID name under the temp folder names no existing file.
            missing.AddApplicationCondition(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"));
            Assert.Equal("Application does not exist.", Assert.Throws<Exception>(() => ffp.Filters.Add(missing)).Message);

            var ports = new NetworkFilter { FilterName = "ports" };
            for (ushort port = 1; port <= 32; port++)
                ports.AddPortCondition(port);
            // Thirty-two port conditions are still accepted.
            ffp.Filters.Add(ports);
            ports.AddPortCondition(33);
            Assert.Equal("Condition maximum per filter has been reached.", Assert.Throws<Exception>(() => ffp.Filters.Add(ports)).Message);
            // Failed adds leave the collection unchanged: only app and ports are in it.
            Assert.Equal(2, ffp.Filters.Count);
        }
    }
}
