/*
 * Grid row for a bool source property that mirrors the value in both directions. Source changes
 * arrive through UpdateValueFromSource, and edits to Value are written back through the setter.
 */
namespace Braritro.Shared.PropertyGrid
{
    public class PropertyBool : PropertyBase
    {
        public PropertyBool(IPropertyGrid propertyGrid, string header, bool value = false) : base(propertyGrid, header, false)
        {
            Value = value;
        }

        private bool _Value;
        public bool Value
        {
            get => _Value; set
            {
                // The equality guard ends the round trip: writing to the source can raise
                // PropertyChanged, which re-reads the same value, and the guard stops it there.
                if (_Value != value)
                {
                    _Value = value;
                    OnPropertyChanged("Value");
                    SetterSetValue(value);
                }
            }
        }

        protected override void UpdateValueFromSource()
        {
            var v = GetterGetValue();
            // A null read, from a missing getter or an unattached row, becomes false.
            Value = (bool?) v ?? default;
        }
    }
}
