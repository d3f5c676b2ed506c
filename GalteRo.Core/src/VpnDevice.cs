/*
 * Records that turn raw device fields and device-limit counts into display strings, passing text
 * through Localizer.Translate.
 */
using System;
using System.Linq;

namespace GalteRo.Core;

public sealed record VpnDevice(int Id, string Model, string Os, string OsVersion, long LastSeen, long FirstSeen, string Fingerprint)
{
    /// <summary>
    /// A blank Model falls back to Os, then to a label numbered by Id.
    /// </summary>
    public string DisplayName => Model.Trim().Length == 0 ? (Os.Length == 0 ? Localizer.Translate($"Устройство №{Id}") : Os) : Model.Trim();
    /// <summary>
    /// LastSeen above 10000000000 is read as milliseconds, so 1700000000000 becomes 1700000000
    /// seconds; zero or negative omits the activity part.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { Os, OsVersion }.Where(s => s.Length > 0)) + (LastSeen <= 0 ? "" : Localizer.Translate(" · Последняя активность: ") + DateTimeOffset.FromUnixTimeSeconds(LastSeen > 10000000000L ? LastSeen / 1000 : LastSeen).LocalDateTime.ToString("d MMM yyyy"));
    public string FingerprintText => Localizer.Translate("ID устройства: ") + (Fingerprint.Length == 0 ? "—" : Fingerprint);
}

public sealed record VpnDeviceStatus(bool Active, int Limit, int Registered, int Remaining)
{
    /// <summary>
    /// The occupancy form needs Active and a positive Limit; otherwise only Registered is shown.
    /// </summary>
    public string Summary => Active && Limit > 0 ? Localizer.Translate($"Занято {Registered} из {Limit} · свободно {Remaining}") : Localizer.Translate($"Зарегистрировано устройств: {Registered}");
}
