/*
 * Scales a sprite uniformly so it covers the whole view of the main orthographic camera, in play
 * and edit mode. The scale is recomputed on enable and in every LateUpdate. Each result is a
 * multiplier applied to referenceScale rather than to the current localScale, so repeated calls
 * never compound.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class CameraBackgroundCover : MonoBehaviour
{
    /// <summary>
    /// Base scale for every computed multiplier; a zero value is replaced by the transform's
    /// localScale on enable. Its z component is kept unscaled.
    /// </summary>
    [SerializeField] private Vector3 referenceScale;

    private SpriteRenderer spriteRenderer;

    private void OnEnable()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        if (referenceScale == Vector3.zero)
            referenceScale = transform.localScale;
        Apply();
    }

    private void LateUpdate()
    {
        Apply();
    }

    private void Apply()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        Camera targetCamera = Camera.main;
        if (targetCamera == null || !targetCamera.orthographic || spriteRenderer.sprite == null)
            return;

        Vector3 extents = spriteRenderer.sprite.bounds.extents;
        float baseWidth = Mathf.Abs(extents.x * referenceScale.x);
        float baseHeight = Mathf.Abs(extents.y * referenceScale.y);
        if (baseWidth <= 0f || baseHeight <= 0f)
            return;

        float halfHeight = targetCamera.orthographicSize;
        float halfWidth = halfHeight * targetCamera.aspect;
        float offsetX = Mathf.Abs(transform.position.x - targetCamera.transform.position.x);
        float offsetY = Mathf.Abs(transform.position.y - targetCamera.transform.position.y);
        // The sprite's half-size must reach the view edge farthest from its centre. Example:
        // orthographic size 5, aspect 2, x-offset 2 and a base half-width of 4 give (10 + 2) / 4 =
        // 3.
        float widthScale = (halfWidth + offsetX) / baseWidth;
        float heightScale = (halfHeight + offsetY) / baseHeight;
        // The floor of 1 means the sprite never shrinks below referenceScale.
        float scale = Mathf.Max(1f, widthScale, heightScale);

        transform.localScale = new Vector3(
            referenceScale.x * scale,
            referenceScale.y * scale,
            referenceScale.z);
    }
}
