using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Engine;

public sealed class BrowserProxyInspectionTests
{
    [Fact]
    public void BrowsersThatGoAroundTheSystemProxyAreNamed()
    {
        var home = Directory.CreateTempSubdirectory("welvifen-home-").FullName;
        try
        {
            void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(home, path))!); File.WriteAllText(Path.Combine(home, path), text); }
            Write(".mozilla/firefox/a1.default/prefs.js", "user_pref(\"network.proxy.type\", 0);\n");
            Write(".mozilla/firefox/b2.work/prefs.js", "user_pref(\"network.proxy.http\", \"127.0.0.1\");\nuser_pref(\"network.proxy.http_port\", 8118);\n" +
                "user_pref(\"network.proxy.share_proxy_settings\", true);\nuser_pref(\"network.proxy.type\", 1);\n");
            Write(".mozilla/firefox/c3.plain/prefs.js", "user_pref(\"browser.startup.page\", 3);\n");
            Write(".config/google-chrome/Default/Preferences", """{"proxy":{"mode":"fixed_servers","server":"10.0.0.1:3128"}}""");
            Write(".config/chromium/Profile 1/Preferences", "{ damaged");
            var result = BrowserProxyInspection.Read(8118, home, default);
            Assert.Equal(["Firefox (профиль a1.default): прокси выключен, браузер идёт мимо VPN",
                "Chrome (профиль Default): указан другой прокси-сервер"], result.Findings);
            Assert.False(result.Complete);
        }
        finally { Directory.Delete(home, true); }
    }
}
