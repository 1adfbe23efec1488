/*
 * Builds trees of grid rows by reflection, either from the public read-write properties of an
 * object or from a tree of setting descriptions. FromObject maps each property by its type to a
 * row kind and descends into nested objects and lists through FromObject and FromList. It attaches
 * each row to its property and owner, then sorts the rows by order. FromDescription does the same
 * from description nodes. CheckInteractivity, Detach and UpdateDisplayFormat walk a finished tree.
 */
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using Braritro.Shared.Collections;
using Braritro.Shared.Serialization;
using System.ComponentModel;
using Braritro.Shared.Serialization.Details;

namespace Braritro.Shared.PropertyGrid;

public static class PropertyGridHelper
{
    /// <summary>
    /// Calls CheckInteractivity on every row, each parent before its children, down the whole tree;
    /// a null collection is skipped.
    /// </summary>
    public static void CheckInteractivity(TreeCollection<PropertyBase> collection)
    {
        if (collection != null)
            foreach (var c in collection)
            {
                c.CheckInteractivity();
                CheckInteractivity(c.Children);
            }
    }

    /// <summary>
    /// Detaches every row, each parent before its children; a null collection is skipped.
    /// </summary>
    public static void Detach(TreeCollection<PropertyBase> collection)
    {
        if (collection != null)
            foreach (var c in collection)
            {
                c.Detach();
                Detach(c.Children);
            }
    }
    /// <summary>
    /// Follows a dotted path one segment per level by PropertyName, taking the first match at each
    /// level. Example: "Limits.Max" finds the row named Limits, then the child named Max, and gives
    /// it the format only if it is a PropertyDouble. A segment with no match does nothing, and a
    /// path starting with a dot is treated as a single name.
    /// </summary>
    public static void UpdateDisplayFormat(TreeCollection<PropertyBase> items, string propertyPath, string format)
    {
        if (items != null)
            if (propertyPath.IndexOf('.') > 0)
            {
                int ind = propertyPath.IndexOf('.');
                var name = propertyPath[..ind];
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].PropertyName == name)
                    {
                        UpdateDisplayFormat(items[i].Children, propertyPath[(ind + 1)..], format);
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].PropertyName == propertyPath)
                    {
                        if (items[i] is PropertyDouble pd)
                        {
                            pd.UpdateDisplayFormat(format);
                            break;
                        }
                    }
                }
            }
    }

    /// <summary>
    /// Bubble sort by Order, repeated until a pass makes no swap; rows with equal Order keep their
    /// relative order, because only a strictly smaller Order swaps.
    /// </summary>
    private static void SortByOrder(TreeCollection<PropertyBase> result)
    {
        bool ok = false;
        while (!ok)
        {
            ok = true;
            for (int i = 1; i < result.Count; i++)
            {
                if (result[i].Order < result[i - 1].Order)
                {
                    ok = false;
                    (result[i - 1], result[i]) = (result[i], result[i - 1]);
                }
            }
        }
    }

    /// <summary>
    /// Builds one row per browsable child description, with the row kind chosen by the
    /// description's kind. An object description becomes a group of its own rows and is dropped
    /// when it has none.
    /// </summary>
    private static TreeCollection<PropertyBase> FromDescription(IPropertyGrid pg, PropertyGridObjectSettingDescription o)
    {
        var result = new TreeCollection<PropertyBase>();
        foreach (var child in o.Children.Values)
        {
            var name = child.DisplayName;
            int order = child.Order;
            if (child.Browsable)
            {
                PropertyBase p = null;
                if (child is PropertyGridBooleanSettingDescription)
                {
                    p = new PropertyBool(pg, name);
                }
                else if (child is PropertyGridIntSettingDescription)
                {
                    p = new PropertyInt(pg, name);
                }
                else if (child is PropertyGridDateSettingDescription)
                {
                    p = new PropertyDate(pg, name, null);
                }
                else if (child is PropertyGridTimeSettingDescription)
                {
                    p = new PropertyTime(pg, name, null);
                }
                else if (child is PropertyGridDoubleSettingDescription desc)
                {
                    p = new PropertyDouble(pg, name, desc.Format);
                }
                else if (child is PropertyGridStringSettingDescription)
                {
                    p = new PropertyString(pg, name);
                }
                else if (child is PropertyGridEnumSettingDescription enu)
                {
                    p = new PropertyEnumDescription(pg, name, enu.Values);
                }
                else if (child is PropertyGridObjectSettingDescription od)
                {
                    var g = new PropertyGroup(pg, name);
                    var lst = FromDescription(pg, od);
                    if (lst.Count > 0)
                    {
                        for (int i = 0; i < lst.Count; i++)
                        {
                            g.Children.Add(lst[i]);
                        }
                        p = g;
                    }
                }
                if (p != null)
                {
                    // The row is added even when the description gives no property info, but it is
                    // attached, with the description as its owner, only when there is one.
                    var prop = child.GetValuePropertyInfo();
                    if (prop != null)
                        p.Attach(prop, order, child);
                    result.Add(p);
                }
            }
        }
        SortByOrder(result);
        return result;
    }


    /// <summary>
    /// The objects whose rows are being built on this thread; an object met again below itself gives
    /// no rows, so a member that refers back to its owner ends the walk.
    /// </summary>
    [ThreadStatic] private static HashSet<object>? building;

    /// <summary>
    /// Descriptions are handed to FromDescription; any other object turns each qualifying public
    /// instance property into a row. An object met again below itself gives no rows. Because it is
    /// removed from building in finally, the same object reached through two sibling properties
    /// still gets rows under both.
    /// </summary>
    public static TreeCollection<PropertyBase> FromObject(IPropertyGrid pg, IPropertyGridLocalizationHelper localizer, object o)
    {
        if (o is PropertyGridObjectSettingDescription d)
        {
            return FromDescription(pg, d);
        }

        var result = new TreeCollection<PropertyBase>();
        // ThreadStatic fields start null on every thread, so the set is created lazily here;
        // reference equality keeps two distinct objects that compare equal from blocking each
        // other.
        building ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
        // A null object, or one already being built higher up on this thread, gives an empty
        // collection.
        if (o == null || !building.Add(o))
            return result;
        try
        {
            foreach (var prop in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                string name = prop.Name;
                int order = 0;
                // The display name and order come from DisplayAttribute; localizer is called
                // without a null check whenever the attribute has a Name.
                var attr = prop.GetCustomAttribute(typeof(DisplayAttribute)) as DisplayAttribute;
                if (attr != null)
                {
                    if (attr.Name != null)
                        name = localizer.Convert(attr.Name);

                    var displayOrder = attr.GetOrder();
                    if (displayOrder != null)
                        order = displayOrder.Value;
                }

                var browsable = true;
                var brsAttr = prop.GetCustomAttribute(typeof(BrowsableAttribute)) as BrowsableAttribute;
                if (brsAttr != null)
                {
                    browsable = brsAttr.Browsable;
                }

                bool hasEditor = false;
                if (prop.GetCustomAttribute(typeof(EditorAttribute)) is EditorAttribute)
                    hasEditor = true;

                // Only browsable, non-indexed properties with both a getter and a setter become
                // rows.
                if (prop.CanRead && prop.CanWrite && browsable && prop.GetIndexParameters().Length == 0)
                {
                    PropertyBase r = null;
                    // An EditorAttribute takes precedence over the property type, so even a bool
                    // with an editor becomes a PropertyEditor.
                    if (hasEditor)
                    {
                        r = new PropertyEditor(pg, name);
                    }
                    else if (prop.PropertyType == typeof(bool))
                    {
                        r = new PropertyBool(pg, name);
                    }
                    else if (prop.PropertyType == typeof(int))
                    {
                        r = new PropertyInt(pg, name);
                    }
                    else if (prop.PropertyType == typeof(DateTime))
                    {
                        r = new PropertyDate(pg, name, null);
                    }
                    else if (prop.PropertyType == typeof(TimeSpan))
                    {
                        r = new PropertyTime(pg, name, null);
                    }
                    else if (prop.PropertyType == typeof(double))
                    {
                        // Doubles default to "F5", five decimal places, unless a DisplayFormat
                        // attribute gives a non-empty format.
                        string format = "F5";
                        var fa = prop.GetCustomAttribute(typeof(DisplayFormatAttribute)) as DisplayFormatAttribute;
                        if (fa != null && !string.IsNullOrEmpty(fa.DataFormatString))
                        {
                            format = fa.DataFormatString;
                        }
                        r = new PropertyDouble(pg, name, format);
                    }
                    else if (prop.PropertyType == typeof(string))
                    {
                        r = new PropertyString(pg, name);

                    }
                    else if (prop.PropertyType.IsEnum)
                    {
                        r = new PropertyEnum(pg, name, prop.PropertyType, localizer);
                    }
                    else if (typeof(System.Collections.IList).IsAssignableFrom(prop.PropertyType))
                    {
                        // An IList property becomes a group named by its display name, holding the
                        // item groups from FromList. With an empty name, the item groups go
                        // straight into result and the list itself makes no row. An empty FromList
                        // result adds nothing.
                        var g = string.IsNullOrEmpty(name) ? null : new PropertyGroup(pg, name);
                        var lst = FromList(pg, localizer, prop, o);
                        if (lst.Count > 0)
                        {
                            for (int i = 0; i < lst.Count; i++)
                            {
                                if (g != null)
                                {
                                    g.Children.Add(lst[i]);
                                }
                                else
                                {
                                    result.Add(lst[i]);
                                }
                            }
                            r = g;
                        }
                    }
                    else
                    {
                        // Any other type is walked as a nested object whose rows form a group; a
                        // null value, or one that gives no rows, adds nothing. The recursion
                        // passes through the building check, so a member that points back to an
                        // ancestor stops here.
                        var g = new PropertyGroup(pg, name);
                        var val = prop.GetValue(o);
                        if (val != null)
                        {
                            var lst = FromObject(pg, localizer, val);
                            if (lst.Count > 0)
                            {
                                for (int i = 0; i < lst.Count; i++)
                                {
                                    g.Children.Add(lst[i]);
                                }
                                r = g;
                            }
                        }
                    }
                    if (r != null)
                    {
                        // Each row is attached to its PropertyInfo with the order from
                        // DisplayAttribute and with o as its owner.
                        r.Attach(prop, order, o);
                        result.Add(r);
                    }
                }
            }
        }
        finally
        {
            // Removed even when reflection or a row constructor throws, so later walks on this
            // thread are not blocked by a leftover entry.
            building.Remove(o);
        }

        SortByOrder(result);

        // The grid is given o's change notifications only when o produced at least one row.
        if (result.Count > 0)
        {
            if (o is INotifyPropertyChanged opc)
            {
                pg.AddInteractivityHandler(opc);
            }
        }
        return result;
    }

    /// <summary>
    /// Turns the items of a list property into groups. The DisplayFormat DataFormatString names a
    /// string property on each item that supplies the group header; without it nothing is produced.
    /// A non-null item becomes a group when its header is a non-empty string and its own rows are
    /// not empty, and the group takes the item's index as its order. Example: with "Title" and
    /// items titled "A", "" and "B", groups "A" and "B" get orders 0 and 2.
    /// </summary>
    private static TreeCollection<PropertyBase> FromList(IPropertyGrid pg, IPropertyGridLocalizationHelper localizer, PropertyInfo prop, object o)
    {
        var result = new TreeCollection<PropertyBase>();
        var list = prop.GetValue(o) as System.Collections.IList;
        if (list == null)
            return result;

        string headerProperty = "";
        var fa = prop.GetCustomAttribute(typeof(DisplayFormatAttribute)) as DisplayFormatAttribute;
        if (fa != null && fa.DataFormatString != null)
        {
            headerProperty = fa.DataFormatString;
        }

        if (string.IsNullOrEmpty(headerProperty))
            return result;

        for (int i = 0; i < list.Count; i++)
        {
            var item = list[i];
            if (item != null)
            {
                var p = item.GetType().GetProperty(headerProperty);
                if (p != null)
                {
                    if (p.CanRead)
                    {
                        var value = p.GetValue(item) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            var subItems = FromObject(pg, localizer, item);
                            if (subItems.Count > 0)
                            {
                                var g = new PropertyGroup(pg, localizer.Convert(value));
                                foreach (var subItem in subItems)
                                {
                                    g.Children.Add(subItem);
                                }
                                g.Attach(prop, i, o);
                                result.Add(g);
                            }
                        }
                    }
                }
            }
        }

        return result;
    }
}
