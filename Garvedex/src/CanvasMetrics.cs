/*
 * Holds fixed canvas measurements as constants, plus one helper that limits an edge band's depth
 * by the size of the box it sits in.
 */
using System;

namespace Garvedex;

public static class CanvasMetrics
{
    public const double HitTolerance = 6;
    public const double HandleTolerance = 9;
    public const double MoveThreshold = 3;
    public const double ClickThreshold = 10;
    public const double SnapTolerance = 6;
    public const double MinimumSize = 4;
    public const double MagnifierSource = 28;
    public const double MagnifierZoom = 2.6;
    public const double TextBaseline = 0.7;
    public const double HandleRadius = 5;

    /// <summary>
    /// Takes the smallest of the band and a quarter of each side; for example, band 6, w 40 and h
    /// 12 give min(6, 10, 3) = 3.
    /// </summary>
    public static double TextEdgeDepth(double band, double w, double h) =>
        Math.Min(band, Math.Min(w / 4, h / 4));
    public const double TextEdge = 6;
    public const double GripThickness = 4;
    public const double GripArm = 22;
    public const double CropDim = 0.55;
    public const double CropGrid = 0.45;
}
