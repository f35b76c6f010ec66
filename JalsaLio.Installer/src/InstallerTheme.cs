/*
 * Fills a WPF resource dictionary with a complete light or dark palette under fixed string keys.
 * Apply picks one branch, and each entry is built by one of three helpers: a solid brush, a
 * two-stop gradient or a drop shadow. Each helper parses hex colour strings, freezes the object
 * and stores it by key. Both branches write the same set of keys, so calling Apply again with the
 * other mode overwrites every entry rather than leaving a mix of the two themes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalsaLio.Installer;

internal static class InstallerTheme
{
    /// <summary>
    /// Entries are replaced in place through the indexer, so only consumers that resolve these keys
    /// dynamically see a later theme switch; a reference resolved once keeps the old object.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool isDarkMode)
    {
        // Any key added to one branch must also be added to the other, or switching modes will
        // leave that key holding the previous theme's value.
        if (isDarkMode)
        {
            SetColor(resources, "PaperBrush", "#0B0F17");
            SetGradient(resources, "PaperGradientBrush", "#0F1522", "#0B0F17");
            SetColor(resources, "SurfaceBrush", "#131A27");
            // Translucent cards so whatever lies behind them shows through.
            SetColor(resources, "SurfaceGlassBrush", "#E6151D2C");
            SetColor(resources, "SurfaceStrongBrush", "#1B2436");
            SetColor(resources, "SidebarBrush", "#0E131D");
            SetColor(resources, "SidebarActiveBrush", "#2C131C");
            SetColor(resources, "SidebarActiveTextBrush", "#FB7185");
            SetColor(resources, "SidebarHoverBrush", "#182131");
            SetColor(resources, "NavBorderBrush", "#1E293B");
            SetColor(resources, "InkBrush", "#F8FAFC");
            SetColor(resources, "MutedBrush", "#94A3B8");
            SetColor(resources, "LineBrush", "#233044");
            SetColor(resources, "LineStrongBrush", "#364763");
            SetColor(resources, "RedBrush", "#D91E32");
            SetColor(resources, "RedHoverBrush", "#B91526");
            SetColor(resources, "RedTextBrush", "#FDA4AF");
            SetColor(resources, "RedSoftBrush", "#3B1520");
            SetColor(resources, "RedSoftBorderBrush", "#7F1D3A");
            SetColor(resources, "ClearButtonHoverBrush", "#521C2C");
            SetColor(resources, "EmberBrush", "#FB923C");
            SetColor(resources, "EmberSoftBrush", "#362010");
            SetColor(resources, "EmberTextBrush", "#FDBA74");
            SetColor(resources, "SuccessBrush", "#22C55E");
            SetColor(resources, "SuccessSoftBrush", "#112F21");
            SetColor(resources, "SuccessTextBrush", "#4ADE80");
            SetColor(resources, "BlueBrush", "#3B82F6");
            SetColor(resources, "BlueSoftBrush", "#172542");
            SetColor(resources, "ButtonBgBrush", "#1C263B");
            SetColor(resources, "ButtonHoverBrush", "#263450");
            SetColor(resources, "ButtonBorderBrush", "#364765");
            SetColor(resources, "DisabledBgBrush", "#182030");
            SetColor(resources, "DisabledTextBrush", "#94A3B8");
            SetColor(resources, "DisabledBorderBrush", "#2A364B");
            // An eight-digit string carries a leading alpha byte before red, green and blue, which
            // makes this footer translucent like the glass surface.
            SetColor(resources, "FooterBgBrush", "#E60E131D");
            SetColor(resources, "TitleButtonHoverBrush", "#1AFFFFFF");
            SetColor(resources, "ScrollThumbBrush", "#334155");
            SetColor(resources, "OuterFrameBorderBrush", "#2B3B54");
            SetColor(resources, "StepDoneTextBrush", "#E2E8F0");
            SetColor(resources, "StepPendingTextBrush", "#94A3B8");

            // Arguments are blur radius, shadow depth, opacity and colour; dark mode uses much
            // higher opacities than light mode, 0.36 against 0.06 for the panel.
            SetShadow(resources, "PanelShadow", 22, 4, 0.36, "#000000");
            SetShadow(resources, "HeroCardShadow", 32, 8, 0.45, "#000000");
            SetShadow(resources, "PrimaryGlowShadow", 20, 4, 0.38, "#E11D2E");
            // Returning here keeps the light-mode assignments below from overwriting the dark
            // palette just written.
            return;
        }

        // Light mode palette: a subtle blue tint over the near-white backdrop.
        SetColor(resources, "PaperBrush", "#F6F7FB");
        SetGradient(resources, "PaperGradientBrush", "#FAFBFF", "#F3F6FB");
        SetColor(resources, "SurfaceBrush", "#FFFFFF");
        // Translucent variant of SurfaceBrush: same hue but ~92% alpha.
        SetColor(resources, "SurfaceGlassBrush", "#EBFFFFFF");
        SetColor(resources, "SurfaceStrongBrush", "#F1F5F9");
        SetColor(resources, "SidebarBrush", "#FFFFFF");
        SetColor(resources, "SidebarActiveBrush", "#FDECEF");
        SetColor(resources, "SidebarActiveTextBrush", "#C81427");
        SetColor(resources, "SidebarHoverBrush", "#F3F5F9");
        SetColor(resources, "NavBorderBrush", "#E8ECF2");
        SetColor(resources, "InkBrush", "#0F172A");
        SetColor(resources, "MutedBrush", "#475569");
        SetColor(resources, "LineBrush", "#E2E8F0");
        SetColor(resources, "LineStrongBrush", "#CBD5E1");
        SetColor(resources, "RedBrush", "#C81427");
        SetColor(resources, "RedHoverBrush", "#A91020");
        SetColor(resources, "RedTextBrush", "#991B1B");
        SetColor(resources, "RedSoftBrush", "#FEE2E2");
        SetColor(resources, "RedSoftBorderBrush", "#FCA5A5");
        SetColor(resources, "ClearButtonHoverBrush", "#FECACA");
        SetColor(resources, "EmberBrush", "#F05A00");
        SetColor(resources, "EmberSoftBrush", "#FFEDD5");
        SetColor(resources, "EmberTextBrush", "#9A3412");
        SetColor(resources, "SuccessBrush", "#16A34A");
        SetColor(resources, "SuccessSoftBrush", "#DCFCE7");
        SetColor(resources, "SuccessTextBrush", "#15803D");
        SetColor(resources, "BlueBrush", "#2563EB");
        SetColor(resources, "BlueSoftBrush", "#DBEAFE");
        SetColor(resources, "ButtonBgBrush", "#FFFFFF");
        SetColor(resources, "ButtonHoverBrush", "#F1F5F9");
        SetColor(resources, "ButtonBorderBrush", "#CBD5E1");
        SetColor(resources, "DisabledBgBrush", "#E2E8F0");
        SetColor(resources, "DisabledTextBrush", "#475569");
        SetColor(resources, "DisabledBorderBrush", "#CBD5E1");
        SetColor(resources, "FooterBgBrush", "#EBFFFFFF");
        SetColor(resources, "TitleButtonHoverBrush", "#140F172A");
        SetColor(resources, "ScrollThumbBrush", "#CBD5E1");
        // Top-level chrome stroke.
        SetColor(resources, "OuterFrameBorderBrush", "#D8E0EC");
        SetColor(resources, "StepDoneTextBrush", "#1E293B");
        SetColor(resources, "StepPendingTextBrush", "#64748B");

        // Shadows are tinted with the ink colour rather than pure black, and the glow uses the
        // same value as RedBrush.
        SetShadow(resources, "PanelShadow", 22, 4, 0.06, "#0F172A");
        SetShadow(resources, "HeroCardShadow", 30, 8, 0.09, "#0F172A");
        SetShadow(resources, "PrimaryGlowShadow", 18, 4, 0.24, "#C81427");
    }

    private static void SetColor(ResourceDictionary resources, string key, string hex)
    {
        // The converter accepts six-digit and alpha-prefixed eight-digit hex; a malformed string
        // makes it throw, which aborts Apply part-way with earlier keys already replaced.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only, can be shared across threads and needs no change tracking;
        // any later attempt to modify it throws instead of altering every element that uses it.
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetGradient(ResourceDictionary resources, string key, string startHex, string endHex)
    {
        // With the default relative mapping, the gradient runs from the top-left corner to a point
        // 45% across the bottom edge, so the blend slants diagonally rather than running straight
        // down.
        var brush = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(startHex),
            (Color)ColorConverter.ConvertFromString(endHex),
            new Point(0, 0),
            new Point(0.45, 1));
        brush.Freeze();
        resources[key] = brush;
    }

    private static void SetShadow(ResourceDictionary resources, string key, double blur, double depth, double opacity, string hex)
    {
        // Direction 270 points straight down, so a depth of 4 moves the shadow 4 units below the
        // element with no sideways offset; blur then softens it by the given radius.
        var shadow = new DropShadowEffect
        {
            BlurRadius = blur,
            ShadowDepth = depth,
            Direction = 270,
            Opacity = opacity,
            Color = (Color)ColorConverter.ConvertFromString(hex)
        };
        // Freezing the effect lets many elements share one instance from the dictionary without
        // any of them being able to change it.
        shadow.Freeze();
        resources[key] = shadow;
    }
}
