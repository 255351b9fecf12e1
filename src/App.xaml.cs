/*
 * Handles a recognized command line without opening any window; otherwise it opens the main
 * window, shows either a password-reset dialog from a link argument or a one-time intro, then
 * starts authorization restore. First launch is remembered by an empty marker file in local app
 * data.
 */
using System.IO;
using System.Windows;
using Bratetor.Services;

namespace Bratetor;

public partial class App
{
    private static readonly string FirstRunMarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Bratetor",
        "intro-shown");

    public bool IsFirstLaunch { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (AllMentionDetector.TryRunCommandLine(e.Args))
        {
            return;
        }

        // 소개 창을 닫아도 메인 창 표시 중 앱이 종료되지 않도록 임시로 지연한다.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Captured before the marker can be written below.
        IsFirstLaunch = !File.Exists(FirstRunMarkerPath);
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        var resetToken = GetPasswordResetToken(e.Args);
        // A reset link takes precedence, so the intro is skipped and the marker is not written;
        // the intro therefore still appears on a later launch.
        if (!string.IsNullOrWhiteSpace(resetToken))
        {
            new PasswordResetConfirmWindow(new AuthService(), resetToken) { Owner = main }.ShowDialog();
        }
        else if (IsFirstLaunch)
        {
            new AboutWindow(BuildInfo.DisplayVersion) { Owner = main }.ShowDialog();
            RememberIntroWasShown();
        }

        // Runs only after the modal dialogs return, since ShowDialog blocks here.
        main.BeginAuthorizationRestore();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    private static string? GetPasswordResetToken(string[] arguments)
    {
        foreach (var argument in arguments)
        {
            // Only absolute URIs with the "cyvonoautomation" scheme are considered; other
            // arguments are skipped.
            if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("cyvonoautomation", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var target = string.IsNullOrWhiteSpace(uri.Host) ? uri.AbsolutePath.Trim('/') : uri.Host;
            if (!target.Equals("password-reset", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Names are tried in this order, each in the query before the fragment, and the first
            // non-blank value wins.
            foreach (var name in new[] { "access_token", "token", "recovery_token", "token_hash" })
            {
                var token = GetUriParameter(uri.Query, name) ?? GetUriParameter(uri.Fragment, name);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    return token;
                }
            }
        }

        return null;
    }

    private static string? GetUriParameter(string source, string name)
    {
        try
        {
            // Pairs without an equals sign are ignored, and a value keeps any further equals signs
            // because the split stops at two parts.
            foreach (var pair in source.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(parts[1]);
                }
            }
        }
        catch (UriFormatException)
        {
            return null;
        }

        return null;
    }

    private static void RememberIntroWasShown()
    {
        try
        {
            var directory = Path.GetDirectoryName(FirstRunMarkerPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write failures are swallowed, which leaves the intro to show again on the next
            // launch.
            File.WriteAllText(FirstRunMarkerPath, string.Empty);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
