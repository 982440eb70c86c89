/*
 * An empty internal sealed attribute class named EmbeddedAttribute, usable as a marker.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
