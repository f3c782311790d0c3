/*
 * Fluent builder contract: setters return T for chaining, and IsValid reports readiness.
 */
namespace VpnCommonFramework.Vpn
{
    public interface IVpnConfigurationBuilder<T>
    {
        T SetCredentials(VpnUser vpnUser);
        T SetServer(Server server);
        bool IsValid();
    }
}
