// Stand-in for the service's environment (Google.Play.Games.Service.BattlestarEnvironment.API) and
// release channels (Google.Play.Games.ReleaseInfo): built from the host's values.
using System.Drawing;
using Google.Play.Games.ReleaseInfo;

namespace Google.Play.Games.ReleaseInfo
{
    public enum OmahaChannel
    {
        Stable,
        Beta,
        Dev,
        Canary
    }
}

namespace Google.Play.Games.Service.BattlestarEnvironment.API
{
    public sealed record BattlestarInstallerParams(bool TermsOfServiceAgreement);

    public interface IBattlestarEnvironment
    {
        string ProductName { get; }
        string LocalAppDataDir { get; }
        string ServiceExeDir { get; }
        Icon? AppIcon { get; }
        OmahaChannel OmahaChannel { get; }
        BattlestarInstallerParams? BattlestarInstallerParams { get; }
        bool IsDev { get; }
        string VersionCode { get; }
        string VersionType { get; }
    }

    public sealed record BattlestarEnvironment(
        string ProductName,
        string LocalAppDataDir,
        string ServiceExeDir,
        OmahaChannel OmahaChannel,
        BattlestarInstallerParams? BattlestarInstallerParams,
        bool IsDev,
        string VersionCode,
        string VersionType,
        Icon? AppIcon = null) : IBattlestarEnvironment;
}
