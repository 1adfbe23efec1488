/*
 * Builds name and value option lists for pickers and converts picked values back. The lists cover
 * a three-state boolean and enum lists that begin with a -1 "none" entry. The generic subclass
 * pairs a comparable value with a display name. CreateList maps any sequence through two getters,
 * in order, to build such a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braritro.Shared.Models
{
    public class NameValueModel
    {
        /// <summary>
        /// Null is 0 so that a default value means no choice.
        /// </summary>
        public enum NullableBool
        {
            Null = 0,
            False = 1,
            True = 2,
        }

        public static List<NameValueModel<NullableBool>> CreateNullableBool(string nullText, string falseText, string trueText)
        {
            var l = new List<NameValueModel<NullableBool>>
            {
                new NameValueModel<NullableBool>(NullableBool.Null, nullText),
                new NameValueModel<NullableBool>(NullableBool.False, falseText),
                new NameValueModel<NullableBool>(NullableBool.True, trueText),
            };
            return l;
        }

        /// <summary>
        /// Produces (-1, nullText) followed by each member as (int value, member name). For
        /// example, enum { A = 0, B = 1 } gives (-1, none), (0, "A"), (1, "B").
        /// </summary>
        public static List<NameValueModel<int>> CreateNullableEnum<TEnum>(string nullText) where TEnum : struct, Enum
        {
            var l = new List<NameValueModel<int>>()
            {
                new NameValueModel<int>(-1, nullText)
            };


            var lEnum = new List<TEnum>();
            try
            {
                lEnum.AddRange(typeof(TEnum).GetEnumValues().Cast<TEnum>());
            }
            catch { }
            foreach (var e in lEnum)
            {
                // The cast unboxes to int, which requires an int-based enum. Other underlying
                // types throw here, outside the try.
                l.Add(new NameValueModel<int>((int)(object)e, e.ToString()));
            }

            return l;
        }

        /// <summary>
        /// Only True gives true. False, or any undefined number, gives false.
        /// </summary>
        public static bool? Convert(NullableBool value)
        {
            switch (value)
            {
                case NullableBool.Null: return null;
                default: return value == NullableBool.True;
            }
        }

        /// <summary>
        /// Negative inputs, including the -1 "none" entry, give null.
        /// </summary>
        public static TEnum? ConvertNullableEnum<TEnum>(int value) where TEnum : struct, Enum
        {
            if (value >= 0)
            {
                try
                {
                    // For an int-based enum, any non-negative number converts, even one that is
                    // not a defined member, so 99 comes back as an undefined value. A different
                    // underlying type throws InvalidCastException, which the catch turns into
                    // null.
                    return (TEnum)(object)value;
                }
                catch { }
            }
            return null;
        }
    }

    public partial class NameValueModel<TValue> : NameValueModel where TValue : IComparable
    {
        public TValue Value { get; set; }
        public string Name { get; set; }

        public static List<NameValueModel<TValue>> CreateList<T>(IEnumerable<T> list, Func<T, TValue> valueGetter, Func<T, string> nameGetter)
        {
            var l = new List<NameValueModel<TValue>>();
            foreach (var r in list)
            {
                l.Add(new NameValueModel<TValue>(valueGetter(r), nameGetter(r)));
            }
            return l;
        }
    }
}
