/*
 * Defines typed setting descriptions, each of which writes itself as one XML element. The element
 * is named after the setting and carries displayName, browsable, order and type attributes, plus
 * value attributes. Each Serialize must call BeginSerialization, write its own attributes, then
 * call EndSerialization, because attributes must be written before the element is closed.
 * GetValuePropertyInfo returns the reflected PropertyInfo of the subclass's Value property, or
 * null where a subclass has none.
 */
namespace Braritro.Shared.Serialization.Details
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Xml;

    public abstract class PropertyGridBaseSettingDescription
    {
        /// <summary>
        /// Set once in the constructor and exposed read-only, so a description's identity and
        /// display data cannot change after creation.
        /// </summary>
        protected readonly string name;
        protected readonly string displayName;
        protected readonly bool browsable;
        protected readonly int order;

        public string Name => name;
        public string DisplayName => displayName;
        public bool Browsable => browsable;
        public int Order => order;

        public abstract void Serialize(XmlWriter xml);
        public abstract PropertyInfo? GetValuePropertyInfo();

        protected PropertyGridBaseSettingDescription(string name, string displayName, bool browsable, int order)
        {
            this.name = name;
            this.displayName = displayName;
            this.browsable = browsable;
            this.order = order;
        }

        /// <summary>
        /// The setting name becomes the element name, so it has to be a valid XML name.
        /// </summary>
        protected void BeginSerialization(XmlWriter xml, string type)
        {
            xml.WriteStartElement(name);
            xml.WriteAttributeString("displayName", displayName);
            // Written in lowercase because the reader treats only the exact text "true" as true.
            xml.WriteAttributeString("browsable", browsable ? "true" : "false");
            xml.WriteAttributeString("order", order.ToString());
            xml.WriteAttributeString("type", type);
        }

        protected static void EndSerialization(XmlWriter xml)
        {
            xml.WriteEndElement();
        }
    }

    public class PropertyGridBooleanSettingDescription : PropertyGridBaseSettingDescription
    {
        public PropertyGridBooleanSettingDescription(string name, string displayName, bool browsable, int order, bool value) : base(name, displayName, browsable, order)
        {
            Value = value;
        }

        public bool Value { get; set; }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "bool");
            xml.WriteAttributeString("value", Value ? "true" : "false");
            EndSerialization(xml);
        }

        /// <summary>
        /// Looks up "Value" on the runtime type, which is this subclass, so the returned
        /// PropertyInfo reads and writes the bool Value.
        /// </summary>
        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridDateSettingDescription : PropertyGridBaseSettingDescription
    {
        public PropertyGridDateSettingDescription(string name, string displayName, bool browsable, int order, DateTime value) : base(name, displayName, browsable, order)
        {
            Value = value;
        }

        public DateTime Value { get; set; }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "date");
            // Writes day, month and four-digit year separated by dots, which the reader splits on
            // '.'; the time of day is dropped.
            xml.WriteAttributeString("value", Value.ToString("dd.MM.yyyy"));
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridDoubleSettingDescription : PropertyGridBaseSettingDescription
    {
        /// <summary>
        /// A .NET numeric format string that sets how many digits survive serialization; it is
        /// written next to the value so the reader can rebuild the description.
        /// </summary>
        private readonly string format;

        public PropertyGridDoubleSettingDescription(string name, string displayName, bool browsable, int order, double value, string format) : base(name, displayName, browsable, order)
        {
            Value = value;
            this.format = format;
        }

        public double Value { get; set; }
        public string Format => format;

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "double");
            // Uses the invariant culture so the decimal separator is always '.', matching the
            // reader. Precision is cut to the format: with "F2", 3.14159 is written as "3.14".
            xml.WriteAttributeString("value", Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
            xml.WriteAttributeString("format", format);
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridEnumSettingDescription : PropertyGridBaseSettingDescription
    {
        /// <summary>
        /// Holds a copy of the allowed names made in the constructor, so later changes to the
        /// caller's sequence do not affect it.
        /// </summary>
        private readonly List<string> values = new List<string>();

        public string Value { get; set; }
        public IReadOnlyList<string> Values => values;

        public PropertyGridEnumSettingDescription(string name, string displayName, bool browsable, int order, string value, IEnumerable<string> values) : base(name, displayName, browsable, order)
        {
            Value = value;
            this.values.AddRange(values);
        }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "enum");
            xml.WriteAttributeString("value", Value);
            // Names are joined with ';', so Red, Green and Blue become "Red;Green;Blue"; the
            // reader splits on the same character.
            xml.WriteAttributeString("values", string.Join(';', values));
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridIntSettingDescription : PropertyGridBaseSettingDescription
    {
        public PropertyGridIntSettingDescription(string name, string displayName, bool browsable, int order, int value) : base(name, displayName, browsable, order)
        {
            Value = value;
        }

        public int Value { get; set; }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "int");
            xml.WriteAttributeString("value", Value.ToString());
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridStringSettingDescription : PropertyGridBaseSettingDescription
    {
        public PropertyGridStringSettingDescription(string name, string displayName, bool browsable, int order, string value) : base(name, displayName, browsable, order)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "string");
            xml.WriteAttributeString("value", Value);
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }

    public class PropertyGridTimeSettingDescription : PropertyGridBaseSettingDescription
    {
        public PropertyGridTimeSettingDescription(string name, string displayName, bool browsable, int order, TimeSpan value) : base(name, displayName, browsable, order)
        {
            Value = value;
        }

        public TimeSpan Value { get; set; }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "time");
            // Only the hours, minutes and seconds components are written, so a span of 1 day 2 h 3
            // min 4 s is stored as "02:03:04" and the day is lost.
            xml.WriteAttributeString("value", Value.ToString("hh\\:mm\\:ss"));
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => GetType().GetProperty("Value");
    }
}
