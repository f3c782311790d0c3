/*
 * Carries the outcome of a server list request: country, city and server lists, or the exception
 * that stopped it.
 */
using System;
using System.Collections.Generic;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ServerListResponseEventArgs : EventArgs
    {
        private List<Country> _countries;
        private List<City> _cities;
        private List<Server> _servers;
        private Exception _exception;

        /// <summary>
        /// Both constructors start with empty lists, so handlers can enumerate them without null
        /// checks unless a setter later assigns null.
        /// </summary>
        public ServerListResponseEventArgs()
        {
            _exception = null;
            _countries = new List<Country>();
            _cities = new List<City>();
            _servers = new List<Server>();
        }

        public ServerListResponseEventArgs(Exception Exception)
        {
            _exception = Exception;
            _countries = new List<Country>();
            _cities = new List<City>();
            _servers = new List<Server>();
        }

        /// <summary>
        /// Exception has no setter, so only the constructor decides it.
        /// </summary>
        public Exception Exception { get => _exception; }
        public List<Country> Countries { get => _countries; set => _countries = value; }
        public List<City> Cities { get => _cities; set => _cities = value; }
        public List<Server> Servers { get => _servers; set => _servers = value; }
    }
}
