/*
 * Grid row for an int whose changes raise notification and are written to the source through
 * SetterSetValue.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyInt : PropertyBase
{
    private int _Value;

    public PropertyInt(IPropertyGrid propertyGrid, string header, int value = 0) : base(propertyGrid, header)
    {
        // The default 0 equals the field's starting value, so construction raises nothing.
        Value = value;
    }

    public int Value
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
        var val = GetterGetValue();
        // A null source value is ignored; any other value is unboxed as int.
        if (val != null)
        {
            Value = (int)val;
        }
    }
}
