/*
 * Covers several small services. L10n formats with the chosen language's culture, makes stable
 * keys, and checks language support. Branding parses and loads brand files, and
 * StartupRegistration writes and removes the autostart entry. LinuxPlatform.FileGrantsNetAdmin
 * reads the net-admin file capability. Tests that set environment variables clear them again in
 * finally blocks.
 */
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Foundation;

public class FoundationTests
{
    [Fact]
    public void FormatUsesTheLanguageCulture()
    {
        L10n.Configure("ru");
        // The ru culture uses a comma as decimal separator, so 1.5 is written "1,5".
        Assert.Equal("Осталось 1,5 ГБ", L10n.Format("Осталось {0} ГБ", 1.5));
        Assert.Equal(L10n.Key("Подписка"), L10n.Key("Подписка"));
        // Keys are deterministic: the same text gives the same key, "Loc_" followed by 16
        // upper-case hex digits.
        Assert.Matches("^Loc_[0-9A-F]{16}$", L10n.Key("Подписка"));
    }

    [Fact]
    public void UnshippedLanguagesAreRejectedAndSystemFallsBack()
    {
        Assert.True(L10n.IsSupported("system"));
        Assert.False(L10n.IsSupported("xx"));
        L10n.Configure("system");
        // The test expects "system" to resolve to ru in the test environment.
        Assert.Equal("ru", L10n.Culture.Name);
    }

    [Fact]
    public void BrandFileReplacesTheIdentity()
    {
        var brand = Branding.Parse("""{"name":"Acme VPN","appId":"com.acme.vpn","accent":"#112233","reportUrl":"https://127.0.0.1:9/r"}""");
        Assert.Equal(("Acme VPN", "com.acme.vpn", "#112233", "https://127.0.0.1:9/r"), (brand.Name, brand.AppId, brand.Accent, brand.ReportUrl));
    }

    [Theory]
    [InlineData("""{"name":"","appId":"com.acme.vpn"}""")]
    [InlineData("""{"name":"Acme","appId":"Acme App"}""")]
    [InlineData("""{"name":"Acme","appId":"com.acme.vpn","accent":"red"}""")]
    [InlineData("""{"name":"Acme","appId":"com.acme.vpn","updateUrl":"http://127.0.0.1/feed"}""")]
    [InlineData("""{"name":"Acme","appId":"com.acme.vpn","logoPng":"AAAA"}""")]
    [InlineData("not json")]
    public void InvalidBrandFilesAreRefused(string json) => Assert.Throws<ProfileException>(() => Branding.Parse(json));

    [Fact]
    public void WithoutABrandFileTheBuiltInIdentityStays()
    {
        // The variable points at a fresh random path in the temp folder that does not exist, so
        // Load finds no brand file.
        Environment.SetEnvironmentVariable(Branding.FileVariable, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        try { Branding.Load(); }
        finally { Environment.SetEnvironmentVariable(Branding.FileVariable, null); }
        Assert.Equal((ProductIdentity.BuiltInAppId, "Welvifen"), (ProductIdentity.Current.AppId, ProductIdentity.Current.Name));
    }
}

public class StartupEntryTests
{
    [Fact]
    public void StartAtLoginWritesAndRemovesTheAutostartEntry()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        // Redirecting XDG_CONFIG_HOME places the autostart entry inside the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var entry = Path.Combine(config, "autostart", "welvifen.desktop");
            StartupRegistration.Set(true);
            // The Exec line quotes the running program's path and adds --startup.
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --startup", File.ReadAllText(entry));
            StartupRegistration.Set(false);
            Assert.False(File.Exists(entry));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); Directory.Delete(config, true); }
    }
}

public class TunAccessTests
{
    [Fact]
    public void TheCapabilityGrantedToTheEngineFileIsRead()
    {
        var engine = Path.GetTempFileName();
        try
        {
            Assert.False(LinuxPlatform.FileGrantsNetAdmin(engine));
            // setcap replaces the file's capability set, so the second call removes net_admin. The
            // false result afterwards shows the check looks for net_admin, not for any capability.
            LinuxPlatform.Run("setcap", ["cap_net_admin+ep", engine]);
            Assert.True(LinuxPlatform.FileGrantsNetAdmin(engine));
            LinuxPlatform.Run("setcap", ["cap_net_raw+ep", engine]);
            Assert.False(LinuxPlatform.FileGrantsNetAdmin(engine));
        }
        finally { File.Delete(engine); }
    }
}
