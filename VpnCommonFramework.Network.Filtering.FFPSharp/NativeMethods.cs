/*
 * P/Invoke declarations for the Windows Filtering Platform user-mode API (fwpuclnt.dll) and the IP
 * helper API (iphlpapi.dll), and NativeManager, which holds one engine session with the provider
 * and sublayer an FFPManager installs under its two keys.
 */
using System;
using System.Runtime.InteropServices;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    internal static class WFPNativeMethods
    {
        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmEngineOpen0([MarshalAs(UnmanagedType.LPWStr)] string serverName, uint authnService, IntPtr authIdentity, ref FWPM_SESSION0 session, ref IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmEngineClose0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FWPM_PROVIDER0 provider, IntPtr sd);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, ref GUID key);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref GUID key);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, ref ulong id);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

        /// <summary>
        /// The engine allocates the FWP_BYTE_BLOB and returns its address through appId.
        /// </summary>
        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmGetAppIdFromFileName0([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref IntPtr appId);

        [DllImport("fwpuclnt.dll")]
        public static extern void FwpmFreeMemory0(ref IntPtr p);
    }

    internal static class NetNativeMethods
    {
        [DllImport("iphlpapi.dll")]
        public static extern uint ConvertInterfaceIndexToLuid(uint InterfaceIndex, ref NET_LUID InterfaceLuid);

        /// <summary>
        /// Returns a MIB_IF_TABLE2 allocated by the API; FreeMibTable releases it.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        public static extern uint GetIfTable2(ref IntPtr Table);

        [DllImport("iphlpapi.dll")]
        public static extern void FreeMibTable(IntPtr Memory);
    }

    /// <summary>
    /// The native state of one FFPManager: its engine session and handle, and the provider and
    /// sublayer it installs under keys made once per manager.
    /// </summary>
    internal class NativeManager
    {
        public FWPM_SESSION0 m_engineSession;
        public IntPtr m_hEngineHandle = IntPtr.Zero;
        public FWPM_PROVIDER0 m_provider;
        public FWPM_SUBLAYER0 m_sublayer;
        public GUID m_gProviderKey = WFPGuids.ToGUID(Guid.NewGuid());
        public GUID m_gSublayerKey = WFPGuids.ToGUID(Guid.NewGuid());
    }
}
