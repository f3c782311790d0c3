/*
 * Login state, with Authenticating as the step between the other two.
 */
namespace VpnSDK.Public.Enums
{
    public enum AuthenticationStatus
    {
        NotAuthenticated,
        Authenticating,
        Authenticated
    }
}
