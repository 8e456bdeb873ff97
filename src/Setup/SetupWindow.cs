using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.IO;
using WinForms = System.Windows.Forms;
using TextFormatFlags = System.Windows.Forms.TextFormatFlags;
using Theme = PhoenixGuardian.App.Forms.Theme;
using PhoenixGuardian.App.Forms.Theme;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup;

/// <summary>پنجرهٔ نصب/حذف. همه چیز با GDI رسم می‌شه.</summary>
internal sealed partial class SetupWindow : WinForms.Form
{
    private const int WinW = 900, WinH = 556, TitleH = 44, RailW = 244, FooterH = 68;
    private const int ContentW = WinW - RailW; // 656
    private const int BodyTop = TitleH;
    private const int FooterTop = WinH - FooterH;
    private const int MarkMs = 380;
    private const float CheckInCircle = 0.52f;
    private const float CheckInBox = 0.62f;
    private const int InlineCheckGap = 5;
    private const int InnerLeft = 38;
    private const TextFormatFlags CenteredText =
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;

    private static readonly Color Hair = Color.FromArgb(23, 255, 255, 255);
    private static readonly Color HairStrong = Theme.GcColors.HairlineStrong;
    private static readonly Color TextMid = Theme.GcColors.TextMid;
    private static readonly Color TextLow = Theme.GcColors.TextLow;
    private static readonly Rectangle BratelixOrbBounds = new(240, 12, 420, 420);
    private static readonly Color BratelixHighlight = Color.FromArgb(183, 154, 255);

    private readonly bool _uninstall;
    private readonly bool _maintenance;
    private volatile int _maintenanceExitCode = OwnerMaintenancePolicy.Cancelled;
    internal int MaintenanceExitCode => _maintenanceExitCode;
    private bool _launch = true;
    private readonly string[] _flow;
    private readonly string[] _railLabels;

    // state
    private int _step;
    private string _pctText = "0%";
    private readonly List<(string Text, LogTone Tone)> _log = new();
    private bool _accepted;
    private bool _desktopIcon = true;        // فقط نصب تازه: گزینهٔ «آیکون دسکتاپ».
    private bool _keepData = true;           // فقط حذف: پیش‌فرض امن.
    private readonly string _priorInstall;   // نسخهٔ قبلی هنوز نصبه؟ یعنی ارتقاست.
    private string _installPath;
    private string _suggestedPath;
    private (string Text, string Detail)? _locationError;
    private SetupFailure? _locationIssue;
    private bool _chooseFolderFocused;
    private readonly string _priorVer;       // نسخهٔ نصب‌شده، فقط برای نمایش.
    private int _progress;
    private bool _running;
    private bool _failed;
    private string _failMsg;
    private bool _reportSaved;
    private float _targetProgress;
    private bool _installDone;
    private Exception _installErr;
    private SetupTelemetry _setupTelemetry;
    private int _instIdx, _doneIdx;
    private string _progressStatus;
    private int _progressLogIdx = -1;
    private bool _showDownloadProgress;
    private int _progressPct = -1;

    private readonly long[] _railAt;
    private long _doneAt;
    private readonly Image _mark;
    private float _shimmer;

    private BratelixOrb _bratelixOrb;
    private long _bratelixClock;
    private long _bratelixFrame;
    private double _bratelixPhase;
    private readonly bool _bratelixMotion = WinForms.SystemInformation.IsMenuAnimationEnabled;
    private bool _exactTarget;

    private int _licScroll;
    private int _licOverflow;
    private Rectangle _licBox;

    /// <summary>
    /// "\0" is never a real path root, so this value forces the next DiskInfoForInstall call to
    /// query the drive. Every path change resets it for that reason.
    /// </summary>
    private string _diskRootCached = "\0";
    private long _diskFree;
    private long _diskTotal;

    private Rectangle _closeHit, _acceptHit, _launchHit, _browseHit, _cancelHit, _backHit, _primaryHit, _desktopHit, _saveReportHit, _minHit, _keepHit;
    private bool _primaryEnabled = true;
    private Rectangle _hover = Rectangle.Empty; // عنصر زیر نشانگر
    private readonly WinForms.Timer _anim = new() { Interval = 16 };
    private float _scale = 1f;
    private readonly Dictionary<(string Family, float Size, FontStyle Style), Font> _devFonts = [];
    private const string InstallLeaf = "PhoenixGuardian";
    private readonly bool _mirror = UiLang.IsEn;        // انگلیسی: کل سطوح آینه می‌شه و متن‌ها LTR می‌چینن.
    private bool _mirrorOn;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);

    private bool UsesBratelix => !_maintenance;

    private bool UsingSuggestedPath => string.Equals(_installPath, _suggestedPath, StringComparison.OrdinalIgnoreCase);

    private bool UsingSameDriveSuggestion =>
        UsingSuggestedPath && string.Equals(Path.GetPathRoot(_installPath), Path.GetPathRoot(_priorInstall), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A vacant target is required unless the path was chosen exactly or this is an upgrade staying
    /// in place. An upgrade moving to a suggested folder still needs one.
    /// </summary>
    private bool RequiresVacantTarget => !_maintenance && !_exactTarget && (!IsUpgrade || UsingSuggestedPath);

    private bool HasUpgradeFolderChoice => IsUpgrade && !_maintenance;

    private bool CanChangeUpgradeFolder => Kind == "ready" && HasUpgradeFolderChoice;

    private bool IsUpgrade => _priorInstall != null;

    private string ActionNoun => _uninstall ? "حذف" : IsUpgrade ? "به\u200Cروزرسانی" : "نصب";

    private static LogTone ToneOf(string s) =>
        s.Contains('✓') ? LogTone.Ok : s.Contains('⚠') ? LogTone.Warn : LogTone.Info;

    private static long Now => Environment.TickCount64;

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    private static float EaseOut(float t)
    {
        t = Clamp01(t);
        float inv = 1f - t;
        return 1f - inv * inv * inv;
    }

    private static float EaseOutBack(float t)
    {
        t = Clamp01(t);
        float a = t - 1f;
        // The curve overshoots past 1 before settling, which gives the done circle its pop.
        return 1f + 2.55f * a * a * a + 1.55f * a * a;
    }

    /// <summary>
    /// A start time of 0 means no animation, and the mark is drawn finished.
    /// </summary>
    private static float MarkT(long at) => at == 0 ? 1f : Clamp01((Now - at) / (float)MarkMs);

    private bool MarksAnimating()
    {
        if (_doneAt != 0 && Now - _doneAt < MarkMs) return true;
        foreach (var at in _railAt)
            if (at != 0 && Now - at < MarkMs) return true;
        return false;
    }

    private void InvalidateMarks()
    {
        Invalidate(DevInv(new Rectangle(ContentW, BodyTop, RailW, WinH - BodyTop)));
        if (Kind == "done") Invalidate(DevInv(new Rectangle(0, BodyTop, ContentW, 190)));
    }

    private void StopAnimIfIdle()
    {
        if (!MarksAnimating()) _anim.Stop();
    }

    private void GoStep(int next)
    {
        // The step index is clamped, so `_step - 1` or an index of -1 from Array.IndexOf can never
        // leave the flow.
        next = Math.Clamp(next, 0, _flow.Length - 1);
        for (int i = 0; i < _railAt.Length; i++)
        {
            // Only steps that become newly done get a start time for their mark animation. Steps
            // that are no longer done are cleared, so going back and forward animates them again.
            bool wasDone = i < _step, isDone = i < next;
            if (isDone && !wasDone) _railAt[i] = Now;
            else if (!isDone) _railAt[i] = 0;
        }
        _step = next;
        _chooseFolderFocused = false;
        if (Kind == "done") _doneAt = Now;
        _anim.Start();
        Invalidate();
    }

    public SetupWindow(bool uninstall, bool maintenance = false)
        : this(uninstall, maintenance, Installer.PreviousInstallDir()) { }

    /// <summary>سازندهٔ اصلی. مسیر نصب قبلی شناسایی‌شده تعیین می‌کنه این نصب، upgrade هست یا نه؛ نسخهٔ قبلی فقط برای نمایش خونده می‌شه.</summary>
    internal SetupWindow(bool uninstall, bool maintenance, string previousInstall)
    {
        _uninstall = uninstall;
        _maintenance = maintenance;
        _priorInstall = previousInstall;
        _priorVer = Installer.VersionAt(previousInstall);
        _installPath = previousInstall ?? Installer.DefaultDir;
        if (maintenance) _launch = false;
        GcFonts.EnsureInitialized();
        // If the brand mark cannot be loaded, `_mark` is left null and every draw of it is
        // skipped.
        try { _mark = GcAssets.BrandMark; } catch { _mark = null; }   // بدون آیکون هم نصب پیش می‌ره.

        if (uninstall)
        {
            _flow = ["confirm", "installing", "done"];
            _railLabels = new[] { "حذف", "در حال حذف", "پایان" }.Select(x => UiLang.T(x, "setup:rail")).ToArray();
        }
        else if (IsUpgrade)
        {
            _flow = ["ready", "installing", "done"];
            _railLabels = new[] { "مرور", "به\u200Cروزرسانی", "پایان" }.Select(x => UiLang.T(x, "setup:rail")).ToArray();
            _desktopIcon = Installer.DesktopShortcutExists(); // ارتقا آیکون رو نگه می‌داره.
        }
        else
        {
            _flow = ["ready", "installing", "done"];
            _railLabels = new[] { "مرور", "نصب", "پایان" }.Select(x => UiLang.T(x, "setup:rail")).ToArray();
        }
        _railAt = new long[_flow.Length];

        FormBorderStyle = WinForms.FormBorderStyle.None;
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        ClientSize = new Size(WinW, WinH);
        BackColor = Theme.GcColors.Base;
        Font = Theme.GcFonts.Persian(11f, GcWeight.Regular);
        RightToLeft = _mirror ? WinForms.RightToLeft.No : WinForms.RightToLeft.Yes;
        RightToLeftLayout = false;
        DoubleBuffered = true;
        ShowInTaskbar = true;
        Text = Tx(uninstall ? "حذف Phoenix Guardian" : "Phoenix Guardian Setup");

        // A fresh install, or an upgrade, whose default or previous folder fails the check starts
        // with a suggested folder instead. `_installPath` may end up empty when nothing is
        // suggested.
        if (!uninstall && !maintenance && !CheckInstallLocation(_installPath, userChose: false))
            SuggestInstallFolder(_installPath);

        _anim.Tick += (_, _) => OnTick();
    }

    private void SuggestInstallFolder(string rejectedTarget)
    {
        _suggestedPath = InstallTargetValidation.SuggestTarget(
            _priorInstall,
            Installer.DefaultDir,
            Installer.EstimatedInstallMb * 1048576L,
            rejectedTarget: rejectedTarget);
        _installPath = _suggestedPath ?? string.Empty;
        _exactTarget = false;
        _diskRootCached = "\0";
        Invalidate();
    }

    private float ScaleFor(int dpi)
    {
        float value = Math.Max(1f, dpi / 96f);
        if (!UsesBratelix) return value;
        var work = WinForms.Screen.FromControl(this).WorkingArea;
        // Example: 144 dpi gives 1.5. The Bratelix layout enlarges that by 1.25 to 1.875, but never
        // beyond what fits the working area with a 24 px margin.
        return Math.Min(value * 1.25f, Math.Min((work.Width - 24f) / WinW, (work.Height - 24f) / WinH));
    }

    private void ApplyScale()
    {
        _scale = ScaleFor(DeviceDpi);
        foreach (var font in _devFonts.Values) font.Dispose();
        _devFonts.Clear();
        ClientSize = new Size((int)Math.Round(WinW * _scale), (int)Math.Round(WinH * _scale));
        if (UsesBratelix)
        {
            using var path = Theme.GcDraw.RoundedRect(new Rectangle(Point.Empty, ClientSize), (int)Math.Round(12f * _scale));
            Region = new Region(path);
        }
        else
        {
            Region = new Region(new Rectangle(Point.Empty, ClientSize));
        }
        CenterToScreen();
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyScale(); }

    protected override void OnShown(EventArgs e) { base.OnShown(e); if (UsesBratelix && _bratelixMotion) _anim.Start(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _anim.Dispose();
            _bratelixOrb?.Dispose();
            foreach (var font in _devFonts.Values) font.Dispose();
            _devFonts.Clear();
        }
        base.Dispose(disposing);
    }

#if !MONO
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); ApplyScale(); }
    protected override void OnDpiChanged(WinForms.DpiChangedEventArgs e) { base.OnDpiChanged(e); ApplyScale(); }
