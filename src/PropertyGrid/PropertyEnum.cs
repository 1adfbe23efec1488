/*
 * Grid row that offers the values of an enum type as name and value pairs and holds the chosen one
 * as Value. Each name comes from a DisplayAttribute on the enum field, passed through the
 * localization helper when one is given, and otherwise from the value's own name. The initial
 * Value is the given value, falling back to the first list entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Braritro.Shared.PropertyGrid;

public class PropertyEnum : PropertyBase
{
    private Enum _Value;
    private ObservableCollection<PropertyEnumInfo> _Values = [];

    public PropertyEnum(IPropertyGrid propertyGrid, string header, Type type, IPropertyGridLocalizationHelper localizationHelper, object value = null) : base(propertyGrid, header)
    {
        List<Enum> values = [];
        try
        {
            // A type that is not an enum throws here, and the list is left empty.
            values.AddRange(type.GetEnumValues().Cast<Enum>());
        }
        catch { }

        foreach (var v in values)
        {
            PropertyEnumInfo info = new PropertyEnumInfo()
            {
                Value = v,
                Name = v.ToString()
            };

            var member = v.GetType().GetField(v.ToString());
            if (member != null)
            {
                var attributes = member.GetCustomAttributes(typeof(DisplayAttribute), false);
                if (attributes.Length > 0)
                {
                    var att = attributes.First() as DisplayAttribute;
                    if (att != null && att.Name != null)
                    {
                        // The name is localized only when a helper is given; otherwise the
                        // attribute text is used as is.
                        info.Name = localizationHelper != null ? localizationHelper.Convert(att.Name) : att.Name;
                    }
                }
            }

            Values.Add(info);
        }
        bool hasInit = false;
        if (value != null)
        {
            try
            {
                // A value that is not an Enum fails the cast and the first entry is used instead;
                // with no entries Value stays null.
                Value = (Enum)value;
                hasInit = true;
            }
            catch { }
        }
        if (!hasInit)
        {
            try
            {
                Value = Values[0].Value;
            }
            catch { }
        }
    }

    public ObservableCollection<PropertyEnumInfo> Values
    {
        get => _Values;
        set
        {
            if (_Values != value)
            {
                _Values = value;
                OnPropertyChanged(nameof(Values));
            }
        }
    }

    public Enum Value
    {
        get => _Value;
        set
        {
            // Equals compares boxed enum values by content, so assigning the same member again
            // raises nothing.
            if (!Equals(_Value, value))
            {
                _Value = value;
                OnPropertyChanged(nameof(Value));
                SetterSetValue(value);
            }
        }
    }

    protected override void UpdateValueFromSource()
    {
        // A source value that is not an Enum sets Value to null.
        Value = GetterGetValue() as Enum;
    }

    public class PropertyEnumInfo
    {
        public string Name { get; set; }
        public Enum Value { get; set; }
    }
}
