/*
 * Grid row that only holds child rows; it has no value, so refreshing from the source does
 * nothing, and it starts expanded unless told otherwise.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyGroup : PropertyBase
{
    public PropertyGroup(IPropertyGrid propertyGrid, string header, bool is_expanded = true) : base(propertyGrid, header, is_expanded)
    {
    }
    protected override void UpdateValueFromSource()
    {

    }
}
