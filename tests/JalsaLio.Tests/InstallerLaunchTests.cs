using JalsaLio.Installer;

namespace JalsaLio.Tests;

public class InstallerLaunchTests
{
    [Fact]
    public void Placeholder() => Assert.Equal(InstallerLaunchAction.InteractiveInstall, InstallerEngine.ResolveLaunchAction([], ""));
}
