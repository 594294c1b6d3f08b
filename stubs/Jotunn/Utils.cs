// Stand-in for Jotunn's attributes (network compatibility, configuration manager): only what Cartografo calls.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }

    public enum VersionStrictness { Minor = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

/// <summary>Tag on a ConfigDescription; IsAdminOnly entries follow the server (Jotunn's SynchronizationManager).</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
