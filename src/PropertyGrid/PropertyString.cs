/*
 * Grid row for text whose changes raise notification and go to the source through SetterSetValue.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyString : PropertyBase
{
    private string _Value;

    public PropertyString(IPropertyGrid propertyGrid, string header, string value = "") : base(propertyGrid, header)
    {
        // The field starts null, so any non-null initial value counts as a change and is written
        // to the source.
        Value = value;
    }

    public string Value
    {
        get => _Value;
        set
        {
            if (_Value != value)
            {
                _Value = value;
                OnPropertyChanged(nameof(Value));
                SetterSetValue(value);
            }
        }
    }
    protected override void UpdateValueFromSource()
    {
        // A source value that is not a string becomes null.
        Value = GetterGetValue() as string;
    }
}
