/*
 * Wraps an application's location as a Uri so a filter can match by program. ToString shows only
 * the Uri's local path, not the full Uri.
 */
using System;

namespace VpnCommonFramework.Network.Filtering
{
    public class ApplicationFilterRule
    {
        private Uri _applicationUri;

        public ApplicationFilterRule(Uri applicationUri)
        {
            _applicationUri = applicationUri;
        }

        public override string ToString()
        {
            return _applicationUri.LocalPath;
        }

        public Uri ApplicationUri => _applicationUri;
    }
}
