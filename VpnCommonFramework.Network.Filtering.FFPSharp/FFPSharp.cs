/*
 * Public entry point that opens an FFPManager, installs its provider and sublayer, and exposes a
 * FilterCollection bound to that manager. The engine name falls back to the entry assembly's name
 * and then to a fixed string. Dispose clears the filters before removing the engine and closing
 * the session, and it does so under a lock, so only the first Dispose does the work.
 */
using System;

namespace VpnCommonFramework.Network.Filtering.FFPSharp
{
    /// <summary>
    /// Initializes the Windows Filtering Engine with specified custom or automatic generated filters.
    /// </summary>
    public class FFPSharp : IDisposable
    {
        FFPManager _ffpManager;
        object _operationalLock;
        /// <summary>
        /// This is the same value as FFPManager's default InstallEngine weight.
        /// </summary>
        const int FFP_ENGINE_SUBLAYER_WEIGHT = 2048;

        /// <summary>
        /// Contains the collection of FFPSharp filters. Add or remove as needed.
        /// </summary>
        public FilterCollection Filters { get; private set; }

        /// <summary>
        /// Initializes the Windows firewall filtering engine.
        /// </summary>
        /// <param name="engineName">Name of the custom engine (useful when using multiple instances of FFPSharp in your program). If null, the entry assembly name is used.</param>
        /// <exception cref="InvalidOperationException">Cannot initilize the filtering engine.</exception>
        public FFPSharp(string engineName = null)
        {
            if (engineName == null)
            {
                try
                {
                    // GetEntryAssembly can return null, and the resulting exception falls through
                    // to the catch below.
                    engineName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
                }
                catch (Exception)
                {
                    engineName = "TheGreatWallOfVPN";
                }
            }

            _operationalLock = new object();
            _ffpManager = new FFPManager(engineName);

            // A false result from the commit closes the session and is reported as an
            // InvalidOperationException, and Filters is never set.
            if (!_ffpManager.InstallEngine(FFP_ENGINE_SUBLAYER_WEIGHT))
            {
                _ffpManager.Dispose();
                throw new InvalidOperationException("Unable to initialize filtering engine.");
            }
            
            Filters = new FilterCollection(_ffpManager);
        }

        public void Dispose()
        {
            lock (_operationalLock)
            {
                if (_ffpManager != null)
                {
                    // The filters are cleared first so their ids are deleted before the sublayer
                    // they sit in.
                    Filters.Clear();
                    _ffpManager.RemoveEngine();
                    _ffpManager.Dispose();
                    // Nulling the manager makes any later Dispose call skip all of this.
                    _ffpManager = null;
                }
            }
        }
    }
}
