using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// The single place a UI learns the current palette and the only place a running app swaps it.
/// Flip <see cref="Set"/>, restyle every attached form.
///
/// Initialisation order matters: callers load settings BEFORE showing any form, so the first
/// <see cref="Attach"/> already styles with the persisted choice.
/// So: Initialize(path) -> build forms -> Attach().
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Gate guards Choice, Accent, SettingsPath, Palette and _following. Changed is raised only
    /// after the lock is released, so no handler runs while holding it.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _following;
    private static Func<ThemeMode> _systemReader = ReadWindowsAppMode;

    /// <summary>The user's CHOICE (may be <see cref="ThemeChoice.System"/>), not the resolved mode.</summary>
    public static ThemeChoice Choice { get; private set; } = ThemeChoice.System;
    /// <summary>Where the choice is persisted; <c>null</c> until <see cref="Initialize"/> is called.</summary>
    public static string? SettingsPath { get; set; }
    /// <summary>The tool's own accent; <c>null</c> → the mono default.</summary>
    public static Color? Accent { get; private set; }
    /// <summary>The palette forms should currently use.</summary>
    public static ThemePalette Palette { get; private set; } = Build(ThemeChoice.System, null);
    /// <summary>The resolved mode of the current <see cref="Palette"/>.</summary>
    public static ThemeMode Mode => Palette.Mode;

    /// <summary>Fired after <see cref="Set"/> / <see cref="Toggle"/> / <see cref="SetAccent"/> /
    /// <see cref="RefreshSystem"/> rebuild <see cref="Palette"/> into a different one. Applying it is the
    /// caller's job (see <see cref="Attach"/>).</summary>
    public static event EventHandler? Changed;

    /// <summary>Test seam: the <c>AppsUseLightTheme</c> probe. Replace to make OS-follow deterministic.</summary>
    public static Func<ThemeMode> SystemModeReader
    {
        get => _systemReader;
        // Assigning null restores the registry probe, so Resolve always has a reader to call.
        set => _systemReader = value ?? ReadWindowsAppMode;
    }

    /// <summary>
    /// Windows' app theme (<c>AppsUseLightTheme</c>), the one signal a desktop app is meant to follow.
    /// NOT <c>SystemUsesLightTheme</c>, which governs taskbars and Explorer chrome. When the value is
    /// missing or cannot be read, Light.
    /// </summary>
    public static ThemeMode ReadWindowsAppMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only a stored integer 0 means Dark. A missing key, a missing value, a non-integer
            // value or 1 all give Light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0
                ? ThemeMode.Dark
                : ThemeMode.Light;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return ThemeMode.Light; // locked-down registry — fall back to Light
        }
    }

    /// <summary>
    /// Under System the reader is called on every Build, so the mode is only as fresh as the last
    /// Build.
    /// </summary>
    public static ThemeMode Resolve(ThemeChoice choice) => choice switch
    {
        ThemeChoice.Light => ThemeMode.Light,
        ThemeChoice.Dark => ThemeMode.Dark,
        _ => SystemModeReader.Invoke(),
    };

    /// <summary>
    /// Load the persisted choice from <paramref name="settingsPath"/> (or take <paramref name="fallback"/>
    /// when there is no path) and remember the path for later <see cref="Set"/>s. Call once at startup,
    /// BEFORE any form is constructed.
    /// </summary>
    public static ThemeChoice Initialize(string settingsPath, ThemeChoice fallback = ThemeChoice.System, Color? accent = null)
    {
        lock (Gate)
        {
            SettingsPath = settingsPath;
            Accent = accent;
            // A null path skips the store and takes fallback.
            Choice = settingsPath == null ? fallback : UiSettingsStore.Load(settingsPath, fallback);
            // No Changed here: by contract no form is attached yet, and the first Attach styles
            // with this palette.
            Palette = Build(Choice, Accent);
            return Choice;
        }
    }

    /// <summary>Set the choice, persist it (when a settings path is known) and announce the change.</summary>
    public static void Set(ThemeChoice choice, bool save = true)
    {
        lock (Gate)
        {
            Choice = choice;
            // Saving happens inside the lock, so two concurrent Sets cannot persist in a different
            // order from the one they assign Choice.
            if (save && SettingsPath != null)
                UiSettingsStore.Save(SettingsPath, choice);
        }
        // Rebuild takes the lock again and raises Changed only if the palette actually differs.
        Rebuild();
    }

    /// <summary>Light↔Dark based on the palette's CURRENT mode, so toggling from System lands on the
    /// opposite of what is on screen, never on System.</summary>
    public static void Toggle(bool save = true) =>
        Set(Mode == ThemeMode.Dark ? ThemeChoice.Light : ThemeChoice.Dark, save);

    /// <summary>Set the tool's accent; null → the mono default.</summary>
    public static void SetAccent(Color? accent)
    {
        lock (Gate)
            Accent = accent;
        Rebuild();
    }

    /// <summary>
    /// Re-read the OS theme. Only meaningful under <see cref="ThemeChoice.System"/>; under an explicit
    /// choice it is a no-op so a wobbling registry value can never override the user.
    /// </summary>
    public static void RefreshSystem()
    {
        // Under an explicit choice this returns without rebuilding, whatever the reader now says.
        if (Choice == ThemeChoice.System)
            Rebuild();
    }

    /// <summary>
    /// Subscribe to Windows theme changes once, via <see cref="SystemEvents.UserPreferenceChanged"/>
    /// (<c>WM_SETTINGCHANGE</c>). Returning to the app after toggling the Windows theme must restyle
    /// without a restart. No-op under an explicit choice (handled by <see cref="RefreshSystem"/>).
    /// </summary>
    public static void FollowSystem()
    {
        lock (Gate)
        {
            // The flag makes repeated calls add only one UserPreferenceChanged handler.
            if (_following) return;
            _following = true;
        }
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Other preference categories are ignored, so they cause no registry read.
            if (e.Category is UserPreferenceCategory.General
                or UserPreferenceCategory.Color
                or UserPreferenceCategory.VisualStyle)
                RefreshSystem();
        };
    }

    /// <summary>
    /// Style <paramref name="form"/> now and keep it styled whenever the theme changes, until it is
    /// disposed (so a closed Settings window stops listening). <see cref="Changed"/> may fire on a
    /// different thread than the form's UI thread, so the restyle is marshalled with BeginInvoke instead
    /// of being assumed safe.
    /// </summary>
    public static void Attach(Form form)
    {
        // The form is styled at once with the current palette, before it subscribes.
        ThemeApplier.Apply(form, Palette);
        EventHandler handler = (_, _) =>
        {
            if (form.IsDisposed) return;
            // With no handle, InvokeRequired cannot tell the threads apart, so the form is styled
            // inline on the calling thread.
            if (form.IsHandleCreated && form.InvokeRequired)
            {
                try
                {
                    // Palette is read when the queued call runs, so a burst of changes ends on the
                    // latest palette.
                    form.BeginInvoke(() => { if (!form.IsDisposed) ThemeApplier.Apply(form, Palette); });
                }
                catch (InvalidOperationException) { /* torn down between the check and the call */ }
            }
            else
                ThemeApplier.Apply(form, Palette);
        };
        Changed += handler;
        // Unsubscribing on Disposed keeps the static event from holding closed forms alive.
        form.Disposed += (_, _) => Changed -= handler;
    }

    /// <summary>Test seam: forget all state and start from defaults.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            SettingsPath = null;
            Accent = null;
            Choice = ThemeChoice.System;
            _systemReader = ReadWindowsAppMode;
            // This drops every subscriber, including the handlers of attached forms.
            Changed = null;
            Palette = Build(ThemeChoice.System, null);
        }
    }

    private static ThemePalette Build(ThemeChoice choice, Color? accent)
    {
        // For returns shared instances. With no accent the shared palette itself is returned,
        // which callers can test with reference equality.
        var p = ThemePalette.For(Resolve(choice));
        return accent == null ? p : p.WithAccent(accent.Value);
    }

    private static void Rebuild()
    {
        bool changed;
        lock (Gate)
        {
            var next = Build(Choice, Accent);
            // Uses ThemePalette's own equality. A System choice resolving to Light and an explicit
            // Light give equal palettes, so switching between them raises nothing.
            changed = next != Palette;
            Palette = next;
        }
        // Raised outside the lock, with a null sender.
        if (changed)
            Changed?.Invoke(null, EventArgs.Empty);
    }
}
