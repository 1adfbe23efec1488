/*
 * Grid row for a time of day, kept both as a TimeSpan and as a DateTime on 1 January of year 1;
 * setting either one updates the other, and Value changes go to the source through SetterSetValue.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyTime : PropertyBase
{
    private TimeSpan _Value;
    private DateTime _ValueAsDateTime;

    public PropertyTime(IPropertyGrid propertyGrid, string header, TimeSpan? value = null) : base(propertyGrid, header)
    {
        if (value.HasValue)
            Value = value.Value;
    }

    public TimeSpan Value
    {
        get => _Value;
        set
        {
            if (_Value != value)
            {
                _Value = value;
                // Only hours, minutes and seconds are copied, so days and fractions of a second
                // are dropped: 1.02:03:04.5 becomes 02:03:04.
                _ValueAsDateTime = new DateTime(1, 1, 1, Value.Hours, Value.Minutes, Value.Seconds);
                OnPropertyChanged(nameof(ValueAsDateTime));

                OnPropertyChanged(nameof(Value));

                SetterSetValue(value);
            }
        }
    }

    public DateTime ValueAsDateTime
    {
        get => _ValueAsDateTime;
        set
        {
            if (_ValueAsDateTime != value)
            {
                _ValueAsDateTime = value;

                // When the time of day differs from Value, this rebuilds the DateTime with its
                // date reset to 1 January of year 1 and writes the time to the source.
                Value = ValueAsDateTime.TimeOfDay;

                OnPropertyChanged(nameof(ValueAsDateTime));
            }
        }
    }

    protected override void UpdateValueFromSource()
    {
        var val = GetterGetValue();
        if (val != null)
        {
            Value = (TimeSpan)val;
        }
    }
}
