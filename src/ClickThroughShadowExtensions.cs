/*
 * Fits a Linux window's input area to its drawn shadow, trimming the shadow width minus a resize
 * band from each side so the outer part of the shadow no longer takes input. The extension method
 * hooks Opened and PropertyChanged, and both call Apply, which asks the supplied getter for the
 * current thickness on every call. Apply works in DIPs, converts to pixels with RenderScaling, and
 * then either resets the region to the full client size or sets one inner rectangle.
 */
using Avalonia;
using Avalonia.Controls;

namespace DalreLix.Native;

using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

[SupportedOSPlatform("linux")]
internal static class ClickThroughShadowExtensions
{
    /// <summary>
    /// 默认不吃点击的外侧带宽度（DIP）。比 8 大一点，给 Metacity 留点余量。
    /// </summary>
    public const double DefaultResizeBand = 10.0;

    /// <summary>
    /// 给指定 Window 安装 X11 input-shape 同步器。
    /// 仅在 X11 平台生效；其它平台调用安全但什么也不做。
    /// 实现方式：
    ///   1) 订阅 Window 自身的 PropertyChanged，监听几何 / 装饰模式 / 窗口状态变化
    ///   2) 在 Opened 时再初始化一次（此时 PlatformHandle.Handle 已可用）
    /// </summary>
    /// <param name="window">要绑定的窗口。</param>
    /// <param name="extraAffectsProperties">
    /// 额外关心的属性集合，外部化给调用方（例如
    /// <c>PopupPanelProperties.IsShadowEnabledProperty</c>），
    /// 避免 Avalonia 之外的模块彼此反向依赖。
    /// </param>
    /// <param name="shadowThicknessGetter">
    /// 取当前阴影厚度的回调，符合 "Avalonia 核心控件" 应该把阴影
    /// 宣称为 WindowDecorationPadding 的设计约定；
    /// 负数 / 全 0 表示禁用阴影，会把 input shape 重置为整个窗口。
    /// </param>
    /// <param name="resizeBand">
    /// 外侧还能继续交给 WM 处理 resize 的宽度（DIP）。默认 <see cref="DefaultResizeBand"/>。
    /// </param>
    public static void AttachClickThroughShadow(
        this Window window,
        ISet<AvaloniaProperty> extraAffectsProperties,
        Func<Thickness> shadowThicknessGetter,
        double resizeBand = DefaultResizeBand)
    {
        // Apply returns early until an XID handle exists, so this call covers the first sizing
        // once the window is open.
        window.Opened += (_, _) => Apply(window, shadowThicknessGetter(), resizeBand);

        window.PropertyChanged += (_, e) =>
        {
            // Each of these can change the client size, the state check or the getter's result, so
            // each triggers a full recompute; other properties are ignored.
            if (e.Property == Visual.BoundsProperty ||
                e.Property == Window.WindowDecorationMarginProperty ||
                e.Property == Window.WindowStateProperty ||
                e.Property == TopLevel.TransparencyLevelHintProperty ||
                extraAffectsProperties.Contains(e.Property))
            {
                Apply(window, shadowThicknessGetter(), resizeBand);
            }
        };
    }

    private static void Apply(Window window, Thickness shadowThickness, double resizeBand)
    {
        // Non-X11 handles and a missing handle both leave the input region untouched.
        if (window.TryGetPlatformHandle() is not { HandleDescriptor: "XID" })
        {
            return;
        }

        var clientWidth = window.ClientSize.Width;
        var clientHeight = window.ClientSize.Height;

        // A window that is not laid out yet has no area to shape.
        if (clientWidth <= 0 || clientHeight <= 0)
        {
            return;
        }

        // A non-positive scale falls back to 1, so pixels then equal DIPs.
        var renderScaling = window.RenderScaling <= 0 ? 1.0 : window.RenderScaling;
        var intClientWidth = (int)Math.Round(clientWidth * renderScaling);
        var intClientHeight = (int)Math.Round(clientHeight * renderScaling);

        // 非常规态（最大化、全屏、最小化）：所有装饰都应被排除
        if (window.WindowState != WindowState.Normal)
        {
            window.ResetWindowInputRegion(intClientWidth, intClientHeight);
            return;
        }

        // Without resizing no band is kept, so the whole shadow is trimmed.
        var effectiveResizeBand = window.CanResize ? resizeBand : 0d;
        // Each side is clamped on its own: a 6 DIP shadow with a 10 DIP band gives 0 on that side.
        var effectiveLeft = Math.Max(0d, shadowThickness.Left - effectiveResizeBand);
        var effectiveTop = Math.Max(0d, shadowThickness.Top - effectiveResizeBand);
        var effectiveRight = Math.Max(0d, shadowThickness.Right - effectiveResizeBand);
        var effectiveBottom = Math.Max(0d, shadowThickness.Bottom - effectiveResizeBand);

        // 没有可挖的阴影：0 阴影或阴影比 resize band 还薄
        if (effectiveLeft <= 0d && effectiveTop <= 0d && effectiveRight <= 0d && effectiveBottom <= 0d)
        {
            window.ResetWindowInputRegion(intClientWidth, intClientHeight);
            return;
        }

        // Example: 24 DIP shadow, band 10, scale 1.5, client 400x300 gives insets 21, width 558
        // and height 408 pixels.
        var insetLeft = (int)Math.Round(effectiveLeft * renderScaling);
        var insetTop = (int)Math.Round(effectiveTop * renderScaling);
        var innerWidth = (int)Math.Round((clientWidth - effectiveLeft - effectiveRight) * renderScaling);
        var innerHeight = (int)Math.Round((clientHeight - effectiveTop - effectiveBottom) * renderScaling);

        window.SetWindowInputRectangle(insetLeft, insetTop, innerWidth, innerHeight);
    }
}
