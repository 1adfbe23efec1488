/*
 * Localizes names that start with a fixed prefix by removing the prefix and passing the rest to
 * the lookup function; other names come back unchanged.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyGridLocalizationHelper : IPropertyGridLocalizationHelper
{
    private readonly string prefix;
    private readonly Func<string, string> localizationKey = null!;

    public PropertyGridLocalizationHelper(string prefix, Func<string, string> localizationKey)
    {
        this.prefix = prefix;
        this.localizationKey = localizationKey;
    }

    public string Convert(string name)
    {
        // Without a lookup or a prefix every name passes through untouched, and so do null and
        // empty names.
        if (localizationKey == null || prefix == null)
            return name;
        if (string.IsNullOrEmpty(name)) return name;

        // Example: with prefix "L:" the name "L:Title" calls the lookup with "Title".
        if (name.StartsWith(prefix))
        {
            name = name[prefix.Length..];
            name = localizationKey(name);
        }
        return name;
    }
}
