/*
 * Keys of the Windows Filtering Platform that FFPSharp names: the three ALE layers per IP version
 * a filter is added to, and the condition fields its conditions compare (values from fwpmu.h).
 */
using System;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    internal static class WFPGuids
    {
        public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        public static readonly Guid FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4 = new Guid("af80470a-5596-4c13-9992-539e6fe57967");
        public static readonly Guid FWPM_LAYER_ALE_FLOW_ESTABLISHED_V6 = new Guid("7021d2b3-dfa4-406e-afeb-6afaf7e70efd");
        public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
        public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f");

        public static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new Guid("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
        public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        public static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
        public static readonly Guid FWPM_CONDITION_ALE_APP_ID = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");
        public static readonly Guid FWPM_CONDITION_ALE_USER_ID = new Guid("af043a0a-b34d-4f86-979c-c90371af6e66");

        /// <summary>
        /// Converts a managed Guid into the native GUID layout (Data1, Data2, Data3 little-endian,
        /// then the eight Data4 bytes in order).
        /// </summary>
        public static GUID ToGUID(Guid guid)
        {
            byte[] b = guid.ToByteArray();
            return new GUID
            {
                Data1 = BitConverter.ToUInt32(b, 0),
                Data2 = BitConverter.ToUInt16(b, 4),
                Data3 = BitConverter.ToUInt16(b, 6),
                Data4 = BitConverter.ToUInt64(b, 8)
            };
        }
    }
}
