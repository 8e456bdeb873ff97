using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PhoenixGuardian.App.Forms.Theme
{
    /// <summary>UI typography.
    /// Two font families:
    ///   - Latin (Poppins): the uppercase labels, the title bar and the data values.
    ///   - Persian (IRANYekanX): every Persian title, body and card text.
    /// Font files are read from disk first, then from the embedded resources. Any face
    /// that cannot be resolved falls back to Segoe UI: never a crash.</summary>
    internal static class GcFonts {
        private static bool _initialized;
        private static readonly object _gate = new();
        private static readonly List<System.Drawing.Text.PrivateFontCollection> _collections = [];
        private static readonly List<IntPtr> _memoryFontBuffers = [];
        private static readonly List<LoadedFace> _faces = [];

        private static readonly Dictionary<GcWeight, FontSpec> _persian = new();
        private static readonly Dictionary<GcWeight, FontSpec> _latin = new();

        // Weight suffixes a family name may end in ("Poppins-Medium",
        // "Poppins-ExtraBold"). Compared ignoring case and spaces.
        private static readonly string[] WeightWords =
            ["Thin", "Light", "Medium", "DemiBold", "SemiBold", "ExtraBold", "Bold", "Black"];

        private const string PersianFallback = "Segoe UI";
        private const string LatinFallback   = "Segoe UI";

        public static bool PersianEmbedded { get; private set; }
        public static bool LatinEmbedded   { get; private set; }

        // 0x10 = FR_PRIVATE: installed for this process only.
        private const uint FR_PRIVATE = 0x10;
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(
            IntPtr font_data, uint font_data_size, IntPtr pdv, [In] ref uint pcFonts);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string? lpszFilename, uint fl, IntPtr pdv);

        // ---- Public picks. The roles every button, field and chip ask for -------

        public static Font WindowTitle    => Persian(21f, GcWeight.Bold);
        public static Font SectionTitle   => Persian(15f, GcWeight.Bold);
        public static Font CardTitle      => Persian(12f, GcWeight.Medium);
        public static Font Body           => Persian(11f);
        public static Font Caption        => Persian(10f);
        /// <summary>In-card bilingual field label.</summary>
        public static Font FieldLabel     => Persian(10f, GcWeight.Bold);
        public static Font DataValue      => Latin(14f, GcWeight.DemiBold);
        /// <summary>Hero bar metrics - one clear step above DataValue.</summary>
        public static Font DataValueLarge => Latin(18f, GcWeight.DemiBold);
        public static Font CapsLabel      => Latin(9f, GcWeight.Bold);
        public static Font TitleBarText   => Latin(10f, GcWeight.Medium);
        // ---- Resolution ----------------------------------------------------------

        public static Font Persian(float pointSize, GcWeight weight = GcWeight.Regular) =>
            PhoenixGuardian.App.Services.UiLang.IsEn
                ? Latin(pointSize, weight)
                : Make(_persian, PersianFallback, pointSize, weight);

        public static Font Latin(float pointSize, GcWeight weight = GcWeight.Regular) =>
            Make(_latin, LatinFallback, pointSize, weight);

        /// <summary>
        /// Every call returns a new Font, so the caller owns it and must dispose it.
        /// </summary>
        private static Font Make(Dictionary<GcWeight, FontSpec> map, string fallback,
            float pointSize, GcWeight weight)
        {
            EnsureInitialized();
            if (TryResolve(map, weight, out var spec))
                return new Font(spec.Family, pointSize, spec.Style, GraphicsUnit.Point);

            // Last resort - the system face. Still heavy-aware so a missing bold face
            // does not degrade Regular callers into Bold or vice versa.
            var style = weight is GcWeight.Bold or GcWeight.ExtraBold or GcWeight.Black
                ? FontStyle.Bold : FontStyle.Regular;
            return new Font(fallback, pointSize, style, GraphicsUnit.Point);
        }

        /// <summary>Nearest available weight upward first (a missing Bold renders as the
        /// Black we have, never as Regular), then down.</summary>
        private static bool TryResolve(Dictionary<GcWeight, FontSpec> map, GcWeight want,
            out FontSpec spec)
        {
            if (map.TryGetValue(want, out spec)) return true;
            var order = new List<GcWeight>();
            // Candidates are tried heavier first, then lighter, walking the integer values of
            // GcWeight between Light and Black. A wanted Medium tries each heavier value up to
            // Black before any lighter one. This relies on the enum values being contiguous and
            // ordered by weight.
            for (int w = (int)want + 1; w <= (int)GcWeight.Black; w++) order.Add((GcWeight)w);
            for (int w = (int)want - 1; w >= (int)GcWeight.Light; w--) order.Add((GcWeight)w);
            foreach (var w in order)
                if (map.TryGetValue(w, out spec)) return true;
            // When nothing in the map matches, spec is the default with a null Family, and callers
            // must take the fallback path.
            spec = default;
            return false;
        }

        /// <summary>
        /// Weight words are matched only as the trailing suffix of the family name
        /// ("Poppins-Medium" -> "Medium"); the longest matching word wins, so
        /// "ExtraBold" is not read as "Bold".
        /// </summary>
        private static string? TrailingWeightWord(string family)
        {
            var compact = family.Replace(" ", "");
            // The longest word is picked so that "Poppins-ExtraBold" yields ExtraBold even though
            // it also ends in "Bold". Spaces are removed first, so "Poppins Extra Bold" matches
            // the same way.
            return WeightWords
                .Where(w => compact.EndsWith(w, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.Length)
                .FirstOrDefault();
        }

        /// <summary>Installs the typefaces for this process. Idempotent and lazy:
        /// the first request for any font sets it off, and everything after is a
        /// guarded no-op.</summary>
        public static void EnsureInitialized() {
            // The unlocked read is the fast path. The second check inside the lock stops two
            // threads from both loading the fonts.
            if (_initialized)
                return;
            lock (_gate) {
                if (_initialized)
                    return;
                try {
                    // Fonts are loaded from the loose files next to the program first.
                    LoadFromDisk();
                    // Embedded resources are loaded as well.
                    LoadFromEmbeddedResources();
                    MapFamilies();
                } catch {
                    // The worst case is the fallback face - never a crash.
                } finally {
                    // This is set in finally, so a failed load is not retried. From then on every
                    // font request resolves from whatever was mapped, or else from the fallback
                    // face.
                    _initialized = true;
                }
            }
        }

        private static void LoadFromDisk()
        {
            foreach (var dir in CandidateFontDirs()) {
                // A missing folder is skipped so a build without loose fonts falls through to the
                // embedded ones.
                if (!Directory.Exists(dir)) continue;
                foreach (var path in Directory.EnumerateFiles(dir)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
                    var ext = Path.GetExtension(path);
                    if (!ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
                        && !ext.Equals(".otf", StringComparison.OrdinalIgnoreCase))
                        continue;
                    try {
                        var bytes = File.ReadAllBytes(path);
                        // One collection per file.
                        var pfc = new System.Drawing.Text.PrivateFontCollection();
                        pfc.AddFontFile(path);
                        Adopt(pfc, bytes);
                        // Register the file with GDI too, so it can be drawn by name.
                        AddFontResourceEx(path, FR_PRIVATE, IntPtr.Zero);
                    } catch {
                        // One bad/readonly file must not silence the rest.
                    }
                }
            }
        }

        /// <summary>Where the loose font files can be: a "fonts" folder under the app
        /// base directory, the assembly's directory or the current directory.</summary>
        private static IEnumerable<string> CandidateFontDirs()
        {
            var roots = new[] {
                AppContext.BaseDirectory,
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                Environment.CurrentDirectory,
            };
            // The roots often point to the same place, and the set stops the same fonts folder
            // from being loaded twice. The comparison ignores case to match Windows paths.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots) {
                if (string.IsNullOrEmpty(root)) continue;
                var dir = Path.Combine(root, "fonts");
                if (seen.Add(dir)) yield return dir;
            }
        }

        private static void LoadFromEmbeddedResources()
        {
            var asm = Assembly.GetExecutingAssembly();
            // Every embedded .ttf or .otf is loaded, so adding a font to the resources is enough
            // to make it a candidate.
            foreach (var resource in asm.GetManifestResourceNames()) {
                // Every embedded .ttf/.otf stream - no name is hard-coded.
                if (!resource.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                    && !resource.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    continue;
                try {
                    using var stream = asm.GetManifestResourceStream(resource);
                    if (stream is null) continue;
                    // The whole stream is read in a loop because a single Read may return fewer
                    // bytes than asked for. A short stream leaves the tail zeroed rather than
                    // failing.
                    var bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length) {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    var fontPtr = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, fontPtr, bytes.Length);
                    // The unmanaged buffer is kept in this list and never freed. AddMemoryFont and
                    // the GDI memory registration read from it for as long as the fonts are in
                    // use.
                    _memoryFontBuffers.Add(fontPtr);

                    // One collection per resource.
                    var pfc = new System.Drawing.Text.PrivateFontCollection();
                    pfc.AddMemoryFont(fontPtr, bytes.Length);
                    Adopt(pfc, bytes);

                    // Register the font with GDI too.
                    uint count = 0;
                    AddFontMemResourceEx(fontPtr, (uint)bytes.Length, IntPtr.Zero, ref count);
                } catch {
                    // One bad file must not silence the rest - the fallback face is the answer.
                }
            }
        }

        /// <summary>Keeps the collection and records every family found in it, together
        /// with the font file's own bold flag.</summary>
        private static void Adopt(
            System.Drawing.Text.PrivateFontCollection pfc, byte[] fontFile)
        {
            // The collection is kept in a static list so its families stay valid for every Font
            // created from them later.
            _collections.Add(pfc);
            var bold = IsRibbiBold(fontFile);
            foreach (System.Drawing.FontFamily fam in pfc.Families)
                _faces.Add(new LoadedFace(fam, bold));
        }

        /// <summary>Reads bit 0 (bold) of the `macStyle` field of the `head` table in a
        /// single-font (ttf/otf) file.</summary>
        private static bool IsRibbiBold(byte[] f)
        {
            if (f.Length < 12) return false;
            // numTables is the big-endian ushort at byte 4 of the sfnt header. Table records start
            // at byte 12 and are 16 bytes each, so record 2 begins at 12 + 2*16 = 44.
            int tables = (f[4] << 8) | f[5];
            for (int i = 0; i < tables; i++) {
                int rec = 12 + i * 16;
                // The loop stops at the first record that would run past the end, so a lying
                // numTables cannot read out of range.
                if (rec + 16 > f.Length) break;
                if (f[rec] != (byte)'h' || f[rec + 1] != (byte)'e'
                    || f[rec + 2] != (byte)'a' || f[rec + 3] != (byte)'d') continue;
                int off = (f[rec + 8] << 24) | (f[rec + 9] << 16)
                        | (f[rec + 10] << 8) | f[rec + 11];
                // The head table offset comes from the table record (tag, checksum, offset,
                // length), and macStyle is the 2-byte big-endian field at byte 44 of head. Its low
                // byte at off+45 holds bit 0, the bold flag. The bounds test needs off+46 bytes,
                // so a truncated file reads as not bold instead of throwing.
                return off >= 0 && off + 2 + 44 <= f.Length
                    && (f[off + 45] & 1) != 0;   // macStyle: bit 0 = bold
            }
            return false;
        }

        /// <summary>
        /// Binds each weight role to a family by the weight word at the end of its name.
        /// The Regular role takes a family without a weight word that is not flagged bold.
        /// </summary>
        private static void MapFamilies()
        {
            MapBrand(_persian, "IRANYekanX", new[] {
                (GcWeight.Light,     "Light"),
                (GcWeight.Regular,   (string?)null),
                (GcWeight.Medium,    "Medium"),
                (GcWeight.DemiBold,  "DemiBold"),
                (GcWeight.Bold,      "Bold"),
                (GcWeight.ExtraBold, "ExtraBold"),
                (GcWeight.Black,     "Black"),
            });
            // The flag is true when at least one weight of the family resolved, even if the rest
            // fall back.
            PersianEmbedded = _persian.Count > 0;

            MapBrand(_latin, "Poppins", new[] {
                (GcWeight.Light,     "Light"),
                (GcWeight.Regular,   (string?)null),
                (GcWeight.Medium,    "Medium"),
                (GcWeight.DemiBold,  "SemiBold"),
                (GcWeight.Bold,      "Bold"),
                (GcWeight.ExtraBold, "ExtraBold"),
                (GcWeight.Black,     "Black"),
            });
            LatinEmbedded = _latin.Count > 0;
        }

        private static void MapBrand(
            Dictionary<GcWeight, FontSpec> target,
            string brandPrefix,
            params (GcWeight weight, string? suffix)[] weights)
        {
            foreach (var (weight, suffix) in weights)
            {
                if (suffix is null)
                {
                    // Regular takes a weightless family that is not flagged bold. This keeps a
                    // bold-flagged file that shares the base family name out of the Regular role.
                    if (SelectBase(brandPrefix, false) is { } baseFam &&
                        baseFam.IsStyleAvailable(FontStyle.Regular))
                        target[weight] = new FontSpec(baseFam, FontStyle.Regular);
                    continue;
                }

                // The first loaded face wins. Files on disk are loaded in name order before
                // embedded resources, so a loose file can take a role ahead of an embedded copy
                // with the same family name.
                FontFamily? named = _faces.FirstOrDefault(x =>
                    x.Family.Name.Replace(" ", "").StartsWith(brandPrefix, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(TrailingWeightWord(x.Family.Name), suffix, StringComparison.OrdinalIgnoreCase)).Family;

                if (named is { } && named.IsStyleAvailable(FontStyle.Regular))
                {
                    target[weight] = new FontSpec(named, FontStyle.Regular);
                    continue;
                }

                // Bold role without a named Bold family: a weightless family whose file
                // is flagged bold, drawn with the Bold style.
                if (weight == GcWeight.Bold &&
                    SelectBase(brandPrefix, true) is { } synthesised &&
                    synthesised.IsStyleAvailable(FontStyle.Bold))
                    target[weight] = new FontSpec(synthesised, FontStyle.Bold);
            }
        }

        /// <summary>A weightless face (no trailing weight word) whose file bold flag
        /// matches <paramref name="ribbiBold"/>.</summary>
        private static FontFamily? SelectBase(string brandPrefix, bool ribbiBold)
        {
            return _faces.FirstOrDefault(x =>
                x.Family.Name.Replace(" ", "").StartsWith(brandPrefix, StringComparison.OrdinalIgnoreCase) &&
                TrailingWeightWord(x.Family.Name) is null &&
                x.IsRibbiBold == ribbiBold).Family;
        }

        /// <summary>
        /// A loaded family and whether its font file is flagged bold.
        /// </summary>
        private readonly record struct LoadedFace(FontFamily Family, bool IsRibbiBold);

        private readonly record struct FontSpec(FontFamily Family, FontStyle Style);
    }

    /// <summary>Base for every custom-painted control: double-buffered, user-painted,
    /// repainted on resize and with a transparent background.</summary>
    [DesignerCategory("Code")]
    internal abstract class GcControl : Control {
        protected GcControl() {
            // AllPaintingInWmPaint with OptimizedDoubleBuffer paints into an off-screen buffer and
            // skips the separate background erase, which avoids flicker.
            // SupportsTransparentBackColor must be set before BackColor can be Transparent.
            SetStyle(ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            DoubleBuffered = true;
        }
    }


    internal static class GcAssets
    {
        private static readonly object _gate = new();
        private static bool _loaded;
        private static Image? _brandMark;
        private static Image? _brandLogoWhite;

        public static Image? BrandMark       { get { EnsureLoaded(); return _brandMark; } }
        public static Image? BrandLogoWhite  { get { EnsureLoaded(); return _brandLogoWhite; } }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_gate)
            {
                if (_loaded) return;
                // The first name is tried first and the second only when it finds nothing. Any
                // failure leaves the image null, so callers must handle a missing image.
                try { _brandMark      = LoadByHint("phoenix-mark-purple") ?? LoadByHint("evlelix-mark-purple"); } catch { _brandMark     = null; }
                try { _brandLogoWhite = LoadByHint("evlelix-logo-white"); } catch { _brandLogoWhite = null; }
                // This is set even when both loads failed, so a missing asset is looked up only
                // once.
                _loaded = true;
            }
        }

        private static Image? LoadByHint(string hint)
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var resource in asm.GetManifestResourceNames()) {
                // The hint is matched anywhere in the resource name, and only .png and .ico count.
                // The first match in resource order is returned.
                if (resource.IndexOf(hint, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!(resource.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                      || resource.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))) continue;
                // The stream stays open: the image reads from it for as long as it lives.
                var stream = asm.GetManifestResourceStream(resource);
                if (stream is null) continue;
                return Image.FromStream(stream);
            }
            foreach (var dir in Roots()) {
                if (string.IsNullOrEmpty(dir)) continue;
                // On disk only "assets/<hint>.png" under each root is tried, and embedded
                // resources take precedence over it.
                var path = Path.Combine(dir, "assets", hint + ".png");
                if (!File.Exists(path)) continue;
                // Read whole into memory, which backs the image for its lifetime with no file kept open.
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
            return null;
        }

        private static IEnumerable<string?> Roots()
        {
            yield return AppContext.BaseDirectory;
            yield return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            yield return Environment.CurrentDirectory;
        }
    }
}
