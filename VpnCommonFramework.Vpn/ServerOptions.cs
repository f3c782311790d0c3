/*
 * Partial server settings: each property is nullable and stays null until set.
 */
namespace VpnCommonFramework.Vpn
{
    public class ServerOptions
    {
        public string Cipher { get; set; }
        public ConnectionType? ConnectionType { get; set; }
        public int? Port { get; set; }
        public ProtocolType? ProtocolType { get; set; }
        public bool? Scramble { get; set; }
    }
}
