/*
 * Loads the Roboto Bold TextMeshPro font from Resources on first use and applies it to text,
 * skipping null text or a missing font.
 */
using TMPro;
using UnityEngine;

public static class UiFont
{
    private const string RobotoBoldResourcePath = "Fonts & Materials/Roboto-Bold SDF";
    private static TMP_FontAsset robotoBold;

    public static TMP_FontAsset RobotoBold
    {
        get
        {
            // A failed load leaves the field null, so it is tried again on the next access.
            if (robotoBold == null)
                robotoBold = Resources.Load<TMP_FontAsset>(RobotoBoldResourcePath);

            return robotoBold;
        }
    }

    public static void Apply(TMP_Text text)
    {
        if (text != null && RobotoBold != null)
            text.font = RobotoBold;
    }
}
