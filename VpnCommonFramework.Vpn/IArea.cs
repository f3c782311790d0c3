using System.Collections.Generic;

namespace VpnCommonFramework.Vpn
{
    /// <summary>
    /// A network, continent, country, city or ping region that holds servers.
    /// </summary>
    public interface IArea<T> where T : IArea<T>
    {
        List<Server> Servers { get; }
    }
}
