/*
 * Grid row holding a DateTime; each change is pushed to its source through SetterSetValue, and
 * UpdateValueFromSource pulls the source value back in.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyDate : PropertyBase
{
    private DateTime _Value;

    public PropertyDate(IPropertyGrid propertyGrid, string header, DateTime? value = null) : base(propertyGrid, header)
    {
        // Without a value the field keeps default(DateTime) and no change is raised.
        if (value.HasValue)
            Value = value.Value;
    }

    public DateTime Value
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
        // A null source value leaves the row as it is; a value that is not a DateTime fails the
        // cast.
        if (val != null)
        {
            Value = (DateTime)val;
        }
    }
}
