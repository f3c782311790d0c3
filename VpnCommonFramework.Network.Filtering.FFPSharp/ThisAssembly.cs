#pragma warning disable 1591
#pragma warning disable 419
#pragma warning disable 1574

internal class ThisAssembly {

  public ThisAssembly() { }
  public class Git {
    /// <summary>
    /// IsDirty and IsDirtyString hold the same fact, one as a bool and one as text. The text form
    /// suits places that need a string constant.
    /// </summary>
    public const bool IsDirty = true;
    public const string IsDirtyString = "true";
    public const string Branch = "tags/v3.4.16^0";
    public const string Commit = "aceb6eb";
    public const string Sha = "aceb6eb340b67d3afafca9469f7a1c1a0a0f0b5e";
    public const string Commits = "0";
    public const string Tag = "v3.4.16";
    public const string BaseTag = "v3.4.16";
    /// <summary>
    /// BaseVersion and SemVer carry the same parts separately. SemVer adds a label, its
    /// dash-prefixed form and the source it came from.
    /// </summary>
    public class BaseVersion {
      public const string Major = "3";
      public const string Minor = "4";
      public const string Patch = "16";
      public BaseVersion() { }
    }

    public class SemVer {
      public const string Major = "3";
      public const string Minor = "4";
      public const string Patch = "16";
      public const string Label = "";
      public const string DashLabel = "";
      public const string Source = "Tag";
      public SemVer() { }
    }

    public Git() { }
  }
}

#pragma warning restore 1591
#pragma warning restore 419
#pragma warning restore 1574
