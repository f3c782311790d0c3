using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>Provides access to the current assembly information.</summary>
[CompilerGenerated, DebuggerNonUserCode]
internal class ThisAssembly
{
    /// <summary>Provides access to the current assembly GIT information.</summary>
    [CompilerGenerated, DebuggerNonUserCode]
    public class Git
    {
        public const bool IsDirty = false;
        public const string IsDirtyString = "false";
        public const string Branch = "tags/v3.4.16^0";
        public const string Commit = "aceb6eb";
        public const string Sha = "aceb6eb340b67d3afafca9469f7a1c1a0a0f0b5e";
        public const string Commits = "0";
        public const string Tag = "v3.4.16";
        public const string BaseTag = "v3.4.16";
        /// <summary>Provides access to the current assembly GIT version information.</summary>
        [CompilerGenerated, DebuggerNonUserCode]
        public class BaseVersion
        {
            public const string Major = "3";
            public const string Minor = "4";
            public const string Patch = "16";
        }
        /// <summary>Provides access to the current assembly GIT SemVer information.</summary>
        [CompilerGenerated, DebuggerNonUserCode]
        public class SemVer
        {
            public const string Major = "3";
            public const string Minor = "4";
            public const string Patch = "16";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
    }
}
