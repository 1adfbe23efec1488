/*
 * Attribute that attaches one integer FastIndex value to a property.
 */
namespace Braritro.Shared.Storages;

[AttributeUsage(AttributeTargets.Property)]
public class FastIndexAttribute : Attribute
{
    public FastIndexAttribute(int fastIndex)
    {
        FastIndex = fastIndex;
    }

    public int FastIndex { get; }
}
