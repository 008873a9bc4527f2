/*
 * Loads the embedded skin images and the layout and text JSON, then WinterTheme overwrites many of
 * those entries with fixed rectangles and strings. R looks up rectangles and T or Notes look up
 * text, choosing Hungarian or English on each call from Texts.CurrentLanguage. UiState holds one
 * control's text, enabled, visible and value fields, and calls a callback whenever one of them
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Patcher.Source_files;

namespace Patcher.Controls
{
    internal sealed class HarborTheme : IDisposable
    {
        /// <summary>
        /// Every rectangle WinterTheme assigns fits inside this size; for example, close ends at x
        /// 1594+34=1628 and eta ends at y 876+21=897.
        /// </summary>
        public const int DesignWidth = 1672;
        public const int DesignHeight = 941;

        public readonly Bitmap Background, Logo, HungarianFlag, EnglishFlag;
        public readonly Dictionary<string, int[]> Layout;
        private readonly Dictionary<string, object> hu, en;

        public bool English { get { return Texts.CurrentLanguage == PatcherLanguage.English; } }

        public HarborTheme()
        {
            // Both JSON tables must be deserialized before WinterTheme.Apply, because Apply
            // overwrites their entries.
            Background = LoadBitmap("harbor_skin.png");
            Logo = LoadBitmap("logo.png");
            HungarianFlag = LoadBitmap("flag_hu.png");
            EnglishFlag = LoadBitmap("flag_en.png");
            var s = new JavaScriptSerializer();
            Layout = s.Deserialize<Dictionary<string, int[]>>(ReadResource("layout.json"));
            hu = s.Deserialize<Dictionary<string, object>>(ReadResource("ui.hu.json"));
            en = s.Deserialize<Dictionary<string, object>>(ReadResource("ui.en.json"));
            WinterTheme.Apply(Layout, hu, en);
        }

        private static Stream Resource(string name)
        {
            // Resource names are looked up as "Patcher.Skin." plus the file name, so name must
            // match that embedded path.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Patcher.Skin." + name);
            // Throws instead of returning null, so callers never get a missing stream.
            if (stream == null) throw new FileNotFoundException("Missing embedded skin resource: " + name);
            return stream;
        }

        public static string ReadResource(string name)
        {
            using (var stream = Resource(name))
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static Bitmap LoadBitmap(string name)
        {
            using (var stream = Resource(name))
            using (var bitmap = new Bitmap(stream)) return new Bitmap(bitmap);
        }

        public Rectangle R(string key)
        {
            // Throws KeyNotFoundException for an unknown key. Each entry is x, y, width, height,
            // so "close" gives Rectangle(1594, 61, 34, 38).
            var v = Layout[key];
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        public string T(string key)
        {
            // The language is read on every call, so a language switch takes effect on the next
            // lookup without reloading.
            var source = English ? en : hu;
            object value;
            // Falls back to the key itself, so a missing translation shows its key rather than
            // failing.
            return source.TryGetValue(key, out value) ? Convert.ToString(value) : key;
        }

        public string[] Notes(string key)
        {
            var source = English ? en : hu;
            // Unlike T, a missing key throws here. A value that is not enumerable yields an empty
            // array.
            var values = source[key] as System.Collections.IEnumerable;
            var results = new List<string>();
            if (values != null) foreach (var item in values) results.Add(Convert.ToString(item));
            return results.ToArray();
        }

        public void Dispose()
        {
            // Only the bitmaps hold native resources; the dictionaries need no disposal.
            Background.Dispose(); Logo.Dispose(); HungarianFlag.Dispose(); EnglishFlag.Dispose();
        }
    }

    public sealed class UiState
    {
        private readonly Action changed;
        private string text = "";
        private bool enabled, visible = true;
        private int value;
        /// <summary>
        /// The callback fires only on a real change, and a null text is stored as "".
        /// </summary>
        public string Text { get { return text; } set { if (text != value) { text = value ?? ""; Invalidate(); } } }
        public bool Enabled { get { return enabled; } set { if (enabled != value) { enabled = value; Invalidate(); } } }
        public bool Visible { get { return visible; } set { if (visible != value) { visible = value; Invalidate(); } } }
        /// <summary>
        /// Clamps to 0–100 before comparing: 150 becomes 100, and -5 becomes 0. No callback fires
        /// if the clamped value equals the current one.
        /// </summary>
        public int Value { get { return value; } set { var next = Math.Max(0, Math.Min(100, value)); if (this.value != next) { this.value = next; Invalidate(); } } }
        public UiState(Action changed) { this.changed = changed; }
        /// <summary>
        /// Public so callers can force the callback without changing a field; a null callback is
        /// ignored.
        /// </summary>
        public void Invalidate() { if (changed != null) changed(); }
    }

    internal static class WinterTheme
    {
        internal static void Apply(Dictionary<string, int[]> layout, Dictionary<string, object> hu, Dictionary<string, object> en)
        {
            // Adds the key or replaces the one loaded from layout.json.
            Action<string, int, int, int, int> rect = delegate(string key, int x, int y, int w, int h) { layout[key] = new[] { x, y, w, h }; };
            rect("logo", 55, 48, 70, 70);
            rect("motto", 135, 49, 220, 66);
            rect("home", 389, 59, 135, 48);
            rect("news", 524, 59, 114, 48);
            rect("settings", 638, 59, 159, 48);
            rect("support", 797, 59, 156, 48);
            rect("music", 975, 48, 393, 71);
            rect("music_toggle", 990, 83, 32, 28);
            rect("music_down", 1032, 83, 26, 28);
            rect("music_slider", 1071, 83, 243, 28);
            rect("music_up", 1331, 83, 26, 28);
            rect("hu", 1405, 63, 54, 34);
            rect("en", 1475, 63, 54, 34);
            rect("minimize", 1553, 61, 34, 38);
            rect("close", 1594, 61, 34, 38);
            rect("panel", 49, 206, 612, 544);
            rect("release", 81, 266, 548, 58);
            rect("date", 83, 328, 474, 26);
            rect("status", 59, 812, 925, 27);
            rect("progress", 59, 846, 923, 19);
            rect("download", 58, 876, 485, 21);
            rect("speed", 554, 876, 207, 21);
            rect("eta", 782, 876, 200, 21);
            rect("pause", 1011, 833, 58, 47);
            rect("bottom_settings", 1087, 833, 58, 47);
            rect("start", 1230, 817, 384, 74);
            // Inset inside start by 24 on each side (1254−1230, 384−336=48) and by 4 at top and
            // bottom (821−817, 74−66=8).
            rect("start_label", 1254, 821, 336, 66);
            rect("footer_note", 706, 755, 910, 29);
            // These option and support rectangles reuse the same few slots; config, help and
            // similar pairs have identical bounds.
            rect("options_title", 82, 265, 546, 54);
            rect("options_subtitle", 83, 326, 546, 38);
            rect("config", 83, 389, 257, 65);
            rect("verify", 357, 389, 270, 65);
            rect("folder", 83, 470, 257, 65);
            rect("back", 357, 470, 270, 65);
            rect("help", 83, 389, 257, 65);
            rect("discord", 357, 389, 270, 65);
            rect("account", 83, 470, 257, 65);
            rect("register", 357, 470, 270, 65);
            rect("support_back", 83, 553, 544, 65);
            rect("options_note", 83, 581, 544, 105);
            Strings(hu, false);
            Strings(en, true);
        }

        private static void Strings(Dictionary<string, object> text, bool english)
        {
            // The embedded \n makes the motto two lines.
            text["motto"] = english ? "BELRANO\nWINTER EDITION" : "BELRANO\nTÉLI KIADÁS";
            text["release"] = english ? "Latest updates" : "Friss frissítések";
            text["date"] = english ? "6 December 2026 · Winter edition" : "2026. december 6. · Téli kiadás";
            text["winter_kicker"] = english ? "CHRISTMAS IN BELRANO" : "KARÁCSONY A BELRANOEN";
            // Set to empty in both languages, so T returns "" rather than the key.
            text["winter_hint"] = "";
            // Stored as string[] so Notes can enumerate it. Each language gets four entries.
            text["notes_left"] = english ? new[] { "Develop your skills further", "V.I.P. membership available", "More upgrade-item options", "Christmas event & dungeon" } : new[] { "Tovább fejlesztheted képességeid", "V.I.P. tagság lehetőség", "Bővülő vásárlási lehetőségek", "Karácsonyi event és dungeon" };
            text["notes_right"] = english ? new[] { "New farming maps and an expanded Biologist.", "Progress with clear, purposeful upgrade goals.", "More ways to purchase basic upgrade items.", "BelraNo: costumes, pets, mounts, graphics and FPS improvements." }
                : new[] { "Új farm pályák és kibővített biológus.", "Fejlesztés céltudatosan, követhető célokkal.", "Az alap fejlesztői tárgyak kínálata is bővült.", "BelraNo: kosztümök, petek, hátasok, grafikai és FPS-javítások." };
            text["options_note"] = english ? "Game files update automatically. Launcher replacement is manual; download it only from launcher-downloads.example. Keep antivirus protection enabled." : "A játékfájlok automatikusan frissülnek. Az indító cseréje kézi; csak a launcher-downloads.example oldalról töltsd le. A vírusvédelem maradjon bekapcsolva.";
        }
    }
}
