using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalteRo;

namespace GalteRo
{
	public static class Localizer
	{
		private static readonly string[] RuLike = { "ru","uk","be","kk","hy","uz","ky","tg","az","ka","tt","ba" };
		private static readonly Regex Cyr = new(@"[А-Яа-яЁё]", RegexOptions.Compiled);
		private static readonly ConcurrentDictionary<string,string> Done = new();
		private static readonly object Gate = new();
		private static Dictionary<string,string>? _table; private static Regex? _rx; private static bool? _english;

		/// <summary>
		/// Evaluated once; Load sets it to false when the phrase table is missing or unreadable, so
		/// later calls skip translation entirely.
		/// </summary>
		public static bool English => _english ??= !RuLike.Contains(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

		/// <summary>Переводит русский текст на лету; для русской локали и для уже английского — без изменений.</summary>
		public static string Translate(string s)
		{
			// Returns the input unchanged for Russian-like UI languages, for null or empty input,
			// and for text with no Cyrillic letter; null becomes an empty string.
			if (string.IsNullOrEmpty(s) || !English || !Cyr.IsMatch(s)) return s ?? "";
			if (Done.TryGetValue(s, out var d)) return d;
			if (!Load()) return s;
			var r = _rx!.Replace(s, m => _table!.TryGetValue(m.Value, out var en) ? en : m.Value);
			// The cache stops growing at 5000 entries; later strings are translated on every call
			// but never stored.
			if (Done.Count < 5000) Done[s] = r;
			return r;
		}

		private static bool Load()
		{
			// Double-checked locking: the table is built at most once, and _rx is assigned last so
			// a non-null _rx means _table is ready.
			if (_rx != null) return true;
			lock (Gate)
			{
				if (_rx != null) return true;
				try
				{
					using var st = typeof(Localizer).Assembly.GetManifestResourceStream("GalteRo.i18n-en.json");
					if (st == null) { _english = false; return false; }
					var t = JsonSerializer.Deserialize<Dictionary<string,string>>(st) ?? new();
					var pat = new System.Text.StringBuilder();
					// Длинные фразы — вперёд, чтобы короткие не «съели» их части.
					// Ограничение по границам слова (только для кириллицы: слово целиком) —
					// фраза «— бесплатно» не поглощает суффикс из «подарённая — ».
					foreach (var key in t.Keys.OrderByDescending(k => k.Length))
					{
						if (pat.Length > 0) pat.Append('|');
						// The lookbehind and lookahead are added only where the key starts or ends
						// with a Cyrillic letter, so punctuation-edged keys still match inside
						// text.
						if (Cyr.IsMatch(key[..1])) pat.Append(@"(?<![А-Яа-яЁё])");
						pat.Append(Regex.Escape(key));
						if (Cyr.IsMatch(key[^1..])) pat.Append(@"(?![А-Яа-яЁё])");
					}
					_table = t;
					_rx = new Regex(pat.ToString(), RegexOptions.CultureInvariant);
					return true;
				}
				catch { _english = false; return false; }
			}
		}
	}
}

namespace GalteRo.Core
{
    /// <summary>One subscription/connection of the account.</summary>
    public sealed record VpnSubscription(
        int Id,
        string Email,
        bool Active,
        long? ExpiresAt,
        int? CountriesCount,
        bool HasConnectionLink,
        bool? IsRouter,
        bool? Shared = null,
        string? SharedBy = null)
    {
        /// <summary>Eligible for one-click desktop connection: active, has link, not a router.</summary>
        public bool IsDesktopEligible => Active && HasConnectionLink && !(IsRouter ?? false);

        /// <summary>Display title: own subscription as-is, shared — without the 👥 marker.</summary>
        public string Title => Shared == true ? CleanSharedName(Email) : Email;

        /// <summary>"👥 Family" → "Family"; no name → neutral placeholder.</summary>
        public static string CleanSharedName(string email)
        {
            var t = Regex.Replace(email ?? "", @"^👥\s*", "");
            // The pattern itself is passed through Translate, so in English mode the " · от …"
            // suffix is matched in its translated form.
            t = Regex.Replace(t, Localizer.Translate(@"\s·\sот\s.*$"), "").Trim();
            // An empty result after stripping falls back to a generic, localized title.
            return t.Length > 0 ? t : Localizer.Translate("VPN-подписка");
        }
    }

    public sealed record VpnUser(string Name);

    public sealed record VpnOverview(bool Ok, VpnUser User, List<VpnSubscription> Subscriptions, MaxInfo? Max = null);

    public sealed record MaxInfo(bool Active, long Until);

}
