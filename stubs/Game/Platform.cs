// Stand-in for the game's platform layer (Splatform): user ids and the multiplayer privilege check.
using System;

namespace Splatform
{
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly string m_platform, m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public bool TryParseAsUInt64(out ulong value) => ulong.TryParse(m_userID, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public enum Privilege { Multiplayer }

    public readonly struct PrivilegeResult
    {
        private readonly bool granted;
        public PrivilegeResult(bool granted) => this.granted = granted;
        public bool IsGranted() => granted;
    }

    /// <summary>Answers privilege checks from the set the platform account holds.</summary>
    public sealed class PrivilegeProvider
    {
        public bool Multiplayer = true;
        public PrivilegeResult CheckPrivilege(Privilege privilege) => new(privilege == Privilege.Multiplayer && Multiplayer);
    }

    public sealed class DistributionPlatform { public PrivilegeProvider PrivilegeProvider { get; } = new(); }

    public static class PlatformManager { public static DistributionPlatform DistributionPlatform { get; set; } }
}
