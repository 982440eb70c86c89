using UnityEngine;

/// <summary>
/// Geometry of the 3D tavla board in board-local units: the board's origin is its centre, the felt top is 0.25
/// above it, +x is to the right and +z toward the far (top) edge as the view camera looks straight down. The
/// board art is 1358 × 1100 pixels at 100 pixels per unit: a 38 px frame at the sides and 39 px at top and
/// bottom, a 76 px bar in the middle (641–717), and six 100.5 px points on each half. Unrotated, the board is
/// seen from Black's side: P01 is the bottom right corner and the
/// points run right to left along the bottom (P06 and P07 either side of the bar), then left to right along
/// the top from P13 in the top left corner to P24 in the top right corner.
/// </summary>
public static class Board3DLayout
{
    private const float PixelsPerUnit = 100f;
    private const float ArtWidth = 1358f;
    private const float ArtHeight = 1100f;
    private const float BarRightPx = 717f;
    private const float FieldRightPx = 1320f;
    private const float FrameTopPx = 39f;
    private const float PointWidthPx = (FieldRightPx - BarRightPx) / 6f;
    private const float FeltY = 0.25f;
    private const float CheckerDiameter = 0.92f;

    public const float BoardWidth = ArtWidth / PixelsPerUnit;
    public const float BoardDepth = ArtHeight / PixelsPerUnit;

    /// <summary>Board-local x of an art pixel column; the art's centre column is 0.</summary>
    public static float X(float artPx)
    {
        return (artPx - ArtWidth * 0.5f) / PixelsPerUnit;
    }

    /// <summary>
    /// Board-local z of an art pixel row counted from the art's top edge; the top edge is the far side (+z).
    /// </summary>
    public static float Z(float artPx)
    {
        return (ArtHeight * 0.5f - artPx) / PixelsPerUnit;
    }

    /// <summary>
    /// Distance between stacked checkers along a point: a full disc while up to 5 fit, beyond that the same
    /// 4 gaps are shared, so a stack never grows past 5 checkers' length (the upper ones then lean on the
    /// ones below).
    /// </summary>
    public static float StackSpacing(int count)
    {
        return count <= 5 ? CheckerDiameter : CheckerDiameter * 4f / (count - 1);
    }

    /// <summary>
    /// Centre of the first checker of a point (1..24), half a disc in from the frame on the felt top.
    /// </summary>
    public static Vector3 PointBase(int point)
    {
        bool top = point >= 13;
        // Column 0 is next to the bar, 5 next to the frame.
        int column = top ? (point <= 18 ? 18 - point : point - 19) : (point <= 6 ? 6 - point : point - 7);
        bool right = point <= 6 || point >= 19;
        float fromBar = (column + 0.5f) * PointWidthPx / PixelsPerUnit;
        float x = X(BarRightPx) + fromBar;
        float z = Z(FrameTopPx) - CheckerDiameter * 0.5f;
        return new Vector3(right ? x : -x, FeltY, top ? z : -z);
    }

    /// <summary>
    /// The point ("P01".."P24") under a board-local position, by half, side and column; "" on the bar, the
    /// frame or off the board.
    /// </summary>
    public static string PointNameAt(Vector3 boardLocal)
    {
        float offBar = Mathf.Abs(boardLocal.x) - X(BarRightPx);
        if (offBar < 0f || Mathf.Abs(boardLocal.x) > X(FieldRightPx) || Mathf.Abs(boardLocal.z) > Z(FrameTopPx))
        {
            return string.Empty;
        }

        int column = Mathf.Min(5, Mathf.FloorToInt(offBar * PixelsPerUnit / PointWidthPx));
        bool right = boardLocal.x > 0f;
        int point;
        if (boardLocal.z >= 0f)
        {
            point = right ? 19 + column : 18 - column;
        }
        else
        {
            point = right ? 6 - column : 7 + column;
        }

        return "P" + point.ToString("00");
    }

    /// <summary>
    /// Rotation that turns the die's face with the given pips up. The die mesh carries 1 on top (+y) and 6
    /// under it, 2 toward -z and 5 toward +z, 3 toward +x and 4 toward -x.
    /// </summary>
    public static Quaternion FaceUp(int pips)
    {
        switch (pips)
        {
            case 2:
                return Quaternion.Euler(90f, 0f, 0f);
            case 3:
                return Quaternion.Euler(0f, 0f, 90f);
            case 4:
                return Quaternion.Euler(0f, 0f, -90f);
            case 5:
                return Quaternion.Euler(-90f, 0f, 0f);
            case 6:
                return Quaternion.Euler(180f, 0f, 0f);
            default:
                return Quaternion.identity;
        }
    }
}
