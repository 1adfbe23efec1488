/*
 * Turns an object graph into a tree of typed setting descriptions and back. Create walks the
 * object's public instance fields and properties through FillObjectSettings, and class-typed
 * members become nested object descriptions. Serialize writes the tree as indented XML without a
 * declaration. Deserialize(string) rebuilds the tree: elements with child nodes become objects and
 * leaf elements are decoded by their type attribute. FillObject copies stored values onto a live
 * object by member name and recurses into nested objects that already exist. Unreadable entries
 * and failed assignments are skipped silently rather than aborting the whole operation.
 */
namespace Braritro.Shared.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using Details;

    public class PropertyGridObjectSettingDescription : PropertyGridBaseSettingDescription
    {
        /// <summary>
        /// Keyed by member or element name; Add keeps the first entry for a name, so later
        /// duplicates are ignored.
        /// </summary>
        private readonly Dictionary<string, PropertyGridBaseSettingDescription> children = new Dictionary<string, PropertyGridBaseSettingDescription>();

        public IReadOnlyDictionary<string, PropertyGridBaseSettingDescription> Children => children;

        /// <summary>
        /// The objects whose descriptions are being built on this thread, so a member that refers
        /// back to one of them is skipped instead of described again without end.
        /// </summary>
        [ThreadStatic] private static HashSet<object>? building;

        /// <summary>
        /// Fields are read before properties; because Add keeps the first entry, a field shadows a
        /// property of the same name. Indexers are skipped.
        /// </summary>
        public PropertyGridObjectSettingDescription(string name, string displayName, bool browsable, int order, object value) : base(name, displayName, browsable, order)
        {
            var type = value.GetType();
            // Reference equality makes cycle detection depend on object identity, even for types
            // that override Equals.
            building ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
            // Removed again in finally, so only objects on the current path are blocked. The same
            // object reached through two sibling members is described twice; only a true
            // back-reference is cut.
            building.Add(value);
            try
            {
                foreach (var subField in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    // An exception thrown by a member getter is not caught here and ends the whole
                    // build.
                    FillObjectSettings(this, subField.GetValue(value), subField.FieldType, subField.Name, subField);
                }
                foreach (var subProperty in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0))
                {
                    FillObjectSettings(this, subProperty.GetValue(value), subProperty.PropertyType, subProperty.Name, subProperty);
                }
            }
            finally
            {
                building.Remove(value);
            }
        }

        /// <summary>
        /// Used only when reading XML: the setting name comes from the element name, and children
        /// are rebuilt from the element's child nodes.
        /// </summary>
        protected PropertyGridObjectSettingDescription(string displayName, bool browsable, int order, XmlNode root) : base(root.Name, displayName, browsable, order)
        {
            Deserialize(root);
        }

        /// <summary>
        /// The root is always named "root", is browsable and has order 0; Deserialize gives the
        /// rebuilt root the same values.
        /// </summary>
        public static PropertyGridObjectSettingDescription Create(object value) => new PropertyGridObjectSettingDescription("root", "root", true, 0, value);

        /// <summary>
        /// Returns null when the text is not well-formed XML, when the document is empty, or when
        /// building the tree throws.
        /// </summary>
        public static PropertyGridObjectSettingDescription? Deserialize(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                // Serialize omits the XML declaration, so the first child of the parsed document
                // is the root element.
                if (doc.FirstChild != null)
                {
                    return new PropertyGridObjectSettingDescription("root", true, 0, doc.FirstChild);
                }
            }
            catch
            {
            }

            return null;
        }

        protected void Add(PropertyGridBaseSettingDescription child)
        {
            if (!children.ContainsKey(child.Name))
            {
                children[child.Name] = child;
            }
        }

        public override void Serialize(XmlWriter xml)
        {
            BeginSerialization(xml, "object");
            // Children are written in the dictionary's enumeration order; Order is only stored as
            // an attribute and is not used to sort.
            foreach (var child in children.Values)
            {
                child.Serialize(xml);
            }
            EndSerialization(xml);
        }

        public override PropertyInfo? GetValuePropertyInfo() => null;

        /// <summary>
        /// The writer is disposed before reading the builder because XmlWriter buffers output and
        /// only flushes it into the StringBuilder on dispose.
        /// </summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true
            };
            var writer = XmlWriter.Create(sb, settings);
            
            Serialize(writer);
            
            writer.Dispose();
            return sb.ToString();
        }

        /// <summary>
        /// A null target is ignored. Fields are filled before properties, and members with no
        /// stored child of the same name keep their current values.
        /// </summary>
        public void FillObject(object? res)
        {
            if (res != null)
            {
                var type = res.GetType();
                foreach (var subField in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    FillField(subField, null, res);
                }
                foreach (var subProperty in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    FillField(null, subProperty, res);
                }
            }
        }

        /// <summary>
        /// Maps one member to a typed setting item; members of unsupported types, null values,
        /// lists, null strings or objects, and objects already being described produce no item.
        /// </summary>
        private static void FillObjectSettings(PropertyGridObjectSettingDescription result, object? value, Type type, string name, MemberInfo prop)
        {
            // Defaults used when the member has no DisplayAttribute or BrowsableAttribute: the
            // member name, order 0 and browsable.
            int order = 0;
            string displayName = name;
            bool browsable = true;
            if (prop.GetCustomAttribute(typeof(DisplayAttribute)) is DisplayAttribute displayAttribute)
            {
                if (!string.IsNullOrEmpty(displayAttribute.Name))
                {
                    displayName = displayAttribute.Name;
                }

                // GetOrder returns null when the attribute sets no Order, so the default 0 stays.
                if (displayAttribute.GetOrder() is int o)
                {
                    order = o;
                }
            }

            if (prop.GetCustomAttribute(typeof(System.ComponentModel.BrowsableAttribute)) is System.ComponentModel.BrowsableAttribute browsableAttribute)
            {
                browsable = browsableAttribute.Browsable;
            }

            // Branches on the declared member type, and each branch also needs a value of that
            // exact type. A null value, or an int? member (neither int nor a class), therefore
            // produces no item.
            if (type == typeof(bool))
            {
                if (value is bool bT)
                {
                    result.Add(new PropertyGridBooleanSettingDescription(name, displayName, browsable, order, bT));
                    return;
                }
            }
            else if (type == typeof(int))
            {
                if (value is int iT)
                {
                    result.Add(new PropertyGridIntSettingDescription(name, displayName, browsable, order, iT));
                    return;
                }
            }
            else if (type == typeof(DateTime))
            {
                if (value is DateTime dT)
                {
                    result.Add(new PropertyGridDateSettingDescription(name, displayName, browsable, order, dT));
                    return;
                }
            }
            else if (type == typeof(TimeSpan))
            {
                if (value is TimeSpan tT)
                {
                    result.Add(new PropertyGridTimeSettingDescription(name, displayName, browsable, order, tT));
                    return;
                }
            }
            else if (type == typeof(double))
            {
                if (value is double dblT)
                {
                    // Used unless DisplayFormatAttribute supplies a format string; with it, 2.5 is
                    // stored as "2.50000".
                    string format = "F5";
                    if (prop.GetCustomAttribute(typeof(DisplayFormatAttribute)) is DisplayFormatAttribute displayFormatAttribute && !string.IsNullOrEmpty(displayFormatAttribute.DataFormatString))
                    {
                        format = displayFormatAttribute.DataFormatString;
                    }

                    result.Add(new PropertyGridDoubleSettingDescription(name, displayName, browsable, order, dblT, format));
                    return;
                }
            }
            else if (type == typeof(string))
            {
                if (value is string str)
                {
                    result.Add(new PropertyGridStringSettingDescription(name, displayName, browsable, order, str));
                    return;
                }
            }
            else if (type.IsEnum)
            {
                // Collects the names of every defined value of the enum so the stored description
                // carries the full choice list, e.g. "Red", "Green", "Blue".
                Array arr = type.GetEnumValues();
                var list = new List<string>();
                foreach (var i in arr)
                {
                    if (i != null)
                    {
                        var v = i.ToString();
                        if (v != null)
                        {
                            list.Add(v);
                        }
                    }
                }

                if (value != null)
                {
                    // Stores the current value by its name, e.g. "Green", which FillField later
                    // parses back with Enum.TryParse.
                    result.Add(new PropertyGridEnumSettingDescription(name, displayName, browsable, order, value.ToString()!, list));
                    return;
                }
            }
            else if (type.IsClass && !(value is System.Collections.IList))
            {
                // The set is never null here, because the constructor creates it before calling
                // this. A value already on the current path, such as a child holding a reference
                // back to its parent, is skipped.
                if (value != null && !building!.Contains(value))
                {
                    result.Add(new PropertyGridObjectSettingDescription(name, displayName, browsable, order, value));
                }
            }
        }

        protected void Deserialize(XmlNode root)
        {
            for (var node = root.FirstChild; node != null; node = node.NextSibling)
            {
                // A missing displayName falls back to the element name. Only the exact text "true"
                // makes the entry browsable, and a missing or unparsable order becomes 0.
                string displayName = node.Attributes?["displayName"]?.Value ?? node.Name;
                bool browsable = node.Attributes?["browsable"]?.Value == "true";
                if (!int.TryParse(node.Attributes?["order"]?.Value ?? "0", out var order))
                {
                    order = 0;
                }

                // Any element with child nodes is read as an object. An object that had no
                // children was written as an empty element, so it arrives here as a leaf of type
                // "object", matches no branch and is dropped.
                if (node.ChildNodes.Count > 0)
                {
                    Add(new PropertyGridObjectSettingDescription(displayName, browsable, order, node));
                    continue;
                }
                else
                {
                    // Catches constructor failures such as an out-of-range day or month in a date,
                    // so only that entry is skipped.
                    try
                    {
                        var type = node.Attributes?["type"]?.Value;
                        var val = node.Attributes?["value"]?.Value;
                        if (type == "bool")
                        {
                            // Anything other than the exact text "true", including a missing
                            // value, reads as false.
                            var newChild = new PropertyGridBooleanSettingDescription(node.Name, displayName, browsable, order, val == "true");
                            Add(newChild);
                        }
                        else if (type == "int")
                        {
                            if (val != null && int.TryParse(val, out var ival))
                            {
                                var newChild = new PropertyGridIntSettingDescription(node.Name, displayName, browsable, order, ival);
                                Add(newChild);
                            }
                        }
                        else if (type == "date")
                        {
                            if (val != null)
                            {
                                // Splits the "dd.MM.yyyy" text into day, month and year, and
                                // requires exactly three numeric parts.
                                var vs = val.Split('.');
                                if (vs.Length == 3)
                                {
                                    if (int.TryParse(vs[0], out var d) && int.TryParse(vs[1], out var m) && int.TryParse(vs[2], out var y))
                                    {
                                        var newChild = new PropertyGridDateSettingDescription(node.Name, displayName, browsable, order, new DateTime(y, m, d));
                                        Add(newChild);
                                    }
                                }
                            }
                        }
                        else if (type == "time")
                        {
                            if (val != null)
                            {
                                // "02:03:04" splits into 2, 3 and 4 and becomes a span of 2 h 3
                                // min 4 s.
                                var vs = val.Split(':');
                                if (vs.Length == 3)
                                {
                                    if (int.TryParse(vs[0], out var h) && int.TryParse(vs[1], out var m) && int.TryParse(vs[2], out var s))
                                    {
                                        var newChild = new PropertyGridTimeSettingDescription(node.Name, displayName, browsable, order, new TimeSpan(h, m, s));
                                        Add(newChild);
                                    }
                                }
                            }
                        }
                        else if (type ==  "double")
                        {
                            var format = node.Attributes?["format"]?.Value;
                            // Both value and format must be present; parsing with the invariant
                            // culture matches how the value was written.
                            if (val != null && format != null && double.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, out var d))
                            {
                                var newChild = new PropertyGridDoubleSettingDescription(node.Name, displayName, browsable, order, d, format);
                                Add(newChild);
                            }
                        }
                        else if (type == "string")
                        {
                            if (val != null)
                            {
                                var newChild = new PropertyGridStringSettingDescription(node.Name, displayName, browsable, order, val);
                                Add(newChild);
                            }
                        }
                        else if (type == "enum")
                        {
                            // A missing values attribute gives null, and the entry is then
                            // skipped.
                            var values = node.Attributes?["values"]?.Value.Split(';');
                            if (val != null && values != null)
                            {
                                var newChild = new PropertyGridEnumSettingDescription(node.Name, displayName, browsable, order, val, values);
                                Add(newChild);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A member is set only when a child with its name exists and the child's kind matches the
        /// member's declared type; otherwise the member keeps its value. Exceptions from setting,
        /// such as a property with no setter, are swallowed.
        /// </summary>
        private void FillField(FieldInfo? field, PropertyInfo? property, object? res)
        {
            string name = field?.Name ?? property?.Name ?? string.Empty;
            Type? type = field?.FieldType ?? property?.PropertyType;
            if (children.TryGetValue(name, out var child))
            {
                try
                {
                    if (type == typeof(bool))
                    {
                        if (child is PropertyGridBooleanSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type == typeof(int))
                    {
                        if (child is PropertyGridIntSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type == typeof(DateTime))
                    {
                        if (child is PropertyGridDateSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type == typeof(TimeSpan))
                    {
                        if (child is PropertyGridTimeSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type == typeof(double))
                    {
                        if (child is PropertyGridDoubleSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type == typeof(string))
                    {
                        if (child is PropertyGridStringSettingDescription bs)
                        {
                            field?.SetValue(res, bs.Value);
                            property?.SetValue(res, bs.Value);
                        }
                    }
                    else if (type != null && type.IsEnum)
                    {
                        if (child is PropertyGridEnumSettingDescription bs)
                        {
                            // Parses the stored name into the current enum type; a name no longer
                            // defined leaves the member unchanged.
                            if (Enum.TryParse(type, bs.Value, out var val))
                            {
                                field?.SetValue(res, val);
                                property?.SetValue(res, val);
                            }
                        }
                    }
                    else if (type != null && type.IsClass && !typeof(System.Collections.IList).IsAssignableFrom(type))
                    {
                        if (child is PropertyGridObjectSettingDescription bs)
                        {
                            // Nested objects are filled in place, using the field's value or else
                            // the property's. If that value is null, FillObject does nothing, so
                            // no new nested object is created.
                            var val = field != null ? field.GetValue(res) : null;
                            if (val == null)
                            {
                                val = property?.GetValue(res);
                            }
                            bs.FillObject(val);
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
