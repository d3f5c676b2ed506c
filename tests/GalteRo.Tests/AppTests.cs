/*
 * Tests three app-side helpers. The first is parsing and saving the selective routing list. The
 * second is the path and method check that decides which cloud requests may carry the session. The
 * third is the cleaning of server names for display.
 */
using GalteRo.App;
using Xunit;

namespace GalteRo.Tests;

public class AppTests
{
    [Fact]
    public void SelectiveModeExpandsChosenServicesAndOwnSites()
    {
        Assert.Equal("Telegram", SelectiveServices.Names[2]);
        // Clean drops the scheme, path, query and a leading "*." and lowercases each host. It
        // splits on commas, spaces and newlines and discards entries that are not host names, such
        // as "bad!host".
        Assert.Equal(new[] { "example.com", "news.example", "t.me" }, SelectiveServices.Clean("https://Example.com/path?q=1, *.news.example\nbad!host  T.ME"));

        // The test writes the real selective.json under AppStorage.Root. The file's previous text
        // is kept and put back in finally, and the .bak file is removed.
        var path = Path.Combine(AppStorage.Root, "selective.json");
        var saved = AppStorage.ReadText("selective.json");
        try
        {
            AppStorage.Ensure();
            File.Delete(path);
            Assert.Null(SelectiveSettings.ForService());
            // Services 0 and 2 plus two typed sites expand into service domains, the typed sites
            // and the "tg:" marker. youtube.com must still appear exactly once in the expanded
            // list.
            SelectiveSettings.Save(new SelectiveSettings.Data(true, [0, 2], "example.com youtube.com"));
            var list = SelectiveSettings.ForService()!;
            Assert.Contains("youtube.com", list);
            Assert.Contains("telegram.org", list);
            Assert.Contains("example.com", list);
            Assert.Contains("tg:", list);
            Assert.Single(list, "youtube.com");
            // Without service 2 the "tg:" marker disappears. With no services and no valid host,
            // ForService returns null, as it does when the file is missing.
            SelectiveSettings.Save(new SelectiveSettings.Data(true, [0], ""));
            Assert.DoesNotContain("tg:", SelectiveSettings.ForService()!);
            SelectiveSettings.Save(new SelectiveSettings.Data(true, [], "not!a!host"));
            Assert.Null(SelectiveSettings.ForService());
        }
        finally
        {
            if (saved == null) File.Delete(path);
            else AppStorage.WriteText("selective.json", saved);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public void CloudApiSendsTheSessionOnlyToCloudPaths()
    {
        // Allowed accepts only relative /api/cloud/ paths with the method each path expects. An
        // absolute URL, a fragment, an extra path segment, a GET on upload or a non-cloud path is
        // refused.
        Assert.True(NativeCloudApi.Allowed("/api/cloud/list?path=a", "GET"));
        Assert.True(NativeCloudApi.Allowed("/api/cloud/upload?path=a&name=b", "PUT"));
        Assert.True(NativeCloudApi.Allowed("/api/cloud/trash/purge", "POST"));
        Assert.False(NativeCloudApi.Allowed("/api/cloud/upload", "GET"));
        Assert.False(NativeCloudApi.Allowed("/api/cloud/list/x", "GET"));
        Assert.False(NativeCloudApi.Allowed("/api/account/login", "POST"));
        Assert.False(NativeCloudApi.Allowed("https://evil.example/api/cloud/info", "GET"));
        Assert.False(NativeCloudApi.Allowed("/api/cloud/info#x", "GET"));
    }

    [Fact]
    public void ServerNamesAreCleanedAndSecondEntryNodesHidden()
    {
        // Clean drops the leading emoji and trailing space and cuts the "-abc" tail after
        // Выделенное. It passes that word through L.T but leaves "Выделенное 2" exactly as
        // written.
        Assert.Equal("Германия", ServerPicker.Clean("🟢 Германия "));
        Assert.Equal("Германия " + L.T("Выделенное"), ServerPicker.Clean("🔴 Германия Выделенное-abc"));
        Assert.Equal(L.T("Выделенное · Hysteria"), ServerPicker.Clean("ВыделенноеHysteria"));
        Assert.Equal("Германия Выделенное 2", ServerPicker.Clean("Германия Выделенное 2"));
        Assert.True(ServerPicker.Hidden("Москва ЧЕРЕЗ Новосибирск"));
        Assert.False(ServerPicker.Hidden("Москва"));
    }
}
