/*
 * Owns a WFP engine session and registers a provider and sublayer under names derived from one
 * engine name. AddFilter adds each filter once to each of three ALE layers for its IP version
 * inside one transaction and records the returned ids. RemoveFilter deletes those ids in another
 * transaction. A ManualResetEventSlim admits one transaction at a time, and a failed begin, add,
 * delete or commit aborts and retries recursively up to a fixed count. The constructor opens the
 * session, InstallEngine must run before filters are added, and FFPSharp clears its filters before
 * calling RemoveEngine.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Contains the FFPSharp FFP manager class.
/// </summary>
namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    /// <summary>
    /// Represents the FFPManager class used to add or remove filters from the Windows filtering engine.
    /// </summary>
    internal class FFPManager : IDisposable
    {
        /// <summary>
        /// Base name of the engine.
        /// </summary>
        string _engineName;
        bool Disposed = false;

        /// <summary>
        /// Native managers for core FFP functionality.
        /// </summary>
        readonly NativeManager _nativeManager = new NativeManager();
        /// <summary>
        /// Starts signaled. Reset marks a transaction in progress, and Set lets the next caller
        /// through.
        /// </summary>
        readonly ManualResetEventSlim _transactionMres = new ManualResetEventSlim(true);

        /// <summary>
        /// Max transaction attempt count before giving up.
        /// </summary>
        const short MAX_TRANSACTION_RETRY_COUNT = 5;

        /// <summary>
        /// See System.IDisposable.Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// See System.IDisposable.Dispose.
        /// </summary>
        /// <param name="Disposing">Whether to dispose the class.</param>
        public void Dispose(bool Disposing)
        {
            if (Disposed == true)
            {
                return;
            }
            if (_nativeManager.m_hEngineHandle != IntPtr.Zero)
            {
                // Closing the handle ends the session, and zeroing it keeps the stale value from
                // being used again.
                WFPNativeMethods.FwpmEngineClose0(_nativeManager.m_hEngineHandle);
                _nativeManager.m_hEngineHandle = IntPtr.Zero;
            }
            Disposed = true;
        }

        /// <summary>
        /// Destructor that automatically calls Dispose(false).
        /// </summary>
        ~FFPManager()
        {
            // This runs when Dispose was never called, so the engine handle is still closed at
            // collection time.
            Dispose(false);
        }

        public FFPManager(string engineName)
        {
            _engineName = engineName;

            // The flags and name must be set before FwpmEngineOpen0 reads the session struct.
            // SessionName depends on _engineName, which is assigned just above.
            _nativeManager.m_engineSession.flags = 1u;
            _nativeManager.m_engineSession.displayData.name = SessionName;

            // The null server name selects the local machine, and the engine handle comes back
            // through the last argument.
            uint result = WFPNativeMethods.FwpmEngineOpen0(null, 10u, IntPtr.Zero, ref _nativeManager.m_engineSession, ref _nativeManager.m_hEngineHandle);
            
            if (result != 0)
                throw new Exception("Firewall engine failed to open.");
        }
        

        /// <summary>
        /// Use to uniquely identify an FFPSharp engine's provider.
        /// </summary>
        public string ProviderName => _engineName + "-Provider";
        
        /// <summary>
        /// Use to uniquely identify an FFPSharp engine's session.
        /// </summary>
        public string SessionName => _engineName + "-Session";
        
        /// <summary>
        /// Use to uniquely identify an FFPSharp engine's filters.
        /// </summary>
        public string SublayerName => _engineName + "-Sublayer";

        /// <summary>
        /// Adds a list of FFPFilter objects to the filtering engine.
        /// </summary>
        /// <param name="filters">List of FFP filters.</param>
        /// <returns>True if all items are added to the engine.</returns>
        public bool AddFilter(params FFPFilter[] filters)
        {
            // Starts the retry chain at attempt 0.
            return AddFilter(filters, 0);
        }

        private bool AddFilter(FFPFilter[] filters, int attemptCount)
        {
            if (attemptCount > MAX_TRANSACTION_RETRY_COUNT)
                throw new InvalidOperationException("Unable to perform RemoveFilter transaction.");

            // Null or empty input returns true without touching the engine or the event.
            if (filters == null || filters.Length == 0)
                return true;

            // Only one operational transaction can be processed at a time; otherwise, the transaction object will abort.
            // The lock makes Wait and Reset one step, so two callers cannot both pass the open gate.
            lock (_transactionMres)
            {
                _transactionMres.Wait();
                // Reset closes the gate for the whole transaction. Every exit path below must call
                // Set, or later callers block.
                _transactionMres.Reset();
            }

            // A failed begin aborts, reopens the gate and retries with the attempt count raised by
            // one.
            if (WFPNativeMethods.FwpmTransactionBegin0(_nativeManager.m_hEngineHandle, 0) != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                _transactionMres.Set();
                return AddFilter(filters, attemptCount + 1);
            }

            foreach (var filter in filters)
            {
                if (filter != null)
                {
                    // Each filter is added three times, once per ALE layer of its IP version:
                    // connect authorization, flow established and receive-accept authorization.
                    var guid_layer_auth_connect = WFPGuids.ToGUID(filter.isIPv4 ? WFPGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V4 : WFPGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V6);
                    var guid_layer_flow_established = WFPGuids.ToGUID(filter.isIPv4 ? WFPGuids.FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4 : WFPGuids.FWPM_LAYER_ALE_FLOW_ESTABLISHED_V6);
                    var guid_layer_auth_recv_accept = WFPGuids.ToGUID(filter.isIPv4 ? WFPGuids.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 : WFPGuids.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6);
                    List<GUID> targetGuids = new List<GUID> { guid_layer_auth_connect, guid_layer_flow_established, guid_layer_auth_recv_accept};

                    foreach (var guid in targetGuids)
                    {
                        // The same native struct is reused for every layer. Only layerKey changes
                        // between adds, along with the key refreshed after each add.
                        filter.Filter.m_filter.layerKey = guid;

                        // providerKey is allocated once and then kept across layers and retries.
                        // NativeFilter.Dispose frees it.
                        if (filter.Filter.m_filter.providerKey == IntPtr.Zero)
                            filter.Filter.m_filter.providerKey = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(GUID)));

                        // The provider GUID is marshaled into that block on every pass, and
                        // subLayerKey is set on the next line. Together they place the filter
                        // under this engine's provider and sublayer.
                        Marshal.StructureToPtr(_nativeManager.m_gProviderKey, filter.Filter.m_filter.providerKey, true);
                        filter.Filter.m_filter.subLayerKey = _nativeManager.m_gSublayerKey;

                        UInt64 filterId = 0;
                        // A copy is passed by ref to FwpmFilterAdd0, so the call cannot change the
                        // stored struct.
                        FWPM_FILTER0 nativeFilter = filter.GetNativeFilter();

                        // Any add failure aborts the whole transaction, which rolls back every
                        // filter and layer added earlier in this call, so their ids are dropped too.
                        // The retry then starts again from the first filter.
                        if (WFPNativeMethods.FwpmFilterAdd0(_nativeManager.m_hEngineHandle, ref nativeFilter, IntPtr.Zero, ref filterId) != 0)
                        {
                            WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                            Array.ForEach(filters, f => f?.internalFilterIdList.Clear());
                            _transactionMres.Set();
                            return AddFilter(filters, attemptCount + 1);
                        }

                        // Ids are recorded as each add succeeds, before the commit, and
                        // RemoveFilter later deletes by these ids.
                        filter.internalFilterIdList.Add(filterId);
                        // A fresh key is generated before the next layer's add, so each of the
                        // three copies goes in under its own key.
                        filter.UpdateGUID();
                    }
                }
            }

            // A failed commit aborts, drops the rolled-back ids and retries the full set of filters.
            if (WFPNativeMethods.FwpmTransactionCommit0(_nativeManager.m_hEngineHandle) != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                Array.ForEach(filters, f => f?.internalFilterIdList.Clear());
                _transactionMres.Set();
                return AddFilter(filters, attemptCount + 1);
            }
            _transactionMres.Set();
            return true;
        }

        /// <summary>
        /// Installs core FFPSharp filters on Windows' filtering engine.
        /// </summary>
        /// <returns>True if engine successfully installed.</returns>
        public bool InstallEngine()
        {
            // The default 2048 matches the weight that FFPSharp passes.
            return InstallEngine(2048);
        }

        /// <summary>
        /// Installs core FFPSharp filters on Windows' filtering engine.
        /// </summary>
        /// <param name="sublayerWeight">The sublayer weight to assign to all FFPSharp filters.</param>
        /// <returns>True if engine successfully installed.</returns>
        public bool InstallEngine(ushort sublayerWeight)
        {
            // New provider and sublayer structs are built on each call. The sublayer weight ranks
            // this sublayer against other sublayers.
            _nativeManager.m_provider = new FWPM_PROVIDER0();
            _nativeManager.m_sublayer = new FWPM_SUBLAYER0
            {
                weight = sublayerWeight
            };
            
            _nativeManager.m_sublayer.displayData.name = SublayerName;
            _nativeManager.m_provider.displayData.name = ProviderName;
            
            // Unlike AddFilter, a begin failure here throws rather than retrying.
            uint result = WFPNativeMethods.FwpmTransactionBegin0(_nativeManager.m_hEngineHandle, 0);

            if (result != 0)
            {
                throw new Exception($"Unable to install WFP engine. {result}");
            }


            // These keys live in the native manager and are shared with AddFilter and
            // RemoveEngine. That shared use is what ties filters to this provider and sublayer.
            _nativeManager.m_provider.providerKey = _nativeManager.m_gProviderKey;
            _nativeManager.m_sublayer.subLayerKey = _nativeManager.m_gSublayerKey;
            
            result = WFPNativeMethods.FwpmProviderAdd0(_nativeManager.m_hEngineHandle, ref _nativeManager.m_provider, IntPtr.Zero);

            // Besides 0, the code 2150760457 is also accepted, and any other result aborts the
            // transaction and throws.
            if (result != 0 && result != 2150760457u)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                throw new Exception($"Unable to add provider. {result}");
            }

            // The sublayer is added after the provider in the same transaction and accepts the
            // same two codes.
            result = WFPNativeMethods.FwpmSubLayerAdd0(_nativeManager.m_hEngineHandle, ref _nativeManager.m_sublayer, IntPtr.Zero);

            if (result != 0 && result != 2150760457u)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                throw new Exception($"Unable to add sublayer. {result}");
            }

            result = WFPNativeMethods.FwpmTransactionCommit0(_nativeManager.m_hEngineHandle);

            // Only the commit result decides the return value.
            return result == 0;
        }

        /// <summary>
        /// Removes all FFPSharp core engine filters from Windows' filtering engine.
        /// </summary>
        /// <returns>True if engine successfully removed, false if failure. See Exception for detailed error.</returns>
        public bool RemoveEngine()
        {
            uint result = WFPNativeMethods.FwpmTransactionBegin0(_nativeManager.m_hEngineHandle, 0);

            if (result != 0)
            {
                throw new Exception($"Unable to remove WFP engine. {result}");
            }

            // Deletion runs in the reverse order of installation: sublayer first, then provider.
            // A failed delete aborts the transaction and throws.
            result = WFPNativeMethods.FwpmSubLayerDeleteByKey0(_nativeManager.m_hEngineHandle, ref _nativeManager.m_gSublayerKey);

            if (result != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                throw new Exception($"Unable to remove sublayer. {result}");
            }

            result = WFPNativeMethods.FwpmProviderDeleteByKey0(_nativeManager.m_hEngineHandle, ref _nativeManager.m_gProviderKey);

            if (result != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                throw new Exception($"Unable to remove provider. {result}");
            }

            result = WFPNativeMethods.FwpmTransactionCommit0(_nativeManager.m_hEngineHandle);

            // Only the commit result decides the return value; the delete failures above throw
            // instead.
            return result == 0;
        }

        /// <summary>
        /// Removes an FFPFilter list from the filtering engine.
        /// </summary>
        /// <param name="filters">List of FFP filters.</param>
        /// <returns>True if all items are removed from the engine.</returns>
        public bool RemoveFilter(params FFPFilter[] filters)
        {
            // Starts the retry chain at attempt 0.
            return RemoveFilter(filters, 0);
        }

        private bool RemoveFilter(FFPFilter[] filters, int attemptCount)
        {
            if (attemptCount > MAX_TRANSACTION_RETRY_COUNT)
                throw new InvalidOperationException("Unable to perform RemoveFilter transaction.");

            // Null or empty input returns true without touching the engine or the event.
            if (filters == null || filters.Length == 0)
                return true;

            uint result = 0;

            // Unlike AddFilter, this wait is bounded to 15 seconds, after which the method goes
            // on. The lock makes Wait and Reset one step, as in AddFilter.
            lock (_transactionMres)
            {
                _transactionMres.Wait(TimeSpan.FromSeconds(15));
                _transactionMres.Reset();
            }

            result = WFPNativeMethods.FwpmTransactionBegin0(_nativeManager.m_hEngineHandle, 0);

            // A failed begin aborts, reopens the gate and retries with the attempt count raised by
            // one.
            if (result != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                _transactionMres.Set();
                return RemoveFilter(filters, attemptCount + 1);
            }
            foreach (var filterEntry in filters)
            {
                if (filterEntry != null)
                {
                    // Every id that AddFilter recorded is deleted, three per filter for each
                    // successful add. A failed delete aborts and retries, like a failed add.
                    foreach (var entry in filterEntry.internalFilterIdList)
                    {
                        result = WFPNativeMethods.FwpmFilterDeleteById0(_nativeManager.m_hEngineHandle, entry);

                        if (result != 0)
                        {
                            WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                            _transactionMres.Set();
                            return RemoveFilter(filters, attemptCount + 1);
                        }
                    }
                }
            }

            result = WFPNativeMethods.FwpmTransactionCommit0(_nativeManager.m_hEngineHandle);

            // A failed commit aborts and retries deleting the same ids.
            if (result != 0)
            {
                WFPNativeMethods.FwpmTransactionAbort0(_nativeManager.m_hEngineHandle);
                _transactionMres.Set();
                return RemoveFilter(filters, attemptCount + 1);
            }

            // The gate is reopened once the commit has succeeded, so no other transaction can
            // begin before a failed one is aborted.
            _transactionMres.Set();
            return result == 0;
        }
    }
}
