/*
 * Checks that under an English UI culture the localiser translates through its phrase table,
 * including device status summaries and subscription titles.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using GalteRo.Core;
using Xunit;

namespace GalteRo.Tests;

public class LocalizerTests
{
    /// <summary>The tests run under an English UI, before Localizer first reads the culture.</summary>
    [ModuleInitializer]
    internal static void EnglishUi() => CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");

    [Fact]
    public void EnglishUiTranslatesThroughThePhraseTable()
    {
        Assert.True(Localizer.English);
        Assert.Equal("Turn VPN on", Localizer.Translate("Включить VPN"));
        Assert.Equal("Used 2 of 5 · free 3", new VpnDeviceStatus(true, 5, 2, 3).Summary);
        // The title keeps only the text between the leading emoji and the " · " separator.
        Assert.Equal("Family", new VpnSubscription(1, "👥 Family · from Anna", true, null, null, true, false, true).Title);
        // A shared name that is empty after the emoji falls back to the default English title.
        Assert.Equal("VPN subscription", VpnSubscription.CleanSharedName("👥 "));
    }
}