#endif

    /// <summary>
    /// Sizes are given in design pixels and converted to points. Example: 14 px becomes 10.5 pt.
    /// </summary>
    private static Font FP(float px, GcWeight w = GcWeight.Regular) => GcFonts.Persian(px * 0.75f, w);
    private static Font FL(float px, GcWeight w = GcWeight.Regular) => GcFonts.Latin(px * 0.75f, w);

    private Font DevFont(Font f)
    {
        var key = (f.FontFamily.Name, f.SizeInPoints, f.Style);
        if (_devFonts.TryGetValue(key, out var font)) return font;
        // Design fonts are stored in points at 96 dpi. This converts them to pixels and applies
        // the window scale. Example: 10.5 pt gives 14 px, or 21 px at scale 1.5. Fonts are cached
        // per family, size and style, and disposed when the scale changes.
        font = new Font(f.FontFamily, f.SizeInPoints * 96f / 72f * _scale, f.Style, GraphicsUnit.Pixel);
        _devFonts[key] = font;
        return font;
    }

    /// <summary>
    /// Widths are measured with the scaled font and divided back by the scale, so layout code can
    /// keep working in design units.
    /// </summary>
    private int MeasureDesign(string text, Font f) =>
        (int)Math.Ceiling(WinForms.TextRenderer.MeasureText(Tx(text), DevFont(f)).Width / (double)_scale);

    private static string Tx(string s) =>
        UiLang.IsEn ? (s.Contains('\n') ? UiLang.TLines(s) : UiLang.T(s)) : s;

    // --- آینهٔ RTL ↔ LTR ---------------------------------------------------

    private Rectangle M(Rectangle r) => _mirrorOn ? new Rectangle(WinW - r.Right, r.Y, r.Width, r.Height) : r;

    private RectangleF MF(RectangleF r) => _mirrorOn ? new RectangleF(WinW - r.Right, r.Y, r.Width, r.Height) : r;

    private TextFormatFlags EnFlags(TextFormatFlags f)
    {
        if (!UiLang.IsEn) return f;
        f &= ~TextFormatFlags.RightToLeft;
        // Under the mirroring transform, Txt draws through M() with the transform reset, so left
        // and right alignment must be swapped to land on the intended edge. Centered text needs no
        // swap.
        if (!_mirrorOn || (f & TextFormatFlags.HorizontalCenter) != 0) return f;
        return (f & TextFormatFlags.Right) == 0
            ? f | TextFormatFlags.Right
            : f & ~TextFormatFlags.Right;
    }

    /// <summary>
    /// While the body is mirrored, shapes such as check marks would come out reversed. This redraws
    /// them under a plain scale transform at the mirrored rectangle, so they stay upright and in
    /// the same place.
    /// </summary>
    private void Upright(Graphics g, RectangleF r, Action<Graphics, RectangleF> draw)
    {
        if (!_mirrorOn) { draw(g, r); return; }
        var state = g.Save();
        g.ResetTransform();
        g.ScaleTransform(_scale, _scale);
        draw(g, MF(r));
        g.Restore(state);
    }

    /// <summary>
    /// Invalidation takes design coordinates, but the classic layout draws its body mirrored when
    /// `_mirror` is set. A body rectangle is flipped the same way before scaling, or the wrong side
    /// of the window would repaint. The title bar (Y &lt; BodyTop) is never mirrored, so it passes
    /// through unchanged.
    /// </summary>
    private Rectangle DevInv(Rectangle r) => Dev(!UsesBratelix && _mirror && r.Y >= BodyTop ? new(WinW - r.Right, r.Y, r.Width, r.Height) : r);

    private Rectangle Dev(Rectangle r) => _scale == 1f ? r : new Rectangle(
        (int)Math.Round(r.X * _scale), (int)Math.Round(r.Y * _scale),
        (int)Math.Round(r.Width * _scale), (int)Math.Round(r.Height * _scale));

    private void Txt(Graphics g, string text, Font f, Rectangle designRect, Color c, TextFormatFlags flags, bool translate = true)
    {
        if (translate) text = Tx(text);
        var state = g.Save();
        g.ResetTransform();
        // The transform is reset here because TextRenderer draws in device pixels. The rectangle
        // is mirrored by M() and then scaled by Dev() by hand instead.
        WinForms.TextRenderer.DrawText(g, text, DevFont(f), Dev(M(designRect)), c, EnFlags(flags));
        g.Restore(state);
    }

    private void TxtClipped(Graphics g, string text, Font f, Rectangle designRect, Rectangle designClip, Color c, TextFormatFlags flags)
    {
        text = Tx(text);
        if (_mirrorOn)
        {
            // Under a mirrored transform the clip is set on a fresh Graphics over the same HDC, in
            // device pixels, so it is not flipped. The HDC must be released in finally, or the
            // outer Graphics stays unusable.
            var hdc = g.GetHdc();
            try
            {
                using var hG = Graphics.FromHdc(hdc);
                hG.SetClip(Dev(M(designClip)));
                WinForms.TextRenderer.DrawText(hG, text, DevFont(f), Dev(M(designRect)), c,
                    EnFlags(flags) | TextFormatFlags.PreserveGraphicsClipping);
            }
            finally { g.ReleaseHdc(hdc); }
            return;
        }
        var clip = g.Clip;
        g.SetClip(designClip);
        WinForms.TextRenderer.DrawText(g, text, DevFont(f), Dev(designRect), c, EnFlags(flags) | TextFormatFlags.PreserveGraphicsClipping);
        g.Clip = clip;
    }

    private Point ToDesign(Point p)
    {
        var design = _scale == 1f ? p : new Point((int)Math.Round(p.X / _scale), (int)Math.Round(p.Y / _scale));
        // This undoes the body mirroring that OnPaint applies in the classic layout, so hit
        // rectangles stored in unmirrored design space match the click. Example: design X 100 on
        // the 900-wide window maps to 800. The Bratelix layout and the title bar are never mirrored.
        return UsesBratelix || !_mirror || design.Y < BodyTop ? design : new Point(WinW - design.X, design.Y);
    }

    private string Kind => _flow[_step];

    /// <summary>برمی‌گردونه: متن بدون کاراکتر تیک، و این که تیک داشته یا نه.</summary>
    private static (string Text, bool Check) SplitCheck(string s)
    {
        var t = s.TrimEnd();
        // Without a trailing check mark, the original string is returned untrimmed.
        return t.Length > 0 && t[^1] == '✓' ? (t[..^1].TrimEnd(), true) : (s, false);
    }

    private static int InlineCheckSize(Font f) => (int)Math.Round(f.Height * 0.55f);

    private static float BaselineOf(Font f)
    {
        var family = f.FontFamily;
        // The baseline is the font height times the ascent's share of the line spacing. The inline
        // check mark sits on it.
        return f.Height * family.GetCellAscent(f.Style) / family.GetLineSpacing(f.Style);
    }

    private void InlineCheck(Graphics g, int leftX, float lineTop, Font f, Color c)
    {
        var s = InlineCheckSize(f);
        var baseline = lineTop + BaselineOf(f) - 1f;
        Upright(g, new RectangleF(leftX, baseline - s, s, s),
            (gg, r) => Theme.GcDraw.Check(gg, r, c, 1f, 0.17f, 1f));
    }

    private (int Ink, int Lsb) MeasureInk(string text, Font f)
    {
        var dev = DevFont(f);
        int ink = WinForms.TextRenderer.MeasureText(text, dev).Width;
        int bounds = WinForms.TextRenderer.MeasureText(text, dev, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding).Width;
        // The padded width minus the unpadded width is split evenly into two side bearings.
        // Example: a padded width of 110 and an unpadded width of 100 at scale 1 give ink 100 and
        // lsb 5.
        return ((int)Math.Ceiling(bounds / (double)_scale), (int)Math.Round((ink - bounds) / 2f / (double)_scale));
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.GcDraw.HiQuality(g);
        g.ScaleTransform(_scale, _scale);

        if (UsesBratelix)
        {
            DrawBratelix(g);
            return;
        }
        using (var bgb = new SolidBrush(Theme.GcColors.Base)) g.FillRectangle(bgb, new Rectangle(0, 0, WinW, WinH));
        using (var pen = new Pen(HairStrong, 1f)) g.DrawRectangle(pen, 0, 0, WinW - 1, WinH - 1);

        DrawTitleBar(g);
        // The title bar is drawn before the mirroring transform, so it is never flipped. ToDesign
        // relies on this by leaving points above BodyTop unmirrored.
        if (_mirror) { g.TranslateTransform(WinW, 0); g.ScaleTransform(-1, 1); _mirrorOn = true; }
        try
        {
            DrawRail(g);
            DrawContent(g);
            DrawFooter(g);
        }
        finally { _mirrorOn = false; }
    }

    protected override void OnMouseDown(WinForms.MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != WinForms.MouseButtons.Left) return;
        if (_chooseFolderFocused)
        {
            _chooseFolderFocused = false;
            Invalidate();
        }
        HandleClick(ToDesign(e.Location));
    }

    protected override void OnMouseMove(WinForms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = ToDesign(e.Location);
        Cursor = HitAny(p) ? WinForms.Cursors.Hand : WinForms.Cursors.Default;
        var now = HotRect(p);
        if (now == _hover) return;
        var prev = _hover;
        _hover = now;
        if (!prev.IsEmpty) Invalidate(DevInv(Rectangle.Inflate(prev, 3, 3)));
        if (!now.IsEmpty) Invalidate(DevInv(Rectangle.Inflate(now, 3, 3)));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover.IsEmpty) return;
        var prev = _hover;
        _hover = Rectangle.Empty;
        Invalidate(DevInv(Rectangle.Inflate(prev, 3, 3)));
    }

    /// <summary>مستطیل دکمهٔ هاورشده؛ Rectangle.Empty یعنی هیچ دکمه‌ای زیر نشانگر نیست.</summary>
    private Rectangle HotRect(Point p)
    {
        // Close is not highlighted while work runs in Bratelix, matching the dimmed close glyph
        // there.
        if (_closeHit.Contains(p) && !(UsesBratelix && _running)) return _closeHit;
        if (_minHit.Contains(p)) return _minHit;
        if (Kind == "license" && _acceptHit.Contains(p)) return _acceptHit;
        if (Kind == "confirm" && _keepHit.Contains(p)) return _keepHit;
        if ((Kind == "location" || CanBrowseBratelix) && _browseHit.Contains(p)) return _browseHit;
        if (Kind == "location" && _desktopHit.Contains(p)) return _desktopHit;
        if (Kind == "done" && !_uninstall && !_maintenance && _launchHit.Contains(p)) return _launchHit;
        if (_saveReportHit.Contains(p)) return _saveReportHit;
        if (_cancelHit.Contains(p)) return _cancelHit;
        if (_backHit.Contains(p)) return _backHit;
        if (_primaryEnabled && _primaryHit.Contains(p)) return _primaryHit;
        return Rectangle.Empty;
    }

    protected override bool ProcessCmdKey(ref WinForms.Message msg, WinForms.Keys keyData)
    {
        switch (keyData)
        {
            case WinForms.Keys.Tab:
            case WinForms.Keys.Shift | WinForms.Keys.Tab:
                // Tab only toggles the folder-picker focus ring on screens that have a picker.
                // Elsewhere it falls through to default handling.
                if (!CanBrowseBratelix && !CanChangeUpgradeFolder && !(Kind == "location" && HasUpgradeFolderChoice)) break;
                _chooseFolderFocused = !_chooseFolderFocused;
                Invalidate();
                return true;
            case WinForms.Keys.Control | WinForms.Keys.S:
                if (!CanSaveSupportReport) break;
                SaveSupportReport();
                return true;
            case WinForms.Keys.Escape:
                if (!_running) Close();
                return true;
            case WinForms.Keys.PageUp:
            case WinForms.Keys.PageDown:
            case WinForms.Keys.Up:
            case WinForms.Keys.Down:
                if (Kind != "license") break;
                if (_licOverflow > 0)
                {
                    // Page keys scroll 140 px and arrow keys 42 px. The offset is clamped to
                    // 0..`_licOverflow`.
                    var step = keyData is WinForms.Keys.PageUp or WinForms.Keys.PageDown ? 140 : 42;
                    var dir = keyData is WinForms.Keys.PageUp or WinForms.Keys.Up ? -1 : 1;
                    _licScroll = Math.Clamp(_licScroll + dir * step, 0, _licOverflow);
                    InvalidateContent();
                }
                return true;
            case WinForms.Keys.Space:
                if (_chooseFolderFocused)
                {
                    Browse();
                    return true;
                }
                if (UsesBratelix && (Kind == "ready" || Kind == "done") && _primaryEnabled)
                {
                    OnPrimary();
                    return true;
                }
                if (Kind == "license") { _accepted = !_accepted; Invalidate(); }
                else if (Kind == "confirm") { _keepData = !_keepData; Invalidate(); }
                else if (Kind == "location") { _desktopIcon = !_desktopIcon; Invalidate(); }
                else if (Kind == "done" && !_uninstall && !_maintenance) { _launch = !_launch; Invalidate(); }
                return true;
            case WinForms.Keys.Back:
                if (ShowBack) GoStep(_step - 1);
                return true;
            case WinForms.Keys.Enter:
                if (_chooseFolderFocused) Browse();
                else if (_primaryEnabled) OnPrimary();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseWheel(WinForms.MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Kind != "license" || _licOverflow <= 0) return;
        if (!_licBox.Contains(ToDesign(PointToClient(WinForms.Cursor.Position)))) return;
        // One wheel notch (Delta 120) scrolls 42 px, the same as an arrow key. Scrolling happens
        // only while the pointer is over the license box.
        _licScroll = Math.Clamp(_licScroll - e.Delta / 120 * 42, 0, _licOverflow);
        InvalidateContent();
    }

    // ---------- نصب و حذف ----------

    private DesktopRuntimeBlocked RuntimeBlock => _installErr as DesktopRuntimeBlocked;
    private InstallAssetDownloadBlocked AssetBlock => _installErr as InstallAssetDownloadBlocked;
    private bool CanRetryPrerequisite => _failed && (RuntimeBlock is { CanRetry: true } || AssetBlock is { CanRetry: true });

    private string SupportReportLabel => SetupSupportLog.ActionLabel(UiLang.IsEn);

    private string SupportReportButtonText =>
        _reportSaved ? DesktopRuntimePrerequisite.Text("ذخیره شد ✓", "Saved ✓") : SupportReportLabel;

    private bool ShowCancel =>
        Kind is "welcome" or "license" or "location" or "ready" or "confirm"
        || RebootOffer
        || Kind == "installing" && CanRetryPrerequisite;

    private bool RebootOffer => Kind == "done" && _uninstall && Installer.DebloatWasActive;

    private bool ShowBack => _step > 0 && !_uninstall && Kind is "license" or "location" or "ready";

    private string FolderPickerLabel => UiLang.IsEn ? "Choose another folder" : "انتخاب پوشه دیگر";

    private string PrimaryLabel => Kind switch
    {
        "location" => UsingSuggestedPath
            ? (UiLang.IsEn ? "Continue with suggested folder" : "ادامه با مسیر پیشنهادی")
            : HasUpgradeFolderChoice ? (UiLang.IsEn ? "Continue" : "ادامه") : "بعدی",
        "welcome" or "license" => "بعدی",
        "ready" => UsingSuggestedPath
            ? (UiLang.IsEn ? "Install here" : "اینجا نصب کن")
            : UiLang.T(IsUpgrade ? "به\u200Cروزرسانی" : "نصب", "setup:action"),
        "confirm" => UiLang.T("حذف", "setup:action"),
        "installing" => CanRetryPrerequisite
            ? DesktopRuntimePrerequisite.Text("تلاش دوباره", "Retry")
            : _failed ? "بستن" : "در حال " + ActionNoun + "…",
        "done" => RebootOffer ? "همین حالا ری\u200Cاستارت" : "پایان",
        _ => "بعدی",
    };

    private int InnerRight => ContentW - InnerLeft;
    private int InnerW => InnerRight - InnerLeft;
    private int ContentTop => BodyTop + 34;

    private void DrawFooter(Graphics g)
    {
        var footer = new Rectangle(0, FooterTop, ContentW, FooterH);
        using (var brush = new SolidBrush(GcColors.Elevated)) g.FillRectangle(brush, footer);
        using (var pen = new Pen(Hair, 1f)) g.DrawLine(pen, 0, FooterTop, ContentW, FooterTop);

        int by = FooterTop + 14, bh = 40;
        _cancelHit = _backHit = _primaryHit = _saveReportHit = Rectangle.Empty;

        if (ShowCancel)
        {
            string cancel = RebootOffer ? "بعدا" : "لغو";
            int cw = MeasureDesign(cancel, FP(14f)) + 40;
            _cancelHit = new Rectangle(ContentW - 24 - cw, by, cw, bh);
            DrawButton(g, _cancelHit, cancel, Color.Transparent, HairStrong, TextMid, GcWeight.Regular);
        }

        // The primary button is disabled while work is running without a failure, on the license
        // step until it is accepted, and on the location step while the path is empty or the drive
        // is too small.
        _primaryEnabled = (Kind != "installing" || _failed)
            && (Kind != "license" || _accepted)
            && (Kind != "location" || _installPath.Length != 0 && !NotEnoughSpace());
        int pw = MeasureDesign(PrimaryLabel, FP(14f, GcWeight.DemiBold)) + 52;
        _primaryHit = new Rectangle(24, by, pw, bh);
        DrawButton(g, _primaryHit, PrimaryLabel, _primaryEnabled ? GcColors.Violet : GcColors.Elevated, Color.Transparent,
            _primaryEnabled ? Color.White : TextLow, GcWeight.DemiBold);

        if (ShowBack)
        {
            string back = CanChangeUpgradeFolder ? (UiLang.IsEn ? "Change folder" : "تغییر پوشه") : "قبلی";
            int bw = MeasureDesign(back, FP(14f)) + 44;
            _backHit = new Rectangle(_primaryHit.Right + 10, by, bw, bh);
            DrawButton(g, _backHit, back, GcColors.Surface, HairStrong, GcColors.Text, GcWeight.Regular);
            if (CanChangeUpgradeFolder) DrawFolderFocus(g, _backHit);
        }

        if (CanSaveSupportReport)
        {
            int rw = MeasureDesign(SupportReportLabel, FP(14f)) + 44;
            _saveReportHit = new Rectangle(Math.Max(_primaryHit.Right, _backHit.Right) + 10, by, rw, bh);
            DrawSupportReportButton(g);
        }
    }

    private void DrawFolderFocus(Graphics g, Rectangle rect)
    {
        if (!_chooseFolderFocused) return;
        using var pen = new Pen(Color.FromArgb(174, 148, 255), 2f);
        using var path = GcDraw.RoundedRect(Rectangle.Inflate(rect, 2, 2), 9);
        g.DrawPath(pen, path);
    }

    private bool NotEnoughSpace()
    {
        var disk = DiskInfoForInstall();
        // With an unknown total (0), space is never reported as insufficient. Example: the
        // required space is EstimatedInstallMb × 1,048,576 bytes.
        return disk.Total > 0 && disk.Free < Installer.EstimatedInstallMb * 1048576L;
    }

    private void DrawSupportReportButton(Graphics g) =>
        DrawButton(g, _saveReportHit, SupportReportButtonText, GcColors.Surface, HairStrong,
            _reportSaved ? GcColors.Success : GcColors.Text, GcWeight.Regular);

    private void SaveSupportReport()
    {
        var report = SetupSupportLog.Create(_uninstall, _installPath, _setupTelemetry?.AttemptId);
        if (_locationError is { } error)
            report.AppendLine($"path    : {error.Text} ({error.Detail})");
        foreach (var line in _log)
            report.AppendLine(line.Text);
        if (!string.IsNullOrEmpty(_failMsg))
        {
            report.AppendLine();
            report.AppendLine("error   : " + _failMsg);
        }
        if (AssetBlock is { } asset)
            report.AppendLine("asset   : " + asset.DiagnosticLine);
        SetupFailure? failure = _installErr is { } err
            ? SetupFailure.FromException(err, "managed_install")
            : Kind == "done" ? SetupFailure.FromService(Installer.ServiceStartCode) : _locationIssue;
        if (failure is { } detail)
            report.AppendLine("detail  : " + detail.Description());
        if (SetupSupportLog.Save(this, report.ToString(), UiLang.IsEn))
        {
            _reportSaved = true;
            Invalidate();
        }
    }

    private void DrawButton(Graphics g, Rectangle r, string text, Color bg, Color border, Color fg, GcWeight w = GcWeight.Regular)
    {
        if (_hover == r && !r.IsEmpty)
        {
            bg = bg.A == 0 ? Color.FromArgb(22, 255, 255, 255) : Lighten(bg, 0.14);
            if (border.A > 0) border = Lighten(border, 0.3);
        }
        using (var path = GcDraw.RoundedRect(r, 8))
        {
            if (bg.A > 0)
                using (var brush = new SolidBrush(bg)) g.FillPath(brush, path);
            if (border.A > 0)
                using (var pen = new Pen(border, 1f)) g.DrawPath(pen, path);
        }

        var font = FP(14f, w);
        const TextFormatFlags flags = TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix
            | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
        var (label, check) = SplitCheck(Tx(text));
        if (!check)
        {
            Txt(g, label, font, r, fg, flags);
            return;
        }
        int size = InlineCheckSize(font);
        var (ink, lsb) = MeasureInk(label, font);
        int x = r.X + (r.Width - (size + InlineCheckGap + ink)) / 2;
        InlineCheck(g, x, r.Y + (r.Height - font.Height) / 2f, font, fg);
        Txt(g, label, font, new Rectangle(x + size + InlineCheckGap - lsb, r.Y, ink + 2 * lsb, r.Height), fg, flags);
    }

    private static Color Mix(Color a, Color b, float t)
    {
        t = Clamp01(t);
        return Color.FromArgb(
            (int)(a.A + (b.A - a.A) * t),
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t));
    }

    private static Color Lighten(Color c, double k) => Color.FromArgb(
        c.A,
        (int)Math.Min(255d, c.R + (255 - c.R) * k),
        (int)Math.Min(255d, c.G + (255 - c.G) * k),
        (int)Math.Min(255d, c.B + (255 - c.B) * k));

    private bool HitAny(Point p) =>
        _closeHit.Contains(p) && !(UsesBratelix && _running)
        || _minHit.Contains(p)
        || Kind == "license" && _acceptHit.Contains(p)
        || Kind == "confirm" && _keepHit.Contains(p)
        || (Kind == "location" || CanBrowseBratelix) && _browseHit.Contains(p)
        || Kind == "location" && _desktopHit.Contains(p)
        || Kind == "done" && !_uninstall && !_maintenance && _launchHit.Contains(p)
        || _saveReportHit.Contains(p)
        || _cancelHit.Contains(p)
        || _backHit.Contains(p)
        || _primaryEnabled && _primaryHit.Contains(p);

    private void HandleClick(Point p)
    {
        if (_closeHit.Contains(p))
        {
            if (!_running) Close();
            return;
        }
        if (_minHit.Contains(p))
        {
            WindowState = WinForms.FormWindowState.Minimized;
            return;
        }
        if (Kind == "license" && _acceptHit.Contains(p))
        {
            _accepted = !_accepted;
            Invalidate();
            return;
        }
        if (Kind == "confirm" && _keepHit.Contains(p))
        {
            _keepData = !_keepData;
            Invalidate();
            return;
        }
        if (Kind == "done" && !_uninstall && !_maintenance && _launchHit.Contains(p))
        {
            _launch = !_launch;
            Invalidate();
            return;
        }
        if ((Kind == "location" || CanBrowseBratelix) && _browseHit.Contains(p))
        {
            Browse();
            return;
        }
        if (Kind == "location" && _desktopHit.Contains(p))
        {
            _desktopIcon = !_desktopIcon;
            Invalidate();
            return;
        }
        if (_saveReportHit.Contains(p) && CanSaveSupportReport)
        {
            SaveSupportReport();
            return;
        }
        if (ShowCancel && _cancelHit.Contains(p))
        {
            if (!_running) Close();
            return;
        }
        if (ShowBack && _backHit.Contains(p))
        {
            if (CanChangeUpgradeFolder)
            {
                Browse();
                return;
            }
            GoStep(_step - 1);
            return;
        }
        if (_primaryEnabled && _primaryHit.Contains(p))
        {
            OnPrimary();
            return;
        }
        if (p.Y < TitleH)
        {
            // کشیدن پنجره از نوار عنوان (WM_NCLBUTTONDOWN روی HTCAPTION)
            ReleaseCapture();
            // Starts a native window drag from any click on the title bar that missed its buttons.
            SendMessage(Handle, 0xA1, 2, 0);
        }
    }

    private void Browse()
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = UiLang.T("پوشه نصب رو انتخاب کن"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        try
        {
            var start = Directory.Exists(_installPath) ? _installPath : Path.GetDirectoryName(_installPath);
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dialog.SelectedPath = start;
        }
        catch { }
        if (dialog.ShowDialog(this) != WinForms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        ApplyPickedFolder(dialog.SelectedPath);
    }

    private void ApplyPickedFolder(string picked)
    {
        if (CanBrowseBratelix)
        {
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked));
            // The target counts as exact, so no vacancy check is forced, unless it is the previous
            // install folder.
            bool exact = _priorInstall == null
                || !string.Equals(target, Path.TrimEndingDirectorySeparator(_priorInstall), StringComparison.OrdinalIgnoreCase);
            if (!CheckInstallLocation(target, userChose: true))
            {
                var error = _locationError;
                var issue = _locationIssue;
                // CheckInstallLocation clears `_locationError` and `_locationIssue`. The rejection
                // for the user's pick is saved first and restored afterwards, so the message shown
                // and reported is about the folder the user chose, not the fallback check.
                if (_installPath.Length == 0 || !CheckInstallLocation(_installPath, userChose: false))
                    SuggestInstallFolder(target);
                _locationError = error;
                _locationIssue = issue;
                Invalidate();
                return;
            }
            _exactTarget = exact;
            _suggestedPath = null;
            _installPath = target;
            _diskRootCached = "\0";
            if (NotEnoughSpace()) ReportInsufficientSpace();
            Invalidate();
            return;
        }

        if (CanChangeUpgradeFolder) GoStep(Array.IndexOf(_flow, "location"));
        var trimmed = Path.TrimEndingDirectorySeparator(picked);
        // A pick equal to the current or suggested path is kept as-is. Any other folder gets the
        // install leaf appended by ComposeInstallPath.
        var path = string.Equals(trimmed, _installPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, _suggestedPath, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : ComposeInstallPath(trimmed);
        // When the upgrade folder choice is offered, a rejected path is not stored, and
        // `_installPath` keeps its previous value.
        if (!HasUpgradeFolderChoice || CheckInstallLocation(path, userChose: true))
            _installPath = path;
        _diskRootCached = "\0";
        Invalidate();
    }

    private static string ComposeInstallPath(string picked)
    {
        string full;
        try { full = Path.GetFullPath(picked.Trim()); }
        catch { return Installer.DefaultDir; }
        var trimmed = full.TrimEnd('\\', '/');
        // The leaf is appended only when it is not already the last segment. Example: "D:\Games"
        // becomes "D:\Games\PhoenixGuardian", while "D:\Games\PhoenixGuardian\" stays
        // "D:\Games\PhoenixGuardian". A path that cannot be normalised falls back to the default
        // folder.
        return string.Equals(Path.GetFileName(trimmed), InstallLeaf, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.Combine(full, InstallLeaf);
    }

    private void OnPrimary()
    {
        switch (Kind)
        {
            case "location":
                if (!CheckSelectedFolder()) break;
                GoStep(_step + 1);
                return;
            case "welcome":
            case "license":
                GoStep(_step + 1);
                return;
            case "ready":
                // The cached free space is dropped before the final check, so space used up since
                // the folder was picked is seen.
                if (UsesBratelix) _diskRootCached = "\0";
                bool lowSpace = !_maintenance && NotEnoughSpace();
                if (lowSpace) ReportInsufficientSpace();
                // In Bratelix the ready screen already holds the picker, so the warning is shown in
                // place. In the classic flow the user goes back to the location step, or straight
                // to the picker if the flow has no such step.
                if (!_maintenance && (lowSpace || !CheckSelectedFolder()))
                {
                    if (UsesBratelix)
                    {
                        Invalidate();
                        return;
                    }
                    int location = Array.IndexOf(_flow, "location");
                    if (location >= 0)
                    {
                        GoStep(location);
                        return;
                    }
                    Browse();
                    return;
                }
                Installer.SetInstallDir(_installPath);
                Installer.CreateDesktopShortcut = _desktopIcon;
                StartWork();
                return;
            case "confirm":
                Installer.KeepUserData = _keepData;
                StartWork();
                return;
            case "installing":
                if (CanRetryPrerequisite)
                {
                    StartWork();
                    return;
                }
                if (!_failed) break;
                Close();
                return;
            case "done":
                if (RebootOffer) Installer.RestartWindowsNow();
                if (!_uninstall && !_maintenance) Installer.LaunchAppDeElevated();
                Close();
                break;
        }
    }

    private bool CheckSelectedFolder()
    {
        // An empty path means no usable folder was found. It is rejected without a check and the
        // primary button stays disabled.
        if (_installPath.Length == 0) return false;
        if (CheckInstallLocation(_installPath, userChose: true)) return true;
        SuggestInstallFolder(_installPath);
        return false;
    }

    private bool CheckInstallLocation(string target, bool userChose = false)
    {
        _locationError = null;
        _locationIssue = null;
        _reportSaved = false;
        try
        {
            InstallTargetValidation.Check(target);
            Installer.CheckPreviousInstallTarget(_priorInstall, target);
            // The new-target check is skipped only when the target is the previous install folder
            // itself.
            if (_priorInstall == null || !PreviousInstallOwnership.SamePath(_priorInstall, target))
                InstallTargetValidation.CheckNewTarget(target);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            var issue = SetupFailure.FromException(ex, "path_validation");
            _locationIssue = issue;
            if (userChose) QueueLocationFailure(issue);
            if (UsesBratelix || HasUpgradeFolderChoice)
            {
                // Only the first line of the message fits the warning row. The full text goes to
                // the log.
                string firstLine = ex.Message.Split(new[] { '\r', '\n' }, 2)[0];
                LogService.Warn("Setup path rejected (" + target + "): " + ex.Message);
                // The path shown under the warning is the protected path named by the inner
                // exception when there is one. Otherwise it is the target that was checked.
                string shownPath = (ex.InnerException as PhoenixGuardian.App.Services.InstallSecurity.PathProtectionException)?.Path ?? target;
                _locationError = (firstLine, shownPath);
                Invalidate();
            }
            else
            {
                WinForms.MessageBox.Show(this, ex.Message, Installer.AppName, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            }
            return false;
        }
    }

    private void ReportInsufficientSpace()
    {
        // This issue is built directly, because running out of space does not come from a thrown
        // exception.
        var issue = new SetupFailure("path_validation", "insufficient_space", default(SetupTelemetryDetail));
        _locationIssue = issue;
        _reportSaved = false;
        _locationError = (DesktopRuntimePrerequisite.Text("فضای این درایو برای نصب کافی نیست.", "This drive does not have enough free space."), _installPath);
        QueueLocationFailure(issue);
    }

    private void QueueLocationFailure(SetupFailure issue)
    {
        // Location failures are reported only for installs and upgrades, never for uninstall or
        // maintenance runs.
        if (!_uninstall && !_maintenance)
            (_setupTelemetry ??= new SetupTelemetry(true)).QueueFailure(issue);
    }

    internal void ReportInitialLocationBlock()
    {
        if (_uninstall || _maintenance) return;
        // At start-up with no usable folder, the issue found by the constructor is queued for
        // telemetry. A disk-space check would be meaningless for an empty path.
        if (_installPath.Length == 0 && _locationIssue is { } issue)
        {
            QueueLocationFailure(issue);
            return;
        }
        if (NotEnoughSpace()) ReportInsufficientSpace();
    }

    private void StartWork()
    {
        if (!_uninstall && !_maintenance)
        {
            // The first attempt gets a fresh telemetry object (`true`). A retry after a failure,
            // or after a queued location failure, starts a new one created with `false`, so
            // attempts are reported separately.
            if (_setupTelemetry == null) _setupTelemetry = new SetupTelemetry(true);
            else if (_failed || _setupTelemetry.HasQueuedFailure) _setupTelemetry = new SetupTelemetry(false);
        }
        _instIdx = Array.IndexOf(_flow, "installing");
        _doneIdx = Array.IndexOf(_flow, "done");
        GoStep(_instIdx);
        _running = true;
        _installDone = false;
        _installErr = null;
        _failed = false;
        _failMsg = null;
        _reportSaved = false;
        _progressStatus = null;
        _progressLogIdx = -1;
        _progressPct = -1;
        _progress = 0;
        _targetProgress = 0f;
        _pctText = "0%";
        _log.Clear();
        Invalidate();
        _anim.Start();

        // The work runs on a background thread so the UI keeps painting. Being a background
        // thread, it does not keep the process alive once the window is gone.
        new Thread(() =>
        {
            try
            {
                if (_uninstall)
                    Installer.Uninstall(OnWorkerLog, OnWorkerProgress);
                else
                    Installer.Install(OnWorkerLog, OnWorkerProgress, RequiresVacantTarget, _exactTarget);
                // In maintenance mode the exit code is taken from the service start result only
                // after Install returned without throwing.
                if (_maintenance)
                    _maintenanceExitCode = OwnerMaintenancePolicy.FinishedInstall(Installer.ServiceStartCode);
                _setupTelemetry?.QueueFinished(Installer.ServiceStartCode);
            }
            catch (Exception ex)
            {
                // `_maintenanceExitCode` is written on the worker thread and read elsewhere, which
                // is why the field is volatile.
                if (_maintenance) _maintenanceExitCode = OwnerMaintenancePolicy.Failed;
                // A runtime block that only needs a restart is not queued as a failure. Every
                // other exception is.
                if (ex is not DesktopRuntimeBlocked { Problem: DesktopRuntimeProblem.Restart })
                    _setupTelemetry?.QueueFailure(SetupFailure.FromException(ex, "managed_install"));
                // The worker never touches UI state directly. The error is handed to the UI
                // thread, and OnTick turns it into the failed state on its next tick.
                Post(() => _installErr = ex);
                return;
            }
            Post(() =>
            {
                _installDone = true;
                _targetProgress = 100f;
            });
        }) { IsBackground = true, Name = "SetupWorker" }.Start();
    }

    private void OnWorkerLog(string s)
    {
        Post(() =>
        {
            // Any plain log line ends the tracked status line. A later download fraction then
            // starts a new line instead of rewriting an older one.
            _progressStatus = null;
            _progressLogIdx = -1;
            _progressPct = -1;
            _log.Add((s, ToneOf(s)));
        });
    }

    private void OnWorkerProgress(Installer.InstallProgress p) => Post(() => ApplyProgress(p));

    private void ApplyProgress(Installer.InstallProgress p)
    {
        if (p.Overall is double overall)
            _targetProgress = Math.Max(_targetProgress, (float)(Math.Clamp(overall, 0d, 1d) * 100d));
        // A new non-empty status becomes its own log line. `_progressLogIdx` remembers that line so
        // later download fractions rewrite it in place instead of appending.
        if (!string.IsNullOrEmpty(p.Status) && p.Status != _progressStatus)
        {
            _progressStatus = p.Status;
            _progressPct = -1;
            _showDownloadProgress = p.ShowDownloadProgress;
            _log.Add((p.Status, ToneOf(p.Status)));
            _progressLogIdx = _log.Count - 1;
        }
        if (p.DownloadFraction is double fraction)
        {
            _progressPct = (int)Math.Round(Math.Clamp(fraction, 0d, 1d) * 100d);
            // A download fraction can arrive before any status line. In that case a placeholder
            // line is added so the percentage has a line to attach to.
            if (_progressLogIdx < 0)
            {
                _progressStatus = "در حال دانلود مرورگر داخلی ویندوز…";
                _log.Add((_progressStatus, LogTone.Info));
                _progressLogIdx = _log.Count - 1;
            }
        }
        if (_progressLogIdx >= 0 && _progressStatus != null)
        {
            // The percentage is shown only while it is between 0 and 99. At 100 the line reverts
            // to the bare status text.
            var text = _progressPct >= 0 && _progressPct < 100 ? $"{_progressStatus} {_progressPct}%" : _progressStatus;
            _log[_progressLogIdx] = (text, ToneOf(_progressStatus));
        }
        InvalidateContent();
    }

    private void OnTick()
    {
        if (UsesBratelix) TickBratelix();
        bool marks = !UsesBratelix && MarksAnimating();
        if (marks) InvalidateMarks();
        if (Kind != "installing" || _failed)
        {
            // The timer stops only when no rail mark is still animating and the Bratelix orb has no
            // motion to show. Motion off, the classic layout, or a failure all allow the stop.
            if (!marks && (!UsesBratelix || !_bratelixMotion || _failed)) _anim.Stop();
            return;
        }

        _shimmer += 0.02f;
        if (_shimmer > 1f) _shimmer = 0f;

        if (_installErr is { } err)
        {
            StopAnimIfIdle();
            _running = false;
            _failed = true;
            // The inner exception's message is preferred, because it usually carries the concrete
            // cause.
            _failMsg = err.InnerException?.Message ?? err.Message;
            string line = RuntimeBlock?.LogLine
                ?? AssetBlock?.LogLine
                ?? (_uninstall ? "حذف" : "نصب") + " ناتمام موند: " + err.Message;
            _log.Add(("⚠ " + line, LogTone.Warn));
            Invalidate();
            return;
        }

        // The bar moves toward the target by at most 2 points per tick and never passes it.
        // Example: progress 40 and target 50 takes 5 ticks, about 80 ms at the 16 ms timer
        // interval.
        if (_progress < _targetProgress)
            _progress = (int)Math.Min(_targetProgress, _progress + 2);
        _pctText = _progress + "%";
        InvalidateContent();
        // The done step is entered only once the worker has finished and the animated bar has
        // reached 100, so the bar is always seen full first.
        if (_installDone && _progress >= 100)
        {
            _running = false;
            GoStep(_doneIdx);
        }
    }

    private void Post(Action action)
    {
        try
        {
            // Posting after the handle is gone, or while the form is being disposed, is skipped or
            // swallowed. A late worker callback therefore cannot throw on a closed window.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }
        catch { }
    }

    protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // The window cannot be closed while work is running. Escape, the close button and Cancel
        // all check `_running`, and this catches Alt+F4 as well.
        if (_running) e.Cancel = true;
    }

    private void InvalidateContent() =>
        Invalidate(DevInv(UsesBratelix
            ? new Rectangle(0, 374, WinW, 182)
            : new Rectangle(0, BodyTop, ContentW, FooterTop - BodyTop)));

    // ---------- Bratelix ----------

    private bool CanBrowseBratelix => UsesBratelix && Kind == "ready";

    private static string BratelixText(string fa, string en) => UiLang.IsEn ? en : fa;

    private void TickBratelix()
    {
        if (!_bratelixMotion || !Visible || WindowState == WinForms.FormWindowState.Minimized || _failed)
        {
            // Resetting the clock makes the first tick after resuming only record the time, so the
            // hidden period is not added to the phase.
            _bratelixClock = 0;
            return;
        }
        long now = Now;
        if (_bratelixClock != 0)
        {
            // Elapsed time is capped at 100 ms, so the orb does not jump after a stall. The phase
            // wraps at 2π. Example: 16 ms at 0.00078 adds about 0.0125 rad.
            double elapsed = Math.Min(now - _bratelixClock, 100L);
            double speed = Kind is "ready" or "confirm" ? 0.00046 : 0.00078;
            _bratelixPhase = (_bratelixPhase + elapsed * speed) % (2 * Math.PI);
        }
        _bratelixClock = now;
        // The phase advances on every tick, but the orb is repainted at most once every 32 ms,
        // roughly 30 fps.
        if (now - _bratelixFrame < 32) return;
        _bratelixFrame = now;
        Invalidate(DevInv(BratelixOrbBounds));
    }

    private void DrawBratelix(Graphics g)
    {
        using (var frame = GcDraw.RoundedRect(new Rectangle(0, 0, WinW - 1, WinH - 1), 12))
        using (var bg = new SolidBrush(GcColors.Base))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(bg, frame);
            g.DrawPath(pen, frame);
        }

        // The orb is drawn only if its bounds intersect the clip, so partial repaints elsewhere
        // skip the expensive orb. It is created lazily on first use.
        if (g.IsVisible(BratelixOrbBounds))
        {
            _bratelixOrb ??= new BratelixOrb();
            _bratelixOrb.Draw(g, BratelixOrbBounds, _bratelixPhase, _bratelixFrame);
        }
        if (_mark is not null) g.DrawImage(_mark, new Rectangle(405, 91, 90, 90));
        Txt(g, "Phoenix Guardian", FL(30f, GcWeight.ExtraBold), new Rectangle(20, 195, 860, 42), GcColors.Text, CenteredText, false);
        Txt(g, Installer.DisplayVersion(), FL(13f, GcWeight.Medium), new Rectangle(20, 241, 860, 24), GcColors.TextMid, CenteredText, false);

        _closeHit = new Rectangle(861, 8, 30, 28);
        if (_hover == _closeHit && !_running)
        {
            using var brush = new SolidBrush(Color.FromArgb(40, GcColors.Danger));
            using var path = GcDraw.RoundedRect(_closeHit, 6);
            g.FillPath(brush, path);
        }
        using (var pen = RoundPen(_running ? GcColors.TextLow : GcColors.TextMid, 1.5f))
        {
            g.DrawLine(pen, 873, 19, 879, 25);
            g.DrawLine(pen, 879, 19, 873, 25);
        }

        // Hit rectangles are cleared every paint, so only the buttons drawn for the current step
        // respond.
        _primaryHit = _browseHit = _saveReportHit = _cancelHit = _backHit = _keepHit = Rectangle.Empty;
        // No Bratelix action is clickable while work runs. The draw methods below may narrow this
        // further.
        _primaryEnabled = !_running;
        switch (Kind)
        {
            case "ready": DrawBratelixLocation(g); break;
            case "confirm": DrawBratelixRemoval(g); break;
            case "installing": DrawBratelixProgress(g); break;
            case "done": DrawBratelixDone(g); break;
        }
    }

    private static Pen RoundPen(Color color, float width) => new(color, width)
    {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round,
        LineJoin = LineJoin.Round,
    };

    private void DrawBratelixHeading(Graphics g, string text, int y) =>
        Txt(g, text, FP(17f, GcWeight.ExtraBold), new Rectangle(28, y, 844, 29), GcColors.Text,
            TextFormatFlags.RightToLeft | CenteredText, false);

    private void DrawBratelixLocation(Graphics g)
    {
        DrawBratelixHeading(g, UsingSuggestedPath ? BratelixText("مسیر پیشنهادی", "Suggested folder") : BratelixText("محل نصب", "Installing in"), 376);

        string path = _installPath.Length > 0 ? _installPath : "—";
        var pathFont = FL(14f, GcWeight.Medium);
        // The path width is kept between 16 and 538 px. Longer paths are shortened by
        // PathEllipsis.
        int pathW = Math.Clamp(MeasureDesign(path, pathFont) + 4, 16, 538);
        // The path text and the 34 px button with its 9 px gap are centred as one group. Example:
        // a 300 px path gives (900 − 300 − 43) / 2 = 278.
        int pathX = (WinW - pathW - 9 - 34) / 2;
        Txt(g, path, pathFont, new Rectangle(pathX, 409, pathW, 34), GcColors.Text, TextFormatFlags.PathEllipsis | CenteredText, false);

        _browseHit = new Rectangle(pathX + pathW + 9, 409, 34, 34);
        using (var btn = GcDraw.RoundedRect(_browseHit, 8))
        using (var brush = new SolidBrush(_hover == _browseHit ? GcColors.VioletDim : GcColors.Base))
        using (var pen = new Pen(_hover == _browseHit ? BratelixHighlight : HairStrong))
        {
            g.FillPath(brush, btn);
            g.DrawPath(pen, btn);
        }
        using (var pen = RoundPen(BratelixHighlight, 1.4f))
        {
            int px = _browseHit.X + 10, py = _browseHit.Y + 10;
            g.DrawPolygon(pen, new[]
            {
                new Point(px, py + 13), new Point(px + 1, py + 9), new Point(px + 10, py),
                new Point(px + 13, py + 3), new Point(px + 4, py + 12),
            });
            g.DrawLine(pen, px + 8, py + 2, px + 11, py + 5);
        }
        DrawFolderFocus(g, _browseHit);

        var disk = DiskInfoForInstall();
        bool lowSpace = NotEnoughSpace();
        string warning = _locationError?.Text
            ?? (_installPath.Length == 0
                ? BratelixText("یک پوشه برای نصب انتخاب کن.", "Choose an installation folder.")
                : lowSpace ? BratelixText("فضای این درایو برای نصب کافی نیست.", "This drive does not have enough free space.") : null);
        if (warning != null)
            Txt(g, warning, FP(14f), new Rectangle(100, 442, 700, _locationError is null ? 40 : 29), GcColors.Warning,
                TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter, false);
        else if (disk.Total > 0)
            Txt(g, FmtSize(disk.Free) + " free on drive " + disk.Letter + ":", FL(13f), new Rectangle(100, 448, 700, 26), GcColors.TextMid, CenteredText, false);

        if (_locationError is { } error)
            Txt(g, error.Detail, FL(12f), new Rectangle(100, 470, 700, 16), GcColors.Warning, TextFormatFlags.PathEllipsis | CenteredText, false);

        _primaryEnabled = _installPath.Length > 0 && !lowSpace;
        DrawBratelixActionWithSupport(g, PrimaryLabel);
    }

    private void DrawBratelixRemoval(Graphics g)
    {
        DrawBratelixHeading(g, BratelixText("حذف فونیکس گاردین", "Uninstall Phoenix Guardian"), 410);
        string label = BratelixText("تنظیمات و پروفایل\u200Cها بمونن", "Keep settings and profiles");
        int width = MeasureDesign(label, FP(14f)) + 33;
        _keepHit = new Rectangle((WinW - width) / 2, 447, width, 25);
        var box = new Rectangle(UiLang.IsEn ? _keepHit.X : _keepHit.Right - 21, _keepHit.Y + 2, 21, 21);
        using (var path = GcDraw.RoundedRect(box, 6))
        using (var brush = new SolidBrush(_keepData ? GcColors.Violet : GcColors.Surface))
        using (var pen = new Pen(_hover == _keepHit ? BratelixHighlight : HairStrong))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        if (_keepData) GcDraw.Check(g, box, GcColors.Text, CheckInBox, 0.17f, 1f);
        Txt(g, label, FP(14f), new Rectangle(UiLang.IsEn ? _keepHit.X + 30 : _keepHit.X, _keepHit.Y, width - 30, 25), GcColors.Text, CenteredText, false);
        DrawBratelixAction(g, PrimaryLabel);
    }

    private void DrawBratelixProgress(Graphics g)
    {
        if (_failed)
        {
            DrawBratelixHeading(g, BratelixText("عملیات متوقف شد", "Setup paused"), 396);
            string message = RuntimeBlock?.Message ?? AssetBlock?.Message ?? _failMsg ?? "";
            Txt(g, message, FP(14f), new Rectangle(112, 429, 676, 54), GcColors.Warning,
                TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            DrawBratelixActionWithSupport(g, PrimaryLabel);
            return;
        }

        _primaryEnabled = false;
        DrawBratelixHeading(g, _uninstall
            ? BratelixText("در حال حذف", "Uninstalling")
            : IsUpgrade ? BratelixText("در حال به\u200Cروزرسانی", "Updating") : BratelixText("در حال نصب", "Installing"), 444);

        var bar = new Rectangle(230, 512, 440, 5);
        string status = _log.Count > 0 ? _log[^1].Text : BratelixText("در حال آماده\u200Cسازی…", "Preparing…");
        var align = UiLang.IsEn ? TextFormatFlags.Left : TextFormatFlags.RightToLeft | TextFormatFlags.Right;
        Txt(g, SplitCheck(status).Text, FP(14f), new Rectangle(bar.X + (UiLang.IsEn ? 0 : 62), 478, 378, 24), GcColors.TextMid,
            align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var pctBox = new Rectangle(UiLang.IsEn ? bar.Right - 56 : bar.X, 478, 56, 24);
        Txt(g, _pctText, FL(14f, GcWeight.DemiBold), pctBox, GcColors.Text, CenteredText, false);

        using var track = GcDraw.RoundedRect(bar, 3);
        using var trackBrush = new SolidBrush(GcColors.HairlineStrong);
        g.FillPath(trackBrush, track);
        // Example: 48% of a 440 px bar fills 211 px. In Persian the fill grows from the right
        // edge.
        int fill = (int)Math.Round(bar.Width * Math.Clamp(_progress, 0, 100) / 100d);
        if (fill == 0) return;
        using var fillBrush = new SolidBrush(BratelixHighlight);
        var state = g.Save();
        g.SetClip(track, CombineMode.Intersect);
        g.FillRectangle(fillBrush, UiLang.IsEn ? bar.X : bar.Right - fill, bar.Y, fill, bar.Height);
        g.Restore(state);
    }

    private void DrawBratelixDone(Graphics g)
    {
        bool serviceIssue = !_uninstall && Installer.ServiceStartCode != 0;
        DrawBratelixHeading(g, _uninstall ? BratelixText("حذف شد!", "Uninstalled") : BratelixText("تموم شد!", "All done!"),
            serviceIssue || RebootOffer ? 392 : 446);
        if (serviceIssue || RebootOffer)
        {
            string message = serviceIssue
                ? Installer.ServiceDoneMessage(Installer.ServiceStartCode)
                : BratelixText("برای کامل شدن حذف، ویندوز را ری\u200Cاستارت کن.", "Restart Windows to finish uninstalling.");
            Txt(g, message, FP(14f), new Rectangle(112, 425, 676, 60), GcColors.Warning,
                TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        if (RebootOffer)
        {
            _cancelHit = new Rectangle(295, 488, 148, 42);
            DrawButton(g, _cancelHit, "بعدا", GcColors.Surface, HairStrong, GcColors.Text, GcWeight.Regular);
        }
        if (_uninstall)
        {
            DrawBratelixAction(g, PrimaryLabel, RebootOffer ? 81 : 0);
            return;
        }
        DrawBratelixActionWithSupport(g, BratelixText("اجرای برنامه", "Launch app"));
    }

    private void DrawBratelixActionWithSupport(Graphics g, string label)
    {
        if (!CanSaveSupportReport)
        {
            DrawBratelixAction(g, label);
            return;
        }
        int width = Math.Max(148, MeasureDesign(SupportReportLabel, FP(14f)) + 44);
        // The report button (at least 148 px) and the 148 px primary button are centred together
        // with a 14 px gap.
        _saveReportHit = new Rectangle((WinW - width - 148 - 14) / 2, 488, width, 42);
        DrawSupportReportButton(g);
        // DrawBratelixAction places the button at 376 plus the offset, so this puts the primary
        // button 14 px right of the report button.
        DrawBratelixAction(g, label, _saveReportHit.Right + 14 - 376);
    }

    private void DrawBratelixAction(Graphics g, string label, int offset = 0)
    {
        _primaryHit = new Rectangle(376 + offset, 488, 148, 42);
        DrawButton(g, _primaryHit, label, _primaryEnabled ? GcColors.Violet : GcColors.Surface, Color.Transparent,
            _primaryEnabled ? GcColors.Text : GcColors.TextLow, GcWeight.DemiBold);
    }

    // ---------- رسم کلاسیک ----------

    private void DrawR(Graphics g, string text, Font f, int rightX, int y, Color c, int maxW = 400) =>
        Txt(g, text, f, new Rectangle(rightX - maxW, y, maxW, f.Height + 6), c,
            TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right);

    private void DrawL(Graphics g, string text, Font f, int leftX, int y, Color c, int maxW = 400) =>
        Txt(g, text, f, new Rectangle(leftX, y, maxW, f.Height + 6), c,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine, false);

    private void DrawLR(Graphics g, string text, Font f, int rightX, int y, Color c, int maxW = 200) =>
        Txt(g, text, f, new Rectangle(rightX - maxW, y, maxW, f.Height + 6), c,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right, false);

    private static bool IsPersianLine(string s)
    {
        foreach (var ch in s)
        {
            if (ch is >= '\u0600' and <= '\u06FF') return true;
            // A line counts as Persian if an Arabic-block character comes before any Latin letter.
            if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z') return false;
        }
        return false;
    }

    private void DrawTitleBar(Graphics g)
    {
        var bar = new Rectangle(0, 0, WinW, BodyTop);
        using (var brush = new SolidBrush(Theme.GcColors.Elevated)) g.FillRectangle(brush, bar);
        using (var pen = new Pen(Hair)) g.DrawLine(pen, 0, BodyTop, WinW, BodyTop);

        const int cy = 15, d = 13;
        int minX = 875, closeX = minX - 9 - d;
        if (_mirror) (minX, closeX) = (closeX, minX);
        _minHit = new Rectangle(minX - 3, cy - 3, 19, 19);
        _closeHit = new Rectangle(closeX - 3, cy - 3, 19, 19);
        using (var b = new SolidBrush(_hover == _minHit ? Theme.GcColors.TextLow : HairStrong)) g.FillEllipse(b, minX, cy, d, d);
        using (var b = new SolidBrush(Color.FromArgb(_hover == _closeHit ? 255 : 255 * 3 / 4, Theme.GcColors.Danger))) g.FillEllipse(b, closeX, cy, d, d);
        if (_hover == _closeHit) using (var p = new Pen(Theme.GcColors.Danger, 1.5f)) g.DrawEllipse(p, closeX - 1, cy - 1, d + 2, d + 2);
        if (_hover == _minHit) using (var p = new Pen(Theme.GcColors.TextLow, 1.5f)) g.DrawEllipse(p, minX - 1, cy - 1, d + 2, d + 2);

        if (_mark is not null) g.DrawImage(_mark, 12, 12, 20, 20);
        DrawL(g, _uninstall ? "Phoenix Guardian Uninstall" : "Phoenix Guardian Setup", FL(13f, GcWeight.DemiBold), 41, 13, TextMid, 260);
    }

    private void DrawRail(Graphics g)
    {
        var rail = new Rectangle(ContentW, BodyTop, RailW, WinH - BodyTop);
        using (var b = new LinearGradientBrush(rail, Color.FromArgb(20, 16, 25), Theme.GcColors.Base, 90f)) g.FillRectangle(b, rail);
        using (var pen = new Pen(Hair)) g.DrawLine(pen, ContentW, BodyTop, ContentW, WinH);

        int rightX = WinW - 22, leftX = ContentW + 22, y = BodyTop + 26;
        if (_mark is not null) Upright(g, new RectangleF(rightX - 34, y, 34, 34), (gg, r) => gg.DrawImage(_mark, r));
        DrawR(g, "Phoenix Guardian", FP(15f, GcWeight.Bold), rightX - 34 - 11, y, Theme.GcColors.Text, 150);
        DrawR(g, "v" + Installer.DisplayVersion() + " · x64", FL(11f, GcWeight.Regular), rightX - 34 - 11, y + 20, TextLow, 150);

        int ry = y + 34 + 24;
        for (int i = 0; i < _railLabels.Length; i++)
        {
            bool done = i < _step, cur = i == _step;
            float t = done ? MarkT(_railAt[i]) : 1f; // گامی که تازه تیک خورده کم‌کم از «فعال» به «انجام‌شده» می‌ره.
            float ease = EaseOut(t);
            if (cur || (done && t < 1f))
            {
                using var path = Theme.GcDraw.RoundedRect(new Rectangle(leftX - 8, ry, 216, 34), 8);
                using var bg = new SolidBrush(cur ? Theme.GcColors.VioletDim : Color.FromArgb((int)(255f * (1f - ease)), Theme.GcColors.VioletDim));
                g.FillPath(bg, path);
            }

            int bx = rightX - 26, by = ry + 4;
            Color dot, ring, dotFg, txt;
            if (cur)
            {
                dot = Theme.GcColors.Violet; ring = Theme.GcColors.Violet; dotFg = Color.White;
                txt = Theme.GcColors.Text;
            }
            else if (done)
            {
                dot = Mix(Theme.GcColors.Violet, Theme.GcColors.SuccessDim, ease);
                ring = Mix(Theme.GcColors.Violet, Theme.GcColors.Success, ease);
                dotFg = Mix(Color.White, Theme.GcColors.Success, ease);
                txt = Mix(Theme.GcColors.Text, TextMid, ease);
            }
            else
            {
                dot = Theme.GcColors.Elevated; ring = HairStrong; dotFg = TextLow; txt = TextLow;
            }
            using (var b = new SolidBrush(dot)) g.FillEllipse(b, bx, by, 26, 26);
            using (var p = new Pen(ring, 1.5f)) g.DrawEllipse(p, bx, by, 26, 26);
            if (done)
            {
                if (t < 0.45f)
                    Txt(g, ToFa(i + 1), FP(12f, GcWeight.Bold), new Rectangle(bx, by, 26, 26), Color.FromArgb((int)(255f * (1f - t / 0.45f)), Color.White),
                        TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Upright(g, new RectangleF(bx, by, 26, 26), (gg, r) =>
                    Theme.GcDraw.Check(gg, r, dotFg, CheckInCircle, 0.17f, EaseOut((t - 0.2f) / 0.8f)));
            }
            else
                Txt(g, ToFa(i + 1), FP(12f, GcWeight.Bold), new Rectangle(bx, by, 26, 26), dotFg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            DrawR(g, _railLabels[i], FP(13.5f, cur ? GcWeight.Bold : GcWeight.Medium), bx - 11, ry + 5, txt, 154);
            ry += 40;
        }

        int bottom = 490;
        using (var pen = new Pen(Hair)) g.DrawLine(pen, leftX, bottom - 12, rightX, bottom - 12);
        DrawR(g, "سازنده: EvleLix", FP(12f), rightX, bottom, TextLow, 200);
        DrawLR(g, "evlelix.com", FL(11f), rightX, bottom + 18, TextLow, 200);
    }

    private static string ToFa(int n)
    {
        var s = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (UiLang.IsEn) return s;
        var sb = new StringBuilder(s.Length);
        // Each ASCII digit is offset into the Persian digit range. This assumes `s` holds only
        // digits, which holds for a non-negative int.
        foreach (var c in s) sb.Append((char)('۰' + (c - '0')));
        return sb.ToString();
    }

    private static string FaVer()
    {
        var s = Installer.DisplayVersion();
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c == '.' ? '٫' : c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c);
        return sb.ToString();
    }

    /// <summary>
    /// Each step is painted into a bitmap at scale 1 with a fresh font cache, so the images do not
    /// depend on the display DPI.
    /// </summary>
    internal static int RenderShots(string dir, bool uninstall)
    {
        Directory.CreateDirectory(dir);
        using var win = new SetupWindow(uninstall);
        win.CreateControl();
        for (int i = 0; i < win._flow.Length; i++)
        {
            win._step = i;
            if (win.Kind is "installing" or "removing")
            {
                win._progress = 48;
                win._pctText = "48%";
                win._log.Clear();
                string[] sampleStatus =
                [
                    "آماده‌سازی نصب و بستن نسخه‌ای که بازه…",
                    "مرورگر داخلی ویندوز از قبل نصبه ✓",
                    "کپی فایل‌های برنامه…",
                    "راه‌اندازی سرویس کنترل شبکه…",
                ];
                foreach (var s in sampleStatus) win._log.Add((s, ToneOf(s)));
            }
            if (win.Kind == "done") win._installDone = true;
            win._scale = 1f;
            win._devFonts.Clear();
            using var bmp = new Bitmap(WinW, WinH);
            using (var g = Graphics.FromImage(bmp)) win.OnPaint(new WinForms.PaintEventArgs(g, new Rectangle(0, 0, WinW, WinH)));
            bmp.Save(Path.Combine(dir, $"{i}_{win.Kind}.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        return 0;
    }

    private void DrawContent(Graphics g)
    {
        var area = new Rectangle(0, BodyTop, ContentW, FooterTop - BodyTop);
        var clip = g.Clip;
        g.SetClip(area);
        switch (Kind)
        {
            case "welcome": DrawWelcome(g); break;
            case "license": DrawLicense(g); break;
            case "location": DrawLocation(g); break;
            case "confirm": DrawConfirm(g); break;
            case "ready": DrawReady(g); break;
            case "installing": DrawInstalling(g); break;
            case "done": DrawDone(g); break;
        }
        g.Clip = clip;
    }

    private void DrawWrap(Graphics g, string text, Font f, Rectangle r, Color c) =>
        Txt(g, text, f, r, c, TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.Right);

    private void DrawWelcome(Graphics g)
    {
        int y = ContentTop;
        DrawR(g, IsUpgrade ? "به\u200Cروزرسانی Phoenix Guardian" : "نصب Phoenix Guardian", FP(26f, GcWeight.ExtraBold), InnerRight, y, GcColors.Text, InnerW);
        y += 44;
        DrawWrap(g, IsUpgrade
                ? "نسخه " + FaVer() + " داره جای نسخه\u200Cی نصب\u200Cشده رو می\u200Cگیره. تنظیمات و پروفایل\u200Cهات سرجاشون می\u200Cمونن."
                : "Phoenix Guardian " + FaVer() + " روی سیستمت نصب می\u200Cشه. یه دستیار کامل برای بازی و کنترل سیستم که از تلگرام هم بهش دسترسی داری.",
            FP(15f), new Rectangle(InnerRight - 460, y, 460, 72), TextMid);
        y += 78;
        y = FeatureCard(g, y, CardIcon.Spark, "بازی روون\u200Cتر، سیستم خنک\u200Cتر", "حالت گیمینگ، تنظیم کارت گرافیک و فن، پایداری پینگ");
        y += 12;
        y = FeatureCard(g, y, CardIcon.Diamond, "هرچی لازمه، جلوی چشمت", "FPS و دما روی بازی، ضبط صفحه و ذخیره هایلایت");
        y += 12;
        y = FeatureCard(g, y, CardIcon.Refresh, "از تلگرام هم دستت بهش می\u200Cرسه", "دستور بده، هشدار بگیر، حتی وقتی پای سیستم نیستی");
        y += 18;
        DrawR(g, "بهتره قبل از ادامه بازی یا برنامه سنگینی باز نباشه.", FP(13f), InnerRight, y, TextLow, 460);
    }

    private int FeatureCard(Graphics g, int y, CardIcon icon, string title, string sub)
    {
        const int w = 460, h = 62;
        using (var path = GcDraw.RoundedRect(new Rectangle(InnerRight - w, y, w, h), 10))
        using (var brush = new SolidBrush(GcColors.Surface))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        int ix = InnerRight - 16 - 30, iy = y + 16;
        using (var path = GcDraw.RoundedRect(new Rectangle(ix, iy, 30, 30), 8))
        using (var brush = new SolidBrush(GcColors.VioletDim))
            g.FillPath(brush, path);

        var iconRect = new RectangleF(ix, iy, 30, 30);
        switch (icon)
        {
            case CardIcon.Spark:
                GcDraw.Spark(g, iconRect, GcColors.Violet, 0.62f);
                break;
            case CardIcon.Diamond:
                GcDraw.Diamond(g, iconRect, GcColors.Violet, 0.47f, 0.8f);
                break;
            default:
                GcDraw.Refresh(g, iconRect, GcColors.Violet, 0.6f, 0.15f);
                break;
        }

        int textRight = ix - 12;
        DrawR(g, title, FP(14f, GcWeight.DemiBold), textRight, y + 12, GcColors.Text, w - 60);
        DrawR(g, sub, FP(13f), textRight, y + 34, TextLow, w - 60);
        return y + h;
    }

    private void DrawLicense(Graphics g)
    {
        int y = ContentTop;
        DrawR(g, "قوانین و شرایط استفاده", FP(20f, GcWeight.ExtraBold), InnerRight, y, GcColors.Text, InnerW);
        y += 34;
        DrawR(g, "قبل از ادامه یه نگاهی به این موارد بنداز.", FP(13f), InnerRight, y, TextLow, InnerW);
        y += 26;

        int boxBottom = FooterTop - 34 - 44;
        var box = new Rectangle(InnerLeft, y, InnerW, boxBottom - y);
        _licBox = box;
        using (var path = GcDraw.RoundedRect(box, 8))
        using (var brush = new SolidBrush(GcColors.Surface))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        const TextFormatFlags wrap = TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.Right;
        string text = "۱. با نصب برنامه، این شرایط رو قبول می\u200Cکنی. برنامه همون\u200Cطور که هست ارائه می\u200Cشه.\n\n۲. حریم خصوصی. بدون اینکه خودت بخوای از صفحه\u200Cات عکس یا فیلم گرفته نمی\u200Cشه. ضبط صفحه و ذخیره هایلایت فقط با دستور خودت شروع می\u200Cشن و فایلش روی سیستم خودت می\u200Cمونه. کیبورد و ماوست خونده نمی\u200Cشه و به فایل\u200Cهای بازی هم دست زده نمی\u200Cشه.\n\n۳. چی به سرور ما می\u200Cرسه. وضعیت اشتراک و دستگاهت، خلاصه\u200Cی بازی\u200Cهات (اسم بازی، مدت، میانگین FPS) که خودت هم توی تب مانیتورینگ و تایم\u200Cپلی می\u200Cبینیش، و یه بسته لاگ فنی وقتی برنامه به خطای مهمی می\u200Cخوره یا قابلیت سنگینی مثل تنظیم پیشرفته کارت گرافیک اجرا می\u200Cشه. گزارش باگ و عکسش هم فقط وقتی می\u200Cرسه که خودت بفرستی. داده خام فریم\u200Cبه\u200Cفریم هیچ\u200Cوقت آپلود نمی\u200Cشه.\n\n۴. کنترل اینترنت. بخش «دسترسی اینترنت» یه درایور سیستمی نصب می\u200Cکنه تا بتونی جلوی اینترنت هر برنامه\u200Cای رو بگیری. استفاده ازش کاملا اختیاریه.\n\n۵. آپدیت. برنامه آپدیت\u200Cهاش رو خودش می\u200Cگیره و نصب می\u200Cکنه.";
        var font = FP(13f);
        var area = new Rectangle(box.X + 18, box.Y + 16, box.Width - 36 - 12, box.Height - 32);
        text = Tx(text);
        int textH = (int)Math.Ceiling((double)(WinForms.TextRenderer.MeasureText(g, text, DevFont(font),
            new Size(Dev(area).Width, int.MaxValue), EnFlags(wrap)).Height / _scale));
        // The overflow is the measured text height beyond the visible area, and the scroll offset
        // is re-clamped each paint in case the text height changed. Example: 420 px of text in a
        // 300 px area gives 120.
        _licOverflow = Math.Max(0, textH - area.Height);
        _licScroll = Math.Clamp(_licScroll, 0, _licOverflow);
        TxtClipped(g, text, font, new Rectangle(area.X, area.Y - _licScroll, area.Width, textH + 8), Rectangle.Inflate(box, -1, -1), TextMid, wrap);

        if (_licOverflow > 0)
        {
            var track = new RectangleF(box.X + 8, box.Y + 12, 3, box.Height - 24);
            using (var path = GcDraw.RoundedRectF(track, 1.5f))
            using (var brush = new SolidBrush(Hair))
                g.FillPath(brush, path);
            // The thumb is sized by the visible share of the text, but never below 26 px. Example:
            // a 330 px track with a 300 px area and 120 px overflow gives 330 × 300 / 420 ≈ 236.
            float thumbH = Math.Max(26f, track.Height * area.Height / (area.Height + _licOverflow));
            float thumbY = track.Y + (track.Height - thumbH) * ((float)_licScroll / _licOverflow);
            using (var path = GcDraw.RoundedRectF(new RectangleF(track.X, thumbY, 3, thumbH), 1.5f))
            using (var brush = new SolidBrush(HairStrong))
                g.FillPath(brush, path);
        }

        DrawCheckRow(g, boxBottom + 14, _accepted, "شرایط رو می\u200Cپذیرم", out _acceptHit);
    }

    private void DrawCheckRow(Graphics g, int y, bool on, string label, out Rectangle hit)
    {
        const int size = 22;
        int boxX = InnerRight - size;
        hit = new Rectangle(InnerRight - 260, y - 2, 260, size + 4);
        bool hot = _hover == hit;
        var onColor = hot ? Lighten(GcColors.Violet, 0.14) : GcColors.Violet;
        using (var path = GcDraw.RoundedRect(new Rectangle(boxX, y, size, size), 6))
        using (var brush = new SolidBrush(on ? onColor : Color.Transparent))
        using (var pen = new Pen(on ? onColor : hot ? Lighten(HairStrong, 0.45) : HairStrong, 1.5f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        if (on)
            Upright(g, new RectangleF(boxX, y, size, size), (gg, r) =>
                GcDraw.Check(gg, r, Color.White, CheckInBox, 0.17f, 1f));
        DrawR(g, label, FP(14f), boxX - 10, y + 1, GcColors.Text, 300);
    }

    private void DrawLocation(Graphics g)
    {
        int y = ContentTop;
        string title = HasUpgradeFolderChoice
            ? (UiLang.IsEn ? "Choose the installation folder" : "محل نصب را انتخاب کن")
            : "کجا نصب بشه؟";
        DrawR(g, title, FP(20f, GcWeight.ExtraBold), InnerRight, y, GcColors.Text, InnerW);
        y += 34;

        string hint = _installPath.Length == 0
            ? (UiLang.IsEn
                ? "Setup couldn't find a suitable folder. Choose an installation folder to continue."
                : "مسیر مناسبی پیدا نشد. برای ادامه یک پوشه نصب انتخاب کن.")
            : IsUpgrade && UsingSuggestedPath && !UsingSameDriveSuggestion
                ? (UiLang.IsEn
                    ? "Setup couldn't find a suitable folder on the previous drive. Continue with the suggested folder or choose another."
                    : "روی درایو قبلی پوشه مناسبی پیدا نشد. می\u200Cتونی با مسیر پیشنهادی ادامه بدی یا پوشه دیگری انتخاب کنی.")
                : HasUpgradeFolderChoice
                    ? (UiLang.IsEn
                        ? "Check the installation folder. Your settings and profiles will stay."
                        : "پوشه نصب را بررسی کن. تنظیمات و پروفایل\u200Cهات حفظ می\u200Cشن.")
                    : "اگه پوشه پیش\u200Cفرض اوکیه همینو بذار، وگرنه یکی دیگه انتخاب کن.";
        DrawWrap(g, hint, FP(14f), new Rectangle(InnerLeft, y, InnerW, 46), TextMid);
        y += 50;

        string label = UsingSuggestedPath ? (UiLang.IsEn ? "Suggested folder" : "مسیر پیشنهادی") : "پوشه نصب";
        DrawR(g, label, FP(14f, GcWeight.Bold), InnerRight, y, GcColors.Text, InnerW);
        y += 26;

        string browse = _installPath.Length == 0
            ? (UiLang.IsEn ? "Choose folder" : "انتخاب پوشه")
            : HasUpgradeFolderChoice ? FolderPickerLabel : "مرور…";
        int bw = MeasureDesign(browse, FP(14f)) + 36;
        _browseHit = new Rectangle(InnerRight - bw, y, bw, 44);
        bool hot = _hover == _browseHit;
        using (var path = GcDraw.RoundedRect(_browseHit, 8))
        using (var brush = new SolidBrush(hot ? Lighten(GcColors.Elevated, 0.14) : GcColors.Elevated))
        using (var pen = new Pen(hot ? Lighten(HairStrong, 0.3) : HairStrong, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        Txt(g, browse, FP(14f), _browseHit, GcColors.Text,
            TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        DrawFolderFocus(g, _browseHit);

        var field = new Rectangle(InnerLeft, y, _browseHit.Left - 10 - InnerLeft, 44);
        using (var path = GcDraw.RoundedRect(field, 8))
        using (var brush = new SolidBrush(GcColors.Surface))
        using (var pen = new Pen(HairStrong, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        Txt(g, _installPath.Length == 0 ? "—" : "📁 " + _installPath, FL(13f),
            new Rectangle(field.X + 14, field.Y, field.Width - 20, field.Height), GcColors.Text,
            TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter, false);
        y += 60;

        if (_locationError is { } error)
        {
            DrawWrap(g, error.Text, FP(14f), new Rectangle(InnerLeft, y, InnerW, 27), GcColors.Warning);
            Txt(g, error.Detail, FL(12f), new Rectangle(InnerLeft, y + 25, InnerW, 17), GcColors.Warning,
                TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine, false);
            y += 44;
        }

        if (_installPath.Length == 0)
        {
            _desktopHit = Rectangle.Empty;
            return;
        }

        var card = new Rectangle(InnerLeft, y, InnerW, 86);
        using (var path = GcDraw.RoundedRect(card, 10))
        using (var brush = new SolidBrush(GcColors.Surface))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        var disk = DiskInfoForInstall();
        bool known = disk.Total > 0;
        bool lowSpace = NotEnoughSpace();
        DrawR(g, UiLang.IsEn ? "Space required" : "فضای لازم برای نصب", FP(14f), card.Right - 18, card.Y + 14, TextMid, 300);
        DrawL(g, Installer.EstimatedInstallMb + " MB", FL(13f, GcWeight.DemiBold), card.X + 18, card.Y + 14, GcColors.Text, 120);

        var meter = new Rectangle(card.X + 18, card.Y + 40, card.Width - 36, 8);
        using (var path = GcDraw.RoundedRectF(new RectangleF(meter.X, meter.Y, meter.Width, meter.Height), 4f))
        using (var brush = new SolidBrush(GcColors.Elevated))
            g.FillPath(brush, path);
        if (known)
        {
            // Used space is clamped to 2–100%, so a nearly empty drive still shows a visible
            // sliver.
            float used = (float)((double)(disk.Total - disk.Free) / disk.Total);
            if (used < 0.02f) used = 0.02f;
            else if (used > 1f) used = 1f;
            float fillW = meter.Width * used;
            using var path = GcDraw.RoundedRectF(new RectangleF(meter.Right - fillW, meter.Y, fillW, meter.Height), 4f);
            using var brush = new SolidBrush(lowSpace ? GcColors.Danger : GcColors.Violet);
            g.FillPath(brush, path);
        }

        DrawR(g, (UiLang.IsEn ? "Free space on drive " : "فضای خالی درایو ") + disk.Letter, FP(14f), card.Right - 18, card.Y + 55, TextMid, 240);
        DrawL(g, known ? FmtSize(disk.Free) : "—", FL(14f), card.X + 18, card.Y + 55, lowSpace ? GcColors.Danger : GcColors.Text, 140);

        y = card.Bottom + 18;
        DrawCheckRow(g, y, _desktopIcon, "آیکون روی دسکتاپ بساز", out _desktopHit);
        y += 34;
        if (lowSpace)
            DrawWrap(g, "جای خالی این درایو کمتر از چیزیه که نصب لازم داره. یه مقدار جا باز کن یا درایو دیگه\u200Cای انتخاب کن.",
                FP(13f), new Rectangle(InnerLeft, y, InnerW, 46), GcColors.Danger);
    }

    private (long Free, long Total, string Letter) DiskInfoForInstall()
    {
        string root;
        try { root = Path.GetPathRoot(Path.GetFullPath(_installPath)) ?? ""; }
        catch { root = ""; }
        // Without a drive letter in the root, such as a UNC path or an empty one, the label falls
        // back to "C". The space figures still come from the real root.
        string letter = root.Length >= 1 && char.IsLetter(root[0]) ? char.ToUpperInvariant(root[0]).ToString() : "C";
        // Drive space is queried only when the root changes. The UI calls this on every paint and
        // pointer move. On failure, or a drive that is not ready, both values stay 0, which
        // callers treat as "unknown".
        if (!string.Equals(root, _diskRootCached, StringComparison.OrdinalIgnoreCase))
        {
            _diskRootCached = root;
            _diskFree = _diskTotal = 0;
            try
            {
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    _diskFree = drive.AvailableFreeSpace;
                    _diskTotal = drive.TotalSize;
                }
            }
            catch { }
        }
        return (_diskFree, _diskTotal, letter);
    }

    private static string FmtSize(long bytes)
    {
        // One decimal is shown from 1 GB up, otherwise whole MB. Example: 1,610,612,736 bytes
        // gives "1.5 GB".
        double gb = bytes / 1073741824d;
        if (gb >= 1d) return gb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        return (bytes / 1048576d).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    private void DrawConfirm(Graphics g)
    {
        int y = ContentTop;
        DrawR(g, "حذف Phoenix Guardian", FP(20f, GcWeight.ExtraBold), InnerRight, y, GcColors.Text, InnerW);
        y += 34;
        DrawWrap(g, "برنامه، سرویس کمکی و میان\u200Cبرها از سیستمت پاک می\u200Cشن. این کار برگشت\u200Cپذیر نیست.",
            FP(13.5f), new Rectangle(InnerRight - 460, y, 460, 50), TextMid);
        y += 58;
        DrawCheckRow(g, y, _keepData, "تنظیمات و پروفایل\u200Cهام بمونه", out _keepHit);
        y += 32;
        DrawWrap(g, _keepData
                ? "اگه دوباره نصبش کنی، همه\u200Cچی همون\u200Cجوری که بود برمی\u200Cگرده."
                : "همه\u200Cچی پاک می\u200Cشه، حتی پروفایل\u200Cهای گیمینگ و نتیجه اسکن\u200Cهات.",
            FP(12.5f), new Rectangle(InnerRight - 460, y, 460, 40), _keepData ? TextLow : GcColors.Warning);
    }

    private void DrawReady(Graphics g)
    {
        int y = ContentTop;
        DrawR(g, "همه\u200Cچی آماده\u200Cست", FP(20f, GcWeight.ExtraBold), InnerRight, y, GcColors.Text, InnerW);
        y += 34;

        string note = UsingSameDriveSuggestion
            ? (UiLang.IsEn
                ? "Setup found a new folder on the same drive. Your profiles and settings will stay."
                : "نصاب روی همان درایو پوشه تازه\u200Cای پیدا کرد. تنظیمات و پروفایل\u200Cهات حفظ می\u200Cشن.")
            : IsUpgrade && string.Equals(_installPath, _priorInstall, StringComparison.OrdinalIgnoreCase)
                ? (UiLang.IsEn
                    ? "The update will use the previous folder. Your profiles and settings will stay."
                    : "نسخه جدید در همان پوشه قبلی نصب می\u200Cشه. تنظیمات و پروفایل\u200Cهات حفظ می\u200Cشن.")
                : IsUpgrade
                    ? (UiLang.IsEn ? "Your profiles and settings will stay." : "تنظیمات و پروفایل\u200Cهات حفظ می\u200Cشن.")
                    : "اگه موارد زیر درسته «" + ActionNoun + "» رو بزن، وگرنه برگرد و عوضش کن.";
        DrawWrap(g, note, FP(14f), new Rectangle(InnerLeft, y, InnerW, 48), TextMid);
        y += 50;

        var box = new Rectangle(InnerLeft, y, InnerW, 172);

        void Row(int index, string label, string value, Color valueColor, bool last)
        {
            int rowY = box.Y + 6 + index * 40;
            DrawR(g, label, FP(14f), box.Right - 18, rowY + 10, TextMid, 180);
            DrawL(g, value, FL(13f, valueColor == GcColors.Violet ? GcWeight.DemiBold : GcWeight.Regular), box.X + 18, rowY + 11, valueColor, box.Width - 200);
            if (!last)
                using (var pen = new Pen(Hair, 1f)) g.DrawLine(pen, box.X + 18, rowY + 40, box.Right - 18, rowY + 40);
        }

        using (var path = GcDraw.RoundedRect(box, 10))
        using (var brush = new SolidBrush(GcColors.Surface))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        Row(0, UiLang.IsEn ? "Installation folder" : "مسیر نصب", _installPath, GcColors.Text, false);
        Row(1, "نسخه", IsUpgrade && _priorVer.Length > 0
            ? _priorVer + "  →  " + Installer.DisplayVersion() + " · x64"
            : Installer.DisplayVersion() + " · x64", GcColors.Text, false);
        Row(2, "حجم روی دیسک", Installer.EstimatedInstallMb + " MB", GcColors.Violet, false);

        // The fourth row is drawn by hand because its value is Persian text and needs RTL flags,
        // unlike Row's left-aligned Latin value.
        int lastY = box.Y + 6 + 3 * 40;
        DrawR(g, "آیکون دسکتاپ", FP(14f), box.Right - 18, lastY + 10, TextMid, 180);
        string iconState = _desktopIcon ? "ساخته می\u200Cشود" : "ساخته نمی\u200Cشود";
        var stateFont = FP(13f);
        Txt(g, iconState, stateFont, new Rectangle(box.X + 18, lastY + 11, box.Width - 200, stateFont.Height + 6),
            _desktopIcon ? GcColors.Text : TextLow,
            TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    private void DrawInstalling(Graphics g)
    {
        int y = ContentTop;
        string title = _failed ? ActionNoun + " ناتمام موند" : "در حال " + ActionNoun;
        DrawR(g, title, FP(20f, GcWeight.ExtraBold), InnerRight, y, _failed ? GcColors.Danger : GcColors.Text, InnerW);
        y += 44;

        bool indeterminate = !_failed && (_progressStatus == DesktopRuntimePrerequisite.Checking
            || _progressStatus == DesktopRuntimePrerequisite.Verifying
            || _progressStatus == DesktopRuntimePrerequisite.Installing);
        int pct = _progress;
        string pctText = _pctText;
        string status = _log.Count > 0 ? _log[^1].Text : "";
        // During a download the bar and percentage follow the download fraction instead of overall
        // progress.
        if (!_failed && (_showDownloadProgress || _progressStatus == DesktopRuntimePrerequisite.Downloading) && _progressPct >= 0)
        {
            pct = _progressPct;
            pctText = $"{_progressPct}%";
            status = _progressStatus ?? status;
        }

        if (_failed)
        {
            string message = RuntimeBlock?.Message ?? AssetBlock?.Message
                ?? "کارِ نیمه\u200Cتمام روی سیستمت اثری نمی\u200Cذاره. دکمهٔ «کپی گزارش خطا» رو بزن و متنش رو برامون بفرست.";
            DrawWrap(g, message, FP(14f), new Rectangle(InnerLeft, y - 4, InnerW, 44), TextMid);
            y += 34;
        }
        else
        {
            if (!indeterminate)
                DrawLR(g, pctText, FL(22f, GcWeight.ExtraBold), InnerRight, y - 6, GcColors.Text, 110);
            DrawStatusLeft(g, status, y, indeterminate ? InnerW : InnerW - 130);
            y += 34;
        }

        var bar = new Rectangle(InnerLeft, y, InnerW, 12);
        using (var path = GcDraw.RoundedRectF(new RectangleF(bar.X, bar.Y, bar.Width, bar.Height), 6f))
        using (var brush = new SolidBrush(GcColors.Elevated))
            g.FillPath(brush, path);

        float fillW = bar.Width * (indeterminate ? 0.22f : pct / 100f);
        if (fillW > 2f)
        {
            float x = _mirrorOn ? bar.Right - fillW : bar.X;
            if (indeterminate)
                x = bar.X + (bar.Width - fillW) * (1f - Math.Abs(2f * _shimmer - 1f));
            var fillRect = new RectangleF(x, bar.Y, fillW, bar.Height);
            using var path = GcDraw.RoundedRectF(fillRect, 6f);
            using var brush = new LinearGradientBrush(new RectangleF(bar.X, bar.Y, bar.Width, bar.Height),
                _failed ? GcColors.Danger : GcColors.Violet,
                _failed ? Color.FromArgb(255, 96, 88) : Color.FromArgb(143, 107, 255), 0f);
            g.FillPath(brush, path);
            if (!_failed && !indeterminate)
            {
                // The highlight band starts 60 px outside the fill and sweeps across it. The clip
                // keeps it inside the filled part.
                int sx = _mirrorOn
                    ? bar.Right - (int)(_shimmer * (bar.Width + 60))
                    : bar.X + (int)(_shimmer * (bar.Width + 60)) - 60;
                var clip = g.Clip;
                g.SetClip(Rectangle.Round(fillRect));
                using (var shine = new LinearGradientBrush(new Rectangle(sx, bar.Y, 60, bar.Height),
                    Color.FromArgb(0, 255, 255, 255), Color.FromArgb(90, 255, 255, 255), 0f))
                    g.FillRectangle(shine, new Rectangle(sx, bar.Y, 60, bar.Height));
                g.Clip = clip;
            }
        }
        y += 34;

        var logBox = new Rectangle(InnerLeft, y, InnerW, FooterTop - 34 - y);
        using (var path = GcDraw.RoundedRect(logBox, 8))
        using (var brush = new SolidBrush(Color.FromArgb(5, 5, 7)))
        using (var pen = new Pen(Hair, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // At least one log line is always shown, at 22 px each. Example: a 160 px box gives (160 −
        // 28) / 22 = 6 lines, the most recent ones.
        int visible = Math.Max(1, (logBox.Height - 28) / 22);
        int lineY = logBox.Y + 14;
        for (int i = Math.Max(0, _log.Count - visible); i < _log.Count; i++, lineY += 22)
            DrawLogLine(g, _log[i], logBox, lineY);
    }

    private void DrawLogLine(Graphics g, (string Text, LogTone Tone) line, Rectangle box, int y)
    {
        Color color = line.Tone switch
        {
            LogTone.Ok => GcColors.Success,
            LogTone.Warn => GcColors.Warning,
            _ => TextMid,
        };
        var (text, check) = SplitCheck(Tx(line.Text));
        int avail = box.Width - 32;
        bool persian = IsPersianLine(text);
        var font = persian ? FP(12.5f) : FL(12f);
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right;
        if (persian) flags |= TextFormatFlags.RightToLeft;
        int checkSize = check ? InlineCheckSize(font) : 0;
        int checkW = check ? checkSize + InlineCheckGap : 0;
        int textW = avail - checkW;
        int right = box.Right - 16;
        var rect = persian
            ? new Rectangle(right - textW, y, textW, font.Height + 6)
            : new Rectangle(right - avail, y, textW, font.Height + 6);
        TxtClipped(g, text, font, rect, Rectangle.Inflate(box, -1, -1), color, flags);
        if (check)
        {
            var (ink, lsb) = MeasureInk(text, font);
            bool fits = ink + 2 * lsb <= textW;
            // A Persian line is right-aligned, so the check goes left of where the ink starts. If
            // the text was ellipsised, it goes at the rect's left edge instead. A Latin line puts
            // the check after its right edge.
            int edge = persian ? (fits ? rect.Right - lsb - ink : rect.Left + lsb) : rect.Right - lsb;
            int checkX = persian ? edge - InlineCheckGap - checkSize : edge + InlineCheckGap;
            InlineCheck(g, checkX, y, font, color);
        }
    }

    private void DrawStatusLeft(Graphics g, string text, int y, int avail)
    {
        // An empty status draws nothing, leaving only the bar.
        if (string.IsNullOrEmpty(text)) return;
        var (label, check) = SplitCheck(Tx(text));
        bool persian = IsPersianLine(label);
        var font = persian ? FP(14f) : FL(14f);
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        if (persian) flags |= TextFormatFlags.RightToLeft;
        int checkW = check ? InlineCheckSize(font) + InlineCheckGap : 0;
        if (persian)
        {
            if (check) InlineCheck(g, InnerLeft, y, font, TextMid);
            Txt(g, label, font, new Rectangle(InnerLeft + checkW, y, avail - checkW, font.Height + 6), TextMid, flags);
            return;
        }
        Txt(g, label, font, new Rectangle(InnerLeft, y, avail - checkW, font.Height + 6), TextMid, flags);
        if (check)
        {
            var (ink, lsb) = MeasureInk(label, font);
            InlineCheck(g, InnerLeft + lsb + Math.Min(ink, avail - checkW) + InlineCheckGap, y, font, TextMid);
        }
    }

    private void DrawDone(Graphics g)
    {
        bool removed = _uninstall;
        int cx = ContentW / 2;
        int y = ContentTop + 6;
        float elapsed = MarkT(_doneAt);
        // The pop runs over the first 55% of the mark time, the fade-in over 30%, and the check
        // stroke starts at 32%.
        float pop = EaseOutBack(elapsed / 0.55f);
        int alpha = (int)(255f * Clamp01(elapsed / 0.3f));
        float s = 0.7f + 0.3f * pop;
        var circle = RectangleF.FromLTRB(cx - 39f * s, y + 39 - 39f * s, cx + 39f * s, y + 39 + 39f * s);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(circle);
            using var brush = new SolidBrush(Color.FromArgb(alpha, GcColors.SuccessDim));
            using var pen = new Pen(Color.FromArgb(alpha, GcColors.Success), 2f);
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        Upright(g, circle, (gg, r) =>
            GcDraw.Check(gg, r, Color.FromArgb(alpha, GcColors.Success), CheckInCircle, 0.17f, EaseOut((elapsed - 0.32f) / 0.68f)));

        y += 100;
        Txt(g, removed ? "حذف شد!" : IsUpgrade ? "به\u200Cروز شد!" : "تموم شد!", FP(24f, GcWeight.ExtraBold),
            new Rectangle(0, y, ContentW, 34), GcColors.Text,
            TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
        y += 44;

        string message = removed && Installer.DebloatWasActive
            ? "Phoenix Guardian حذف شد و سبک\u200Cسازی ویندوز هم برداشته شد. برای کامل\u200Cشدنش ری\u200Cاستارت لازمه."
            : removed
                ? "Phoenix Guardian از سیستم حذف شد."
                : Installer.ServiceStartCode != 0
                    ? Installer.ServiceDoneMessage(Installer.ServiceStartCode)
                    : _maintenance
                        ? "نصب انجام شد. برنامه و سرویس تا پایان بررسی باز نمی\u200Cشوند."
                        : IsUpgrade
                            ? "حالا روی نسخه " + FaVer() + " هستی. تنظیمات و پروفایل\u200Cهات سرجاشون موندن."
                            : "Phoenix Guardian " + FaVer() + " نصب شد. برای وصل کردن ربات تلگرام، یه بار برنامه رو باز کن.";
        Txt(g, message, FP(15f), new Rectangle(cx - 210, y, 420, 60), TextMid,
            TextFormatFlags.RightToLeft | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
        y += 66;

        if (!removed && !_maintenance)
        {
            const int size = 22;
            string label = "همین الان برنامه رو باز کن";
            int labelW = MeasureDesign(label, FP(14f));
            int total = size + 10 + labelW;
            int left = cx - total / 2;
            int boxX = left + total - size;
            _launchHit = new Rectangle(left, y - 2, total, size + 4);
            bool hot = _hover == _launchHit;
            var onColor = hot ? Lighten(GcColors.Violet, 0.14) : GcColors.Violet;
            var fill = _launch ? onColor : Color.Transparent;
            var border = _launch ? onColor : hot ? Lighten(HairStrong, 0.45) : HairStrong;
            using (var path = GcDraw.RoundedRect(new Rectangle(boxX, y, size, size), 6))
            using (var brush = new SolidBrush(fill))
            using (var pen = new Pen(border, 1.5f))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            if (_launch)
                Upright(g, new RectangleF(boxX, y, size, size), (gg, r) =>
                    GcDraw.Check(gg, r, Color.White, CheckInBox, 0.17f, 1f));
            DrawR(g, label, FP(14f), boxX - 10, y + 1, GcColors.Text, labelW + 10);
            return;
        }
        _launchHit = Rectangle.Empty;
    }

    private enum CardIcon
    {
        Spark = 0,
        Diamond = 1,
        Refresh = 2,
    }

    private enum LogTone
    {
        Info = 0,
        Ok = 1,
        Warn = 2,
    }
}
