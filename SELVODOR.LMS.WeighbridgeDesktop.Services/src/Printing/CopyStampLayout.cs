namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// Size, place and angle of the "COPY" stamp on a reprinted page. The stamp is the text with a
/// box around it, drawn centred on a point and rotated by <see cref="AngleDegrees"/>.
/// </summary>
public static class CopyStampLayout
{
    /// <summary>Rising from lower left to upper right (negative is anticlockwise on a page).</summary>
    public const float AngleDegrees = -30f;

    /// <summary>
    /// The font size (points) at which the text, measured as <paramref name="measuredW"/> ×
    /// <paramref name="measuredH"/> at <paramref name="probePt"/>, rotated by the stamp angle,
    /// fills <paramref name="coverage"/> of the page on the side it reaches first, and so never
    /// leaves the page. Size scales linearly with the point size, so the units of the measure and
    /// the page only need to agree.
    /// </summary>
    public static float EmSizeFor(int pageW, int pageH, float measuredW, float measuredH, int probePt, float coverage)
    {
        var (spanW, spanH) = RotatedSpan(measuredW, measuredH);
        var scale = Math.Min(pageW * coverage / spanW, pageH * coverage / spanH);
        return probePt * scale;
    }

    /// <summary>
    /// The point to rotate about: the page centre, which keeps a stamp sized by
    /// <see cref="EmSizeFor"/> the same distance from opposite edges.
    /// </summary>
    public static (float, float) CentreFor(int pageW, int pageH, float textW, float textH, float coverage) =>
        (pageW / 2f, pageH / 2f);

    /// <summary>Width and height of the box around a w × h rectangle turned by the stamp angle.</summary>
    private static (float W, float H) RotatedSpan(float w, float h)
    {
        var rad = AngleDegrees * MathF.PI / 180f;
        var (cos, sin) = (MathF.Abs(MathF.Cos(rad)), MathF.Abs(MathF.Sin(rad)));
        return (w * cos + h * sin, w * sin + h * cos);
    }
}
