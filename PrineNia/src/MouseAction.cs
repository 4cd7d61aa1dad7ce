namespace PrineNia
{
    /// <summary>
    /// Mouse tool chosen from the menu or the toolbar for the active image window; Pointer is the
    /// plain selection tool with every other mode off.
    /// </summary>
    public enum MouseAction
    {
        Pointer,

        Zoom,

        Magnify,

        Rotate,

        GammaCorrection,

        WindowLevel,

        RoiWindowing,

        Pan,

        Distance,

        Parallel,

        LineProfilePixels,

        LineProfileCentered,

        AngleCenter,

        AngleSva,

        AngleCobb,

        Ctr,

        Probe,

        AngleBase,

        Angle
    }
}
