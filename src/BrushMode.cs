/*
 * Declares a two-value brush mode enumeration.
 */
namespace SpatialPainting;

public enum BrushMode
{
    /// <summary>
    /// Value 0, so default(BrushMode) is ObjectSphere.
    /// </summary>
    ObjectSphere,
    UvSquare,
}
