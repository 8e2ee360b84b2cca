/*
 * Starts an Avalonia desktop app with one transparent window whose 24-pixel padding leaves room
 * around a white border for its drop shadow. It then passes that padding to
 * AttachClickThroughShadow, giving the shadow area its own input shape.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using DalreLix.Native;

#pragma warning disable CA1416 // the library acts on X11 only and does nothing elsewhere
AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var window = new Window
        {
            Title = "DalreLix.Native click-through shadow",
            Width = 400,
            Height = 300,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Padding = new Thickness(24),
            Content = new Border { Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 0 24 #80000000") },
        };
        // The set lists Padding as the property to watch. The delegate returns the current padding
        // as the shadow inset.
        window.AttachClickThroughShadow(new HashSet<AvaloniaProperty> { Window.PaddingProperty }, () => window.Padding);
        ((IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!).MainWindow = window;
    }
}
