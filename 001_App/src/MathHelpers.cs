using System;

/// <summary>The main window's width fit (MainWindow.FitToContent).</summary>
internal static class MathHelpers
{
    /// <summary>
    /// The width with the transcript panel shown: wide enough for the wider of the controls and
    /// the player plus the panel, never narrower than now, never wider than the work area.
    /// </summary>
    public static double ClampWithLimit(double current, double controls, double player, double transcript, double workWidth)
    {
        return Math.Min(workWidth, Math.Max(current, Math.Max(controls, player) + transcript));
    }

    /// <summary>The design width, widened to fit the controls and the player, within the work area.</summary>
    public static double Clamp(double controls, double player, double workWidth, double design)
    {
        return Math.Min(workWidth, Math.Max(design, Math.Max(controls, player)));
    }

    /// <summary>The width after the panel hides: the growth given back, but not below the design width.</summary>
    public static double ClampWithinBand(double current, double growth, double design)
    {
        return Math.Max(design, current - growth);
    }
}
