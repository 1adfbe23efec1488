/*
 * Turns an object into a compact binary record and back, using reflection over the public
 * properties that carry FastIndexAttribute. Each property becomes a field: a 4-byte index, a
 * 1-byte FieldType tag, a 4-byte payload length and the payload, so a reader can step over any
 * field it can't decode. A FastFormatter is built per type and holds one PropertyWrapper per
 * marked property; Write runs every wrapper in turn, and Read creates an instance and hands each
 * field to the wrapper with the matching index. Nested class properties and class-typed array
 * elements get a formatter of their own, and the thread-static building map lets a type that
 * contains itself reuse the formatter still under construction. Writing grows the caller's buffer
 * by doubling, passed back through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Braritro.Shared.Storages.Details;
using System.Collections;

namespace Braritro.Shared.Storages
{
    public class FastFormatter
    {
        #region Inner classes

        /// <summary>
        /// The tag byte stored after each property index; members are cast straight to and from a
        /// byte, so reordering or inserting members changes the meaning of data already written.
        /// </summary>
        private enum FieldType
        {
            Unsupported,
            Null,
            Class,
            String,
            Int32,
            Int64,
            Double,
            DateTime,
            Enum,
            UInt32,
            UInt64
        }

        /// <summary>
        /// Binds one marked property to its FastIndex and encodes and decodes that property's
        /// value; the constructor settles, once per property, whether it is a scalar, a nested
        /// class or an array, and of which element kind.
        /// </summary>
        private sealed class PropertyWrapper
        {
            public PropertyWrapper(int index, PropertyInfo propertyInfo)
            {
                this.index = index;
                this.propertyInfo = propertyInfo;
                // For arrays the element kind goes into arrayFieldType; element types not listed
                // here, such as string, leave it null, and Write then records the whole array as
                // Unsupported.
                if (propertyInfo.PropertyType.IsArray)
                {
                    arrayElementType = propertyInfo.PropertyType.GetElementType();
                    if (arrayElementType != null)
                    {
                        // A nullable element such as int? is reduced to its underlying type for
                        // choosing the kind, while the nullable type is kept so SetValue can build
                        // an array that holds nulls.
                        if (Nullable.GetUnderlyingType(arrayElementType) != null)
                        {
                            arrayElementNullableType = arrayElementType;
                            arrayElementType = arrayElementType.GenericTypeArguments[0];
                        }
                        
                        if (arrayElementType.IsEnum)
                        {
                            arrayFieldType = FieldType.Enum;
                        }
                        else if (arrayElementType == typeof(double))
                        {
                            arrayFieldType = FieldType.Double;
                        }
                        else if (arrayElementType == typeof(int))
                        {
                            arrayFieldType = FieldType.Int32;
                        }
                        else if (arrayElementType == typeof(long))
                        {
                            arrayFieldType = FieldType.Int64;
                        }
                        else if (arrayElementType == typeof(ulong))
                        {
                            arrayFieldType = FieldType.UInt64;
                        }
                        else if (arrayElementType == typeof(uint))
                        {
                            arrayFieldType = FieldType.UInt32;
                        }
                        else if (arrayElementType == typeof(DateTime))
                        {
                            arrayFieldType = FieldType.DateTime;
                        }
                        else if (arrayElementType.IsClass && arrayElementType != typeof(string))
                        {
                            arrayFieldType = FieldType.Class;
                            // building is non-null here because wrappers are only created inside a
                            // FastFormatter constructor on this same thread; a hit means the
                            // element type is still being built further up the chain, such as a
                            // node holding an array of nodes.
                            formatter = building!.GetValueOrDefault(arrayElementType) ?? new FastFormatter(arrayElementType);
                        }
                    }
                }
                else if (propertyInfo.PropertyType.IsClass && propertyInfo.PropertyType != typeof(string))
                {
                    // Any other class-typed property except string gets a nested formatter;
                    // properties that are neither arrays nor classes, such as int or int?, keep
                    // formatter null and are handled by the type tests in Write.
                    formatter = building!.GetValueOrDefault(propertyInfo.PropertyType) ?? new FastFormatter(propertyInfo.PropertyType);
                }
            }

            /// <summary>
            /// Appends this property's field at offset and moves offset past it; buffer may be
            /// replaced by a larger array, which is why both are ref. The index goes first, then
            /// exactly one branch below writes the tag, the length and the payload.
            /// </summary>
            public void Write(object o, ref byte[] buffer, ref int offset)
            {
                CheckAvailableSpace(ref buffer, offset, 4);
                FastBitConverter.WriteInt(buffer, offset, index);

                offset += 4;

                // A property with no getter reads as null here and so is written as a Null field.
                var obj = propertyInfo.GetMethod?.Invoke(o, null);

                if (obj == null)
                {
                    //we only need the type

                    CheckAvailableSpace(ref buffer, offset, 5);
                    buffer[offset++] = (byte)FieldType.Null;
                    //and length always 0
                    FastBitConverter.WriteInt(buffer, offset, 0);
                    offset += 4;

                    return;
                }

                // The array test keeps arrays of class elements, which also have a formatter, out
                // of this branch.
                if (formatter != null && !arrayFieldType.HasValue)
                {
                    // Room for the five header bytes is made first, because a nested formatter with
                    // no marked properties writes nothing and so never grows the buffer.
                    CheckAvailableSpace(ref buffer, offset, 5);
                    var locOffset = offset;
                    offset += 5;
                    // len is the byte count the nested formatter wrote; it is backfilled as this
                    // field's length so Read can hand exactly that span to the nested formatter's
                    // Read.
                    var len = formatter.Write(obj, ref buffer, ref offset);
                    buffer[locOffset] = (byte)FieldType.Class;
                    FastBitConverter.WriteInt(buffer, locOffset + 1, len);
                    return;
                }

                if (obj is string s)
                {
                    // UTF-8 never needs more than three bytes per UTF-16 char, so four per char
                    // plus the tag and length bytes is enough; for example "héllo" reserves 5 * 4
                    // + 5 = 25 bytes and encodes to 6.
                    var maxBytes = s.Length * 4 + 5;
                    CheckAvailableSpace(ref buffer, offset, maxBytes);
                    buffer[offset++] = (byte)FieldType.String;
                    // The text is encoded straight after a 4-byte gap, and the gap is then filled
                    // with the byte count GetBytes returned.
                    var len = System.Text.Encoding.UTF8.GetBytes(
                        s, new Span<byte>(buffer, offset + 4, buffer.Length - offset - 4));
                    FastBitConverter.WriteInt(buffer, offset, len);
                    offset += 4 + len;
                    return;
                }

                if (obj is int i)
                {
                    CheckAvailableSpace(ref buffer, offset, 9);
                    buffer[offset++] = (byte)FieldType.Int32;
                    FastBitConverter.WriteInt(buffer, offset, 4);
                    FastBitConverter.WriteInt(buffer, offset + 4, i);

                    // Tag, length 4 and value make 1 + 4 + 4 = 9 bytes; the tag byte was already
                    // counted by offset++, hence the step of 8.
                    offset += 8;
                    return;
                }

                if (obj is long l)
                {
                    CheckAvailableSpace(ref buffer, offset, 13);
                    buffer[offset++] = (byte)FieldType.Int64;
                    FastBitConverter.WriteInt(buffer, offset, 8);
                    FastBitConverter.WriteLong(buffer, offset + 4, l);

                    offset += 12;
                    return;
                }

                if (obj is uint ui)
                {
                    CheckAvailableSpace(ref buffer, offset, 9);
                    buffer[offset++] = (byte)FieldType.UInt32;
                    FastBitConverter.WriteInt(buffer, offset, 4);
                    FastBitConverter.WriteUInt(buffer, offset + 4, ui);

                    offset += 8;
                    return;
                }

                if (obj is ulong ul)
                {
                    CheckAvailableSpace(ref buffer, offset, 13);
                    buffer[offset++] = (byte)FieldType.UInt64;
                    FastBitConverter.WriteInt(buffer, offset, 8);
                    FastBitConverter.WriteULong(buffer, offset + 4, ul);

                    offset += 12;
                    return;
                }

                if (obj is double d)
                {
                    CheckAvailableSpace(ref buffer, offset, 13);
                    buffer[offset++] = (byte)FieldType.Double;
                    FastBitConverter.WriteInt(buffer, offset, 8);
                    // The double is stored as its raw IEEE 754 bits, so NaN and negative zero come
                    // back exactly as written.
                    FastBitConverter.WriteLong(buffer, offset + 4, BitConverter.DoubleToInt64Bits(d));

                    offset += 12;
                    return;
                }

                if (obj is DateTime date)
                {
                    CheckAvailableSpace(ref buffer, offset, 13);
                    buffer[offset++] = (byte)FieldType.DateTime;
                    FastBitConverter.WriteInt(buffer, offset, 8);
                    // Only Ticks is stored, so DateTime.Kind is not kept and SetValue rebuilds the
                    // value with Kind Unspecified.
                    FastBitConverter.WriteLong(buffer, offset + 4, date.Ticks);

                    offset += 12;
                    return;
                }

                if (obj is Enum)
                {
                    CheckAvailableSpace(ref buffer, offset, 6);
                    buffer[offset++] = (byte)FieldType.Enum;
                    FastBitConverter.WriteInt(buffer, offset, 1);
                    // An enum is stored as a single payload byte with length 1.
                    buffer[offset + 4] = (byte)(int)obj;

                    offset += 5;
                    return;
                }

                // Array layout: the element kind as tag, a 4-byte length, a 4-byte element count,
                // then for each element a 1-byte presence marker, a 4-byte length and the payload.
                // For example an int?[] {5, null} gives a length of 4 + (1 + 4 + 4) + (1 + 4) =
                // 18.
                if (arrayFieldType != null && obj is IList arr)
                {
                    var count = arr.Count;
                    CheckAvailableSpace(ref buffer, offset, 1 + 4 + 4);
                    buffer[offset++] = (byte)arrayFieldType.Value;

                    // offsetMarker remembers the length slot, which can only be filled after the
                    // loop; the length measured from locOffset includes the 4-byte count, as
                    // SetValue expects.
                    var offsetMarker = offset;
                    offset += 4;
                    var locOffset = offset;
                    FastBitConverter.WriteInt(buffer, offset, count);
                    offset += 4;

                    for (var index = 0; index < count; index++)
                    {
                        var val = arr[index];
                        // Marker 1 means a value follows; a null element gets marker 0 and length
                        // 0 in the else branch, keeping every element's header the same size.
                        if (val != null)
                        {
                            CheckAvailableSpace(ref buffer, offset, 1);
                            buffer[offset++] = 1;

                            switch (arrayFieldType)
                            {
                                case FieldType.Enum:
                                {
                                    //array length
                                    CheckAvailableSpace(ref buffer, offset, 1 + 4);
                                    FastBitConverter.WriteInt(buffer, offset, 1);
                                    offset += 4;
                                    buffer[offset] = (byte)(int)val;
                                    offset++;
                                    break;
                                }
                                // The when clauses pair the element kind with the boxed value's
                                // actual type; a value that matches neither falls through to
                                // default.
                                case FieldType.Double when val is double vald:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 8);
                                    FastBitConverter.WriteInt(buffer, offset, 8);
                                    FastBitConverter.WriteLong(buffer, offset + 4, BitConverter.DoubleToInt64Bits(vald));
                                    offset += 12;
                                    break;
                                }
                                case FieldType.Int32 when val is int vali:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 4);
                                    FastBitConverter.WriteInt(buffer, offset, 4);
                                    FastBitConverter.WriteInt(buffer, offset + 4, vali);
                                    offset += 8;
                                    break;
                                }
                                case FieldType.Int64 when val is long vall:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 8);
                                    FastBitConverter.WriteInt(buffer, offset, 8);
                                    FastBitConverter.WriteLong(buffer, offset + 4, vall);
                                    offset += 12;
                                    break;
                                }
                                case FieldType.UInt32 when val is uint valui:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 4);
                                    FastBitConverter.WriteInt(buffer, offset, 4);
                                    FastBitConverter.WriteUInt(buffer, offset + 4, valui);
                                    offset += 8;
                                    break;
                                }
                                case FieldType.UInt64 when val is ulong valul:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 8);
                                    FastBitConverter.WriteInt(buffer, offset, 8);
                                    FastBitConverter.WriteULong(buffer, offset + 4, valul);
                                    offset += 12;
                                    break;
                                }
                                case FieldType.DateTime when val is DateTime vald:
                                {
                                    CheckAvailableSpace(ref buffer, offset, 4 + 8);
                                    FastBitConverter.WriteInt(buffer, offset, 8);
                                    FastBitConverter.WriteLong(buffer, offset + 4, vald.Ticks);
                                    offset += 12;
                                    break;
                                }
                                default:
                                    if (formatter != null)
                                    {
                                        // A class element reserves a 4-byte length, lets the
                                        // nested formatter write the element's fields, then
                                        // backfills how many bytes it wrote.
                                        var tmpOffset = offset;
                                        offset += 4;
                                        var len = formatter.Write(val, ref buffer, ref offset);
                                        FastBitConverter.WriteInt(buffer, tmpOffset, len);
                                    }

                                    break;
                            }
                        }
                        else
                        {
                            CheckAvailableSpace(ref buffer, offset, 5);
                            buffer[offset++] = 0;
                            FastBitConverter.WriteInt(buffer, offset, 0);
                            offset += 4;
                        }
                    }

                    // Backfills the length measured from the count onward, so Read can step over
                    // the whole array as one field.
                    FastBitConverter.WriteInt(buffer, offsetMarker, offset - locOffset);

                    return;
                }

                // Values of any other type, such as bool or float, are recorded as Unsupported
                // with zero length, and Read skips such fields.
                CheckAvailableSpace(ref buffer, offset, 5);
                buffer[offset++] = (byte)FieldType.Unsupported;
                FastBitConverter.WriteInt(buffer, offset, 0);
                offset += 4;
            }

            /// <summary>
            /// Decodes one field tagged ft whose payload is len bytes at offset and assigns it to o
            /// through the property's setter. The tag, not the property's type, picks the decoder;
            /// if the setter rejects the decoded value, the catch absorbs the exception, the
            /// property keeps its current value and Read goes on with the next field.
            /// </summary>
            public void SetValue(object o, FieldType ft, byte[] source, int offset, int len)
            {
                try
                {
                    // array first
                    if (arrayFieldType != null && arrayElementType != null)
                    {
                        // An array property only takes a field tagged with its own element kind;
                        // any other tag, Null included, leaves the property as the new instance
                        // had it.
                        if (arrayFieldType == ft)
                        {
                            var count = FastBitConverter.ReadInt(source, offset);
                            offset += 4;
                            // The array uses the nullable element type when there is one, so
                            // elements with marker 0 can be stored as null.
                            var arrOut = Array.CreateInstance(arrayElementNullableType ?? arrayElementType, count);

                            for (var index = 0; index < count; index++)
                            {
                                var nullableMarker = source[offset++];
                                // cLen is read for every element, nulls included, and offset
                                // advances by it after decoding, so an element this loop doesn't
                                // decode is still stepped over.
                                var cLen = FastBitConverter.ReadInt(source, offset);
                                offset += 4;

                                if (nullableMarker == 0)
                                {
                                    arrOut.SetValue(null, index);
                                }
                                else if (ft == FieldType.Enum)
                                {
                                    var intVal = source[offset];
                                    if (arrayElementType.IsEnum)
                                    {
                                        // Enum.ToObject turns the stored byte back into the
                                        // element's enum type.
                                        arrOut.SetValue(Enum.ToObject(arrayElementType, intVal), index);
                                    }
                                    else if (arrayElementType.GenericTypeArguments.Length == 1)
                                    {
                                        arrOut.SetValue(Enum.ToObject(arrayElementType.GenericTypeArguments[0], intVal), index);
                                    }
                                }
                                else if (ft == FieldType.Double)
                                {
                                    var dbVal = BitConverter.Int64BitsToDouble(FastBitConverter.ReadLong(source, offset));
                                    arrOut.SetValue(dbVal, index);
                                }
                                else if (ft == FieldType.Int32)
                                {
                                    var intVal = FastBitConverter.ReadInt(source, offset);
                                    arrOut.SetValue(intVal, index);
                                }
                                else if (ft == FieldType.Int64)
                                {
                                    var intVal = FastBitConverter.ReadLong(source, offset);
                                    arrOut.SetValue(intVal, index);
                                }
                                else if (ft == FieldType.UInt32)
                                {
                                    var intVal = FastBitConverter.ReadUInt(source, offset);
                                    arrOut.SetValue(intVal, index);
                                }
                                else if (ft == FieldType.UInt64)
                                {
                                    var intVal = FastBitConverter.ReadULong(source, offset);
                                    arrOut.SetValue(intVal, index);
                                }
                                else if (ft == FieldType.DateTime)
                                {
                                    var dateVal = FastBitConverter.ReadLong(source, offset);
                                    var dt = new DateTime(dateVal);
                                    arrOut.SetValue(dt, index);
                                }
                                else if (ft == FieldType.Class && formatter != null)
                                {
                                    arrOut.SetValue(formatter.Read(source, offset, cLen), index);
                                }

                                offset += cLen;
                            }

                            // The array is assigned only once it is fully built, so an exception
                            // part way through leaves the old value in place.
                            propertyInfo.SetMethod?.Invoke(o, [arrOut]);
                        }
                    }
                    else if (ft == FieldType.Null)
                    {
                        // A Null field passes a single null argument to the setter through the
                        // shared nullarg array.
                        propertyInfo.SetMethod?.Invoke(o, nullarg);
                    }
                    else if (ft == FieldType.Class && formatter != null)
                    {
                        propertyInfo.SetMethod?.Invoke(o, [formatter.Read(source, offset, len)]);
                    }
                    else if (ft == FieldType.String)
                    {
                        // len is the UTF-8 byte count Write recorded, not a char count.
                        var s = System.Text.Encoding.UTF8.GetString(source, offset, len);
                        propertyInfo.SetMethod?.Invoke(o, [s]);
                    }
                    else if (ft == FieldType.Int32)
                    {
                        var i = FastBitConverter.ReadInt(source, offset);
                        propertyInfo.SetMethod?.Invoke(o, [i]);
                    }
                    else if (ft == FieldType.Int64)
                    {
                        var l = FastBitConverter.ReadLong(source, offset);
                        propertyInfo.SetMethod?.Invoke(o, [l]);
                    }
                    else if (ft == FieldType.UInt32)
                    {
                        var i = FastBitConverter.ReadUInt(source, offset);
                        propertyInfo.SetMethod?.Invoke(o, [i]);
                    }
                    else if (ft == FieldType.UInt64)
                    {
                        var ul = FastBitConverter.ReadULong(source, offset);
                        propertyInfo.SetMethod?.Invoke(o, [ul]);
                    }
                    else if (ft == FieldType.Double)
                    {
                        var d = BitConverter.Int64BitsToDouble(FastBitConverter.ReadLong(source, offset));
                        propertyInfo.SetMethod?.Invoke(o, [d]);
                    }
                    else if (ft == FieldType.DateTime)
                    {
                        var l = FastBitConverter.ReadLong(source, offset);
                        var d = new DateTime(l);
                        propertyInfo.SetMethod?.Invoke(o, [d]);
                    }
                    else if (ft == FieldType.Enum)
                    {
                        var intVal = source[offset];
                        if (propertyInfo.PropertyType.IsEnum)
                        {
                            propertyInfo.SetMethod?.Invoke(o, [intVal]);
                        }
                        else if (propertyInfo.PropertyType.GenericTypeArguments.Length == 1)
                        {
                            // A nullable enum property has one generic argument, the enum type,
                            // which Enum.ToObject converts the stored byte into.
                            propertyInfo.SetMethod?.Invoke(o, [Enum.ToObject(propertyInfo.PropertyType.GenericTypeArguments[0], intVal)]);
                        }
                    }
                }
                catch
                {
                    //too bad
                }
            }

            /// <summary>
            /// Doubles the buffer until bytesToWrite more bytes fit after offset; Array.Resize
            /// keeps the bytes already written and swaps the caller's reference through ref. For
            /// example a 4096-byte buffer with offset 4090 and 13 bytes to write becomes 8192
            /// bytes.
            /// </summary>
            private static void CheckAvailableSpace(ref byte[] buffer, int offset, int bytesToWrite)
            {
                while (offset + bytesToWrite > buffer.Length)
                {
                    Array.Resize(ref buffer, buffer.Length * 2);
                }
            }
            private readonly PropertyInfo propertyInfo;
            private readonly int index;
            /// <summary>
            /// Set for class-typed properties and for arrays of class elements; null otherwise.
            /// </summary>
            private readonly FastFormatter formatter;
            private readonly Type arrayElementType;
            /// <summary>
            /// Null for non-arrays and for arrays whose element type has no matching FieldType.
            /// </summary>
            private readonly FieldType? arrayFieldType;
            /// <summary>
            /// The Nullable&lt;T&gt; element type when elements are nullable; arrayElementType then
            /// holds T.
            /// </summary>
            private readonly Type arrayElementNullableType;
            /// <summary>
            /// One-element argument array for setting null; it is never written to, so one instance
            /// serves every wrapper.
            /// </summary>
            private static readonly object[] nullarg = [null];
        }

        #endregion

        #region Statics

        /// <summary>
        /// Type.GetProperties on an interface returns only the properties it declares itself, so
        /// for interfaces this walks every inherited interface breadth-first, with considered
        /// making sure each is visited once even when reached by several paths. Classes get their
        /// public instance properties directly.
        /// </summary>
        private static PropertyInfo[] GetPublicProperties(Type type)
        {
            if (type.IsInterface)
            {
                var propertyInfos = new List<PropertyInfo>();

                var considered = new List<Type>();
                var queue = new Queue<Type>();
                considered.Add(type);
                queue.Enqueue(type);

                while (queue.Count > 0)
                {
                    var subType = queue.Dequeue();
                    foreach (Type subInterface in subType.GetInterfaces())
                    {
                        if (considered.Contains(subInterface)) continue;

                        considered.Add(subInterface);
                        queue.Enqueue(subInterface);
                    }

                    var typeProperties = subType.GetProperties(
                         BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance);

                    var newPropertyInfos = typeProperties
                        .Where(x => !propertyInfos.Contains(x));

                    // Each batch goes to the front, so properties of interfaces found later come
                    // before those found earlier; the Contains filter drops duplicates.
                    propertyInfos.InsertRange(0, newPropertyInfos);
                }

                return propertyInfos.ToArray();
            }

            return type.GetProperties(
                                 BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Registers itself in building before scanning properties, so wrappers that meet this type
        /// again reuse this instance rather than recursing without end, and removes itself once
        /// every wrapper exists. Only properties with FastIndexAttribute are kept, keyed by
        /// FastIndex; two properties with the same index leave only the last one scanned.
        /// </summary>
        public FastFormatter(Type type)
        {
            this.type = type;
            // building is thread-static, so each thread starts with null and creates its own map.
            building ??= [];
            building[type] = this;

            foreach (var pInfo in GetPublicProperties(type))
            {
                var att = pInfo.GetCustomAttribute<FastIndexAttribute>();
                if (att != null)
                {
                    properties[att.FastIndex] = new PropertyWrapper(att.FastIndex, pInfo);
                }
            }
            building.Remove(type);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes every marked property of o from offset onward and returns the bytes written,
        /// which callers store as the record's length; a type with no marked properties writes and
        /// returns 0. Field order doesn't matter to Read, since each field carries its own index.
        /// </summary>
        public Int32 Write(object o, ref byte[] buffer, ref int offset)
        {
            var oldOffset = offset;
            foreach (var prop in properties)
            {
                prop.Value.Write(o, ref buffer, ref offset);
            }

            return offset - oldOffset;
        }

        /// <summary>
        /// Creates an instance through the parameterless constructor, public or not, then walks len
        /// bytes of fields starting at offset. Each part of a field's 9-byte header is checked
        /// against the bytes left, so a short tail ends the loop instead of reading past the
        /// record.
        /// </summary>
        public object Read(byte[] source, int offset, int len)
        {
            var ret = Activator.CreateInstance(type, true);
            if (ret != null)
            {
                while (len > 0)
                {
                    //read the index
                    if (len < 4)
                    {
                        break;
                    }

                    var index = FastBitConverter.ReadInt(source, offset);
                    offset += 4;
                    len -= 4;

                    //read the type
                    if (len < 1)
                    {
                        break;
                    }

                    var ft = (FieldType)source[offset++];
                    len--;

                    //read the length
                    if (len < 4)
                    {
                        break;
                    }

                    var l = FastBitConverter.ReadInt(source, offset);
                    offset += 4;
                    len -= 4;

                    // A field is decoded only when its payload fits, its index belongs to a marked
                    // property and it isn't Unsupported; otherwise it is skipped by its length, so
                    // fields of indices this type no longer has are tolerated. When l is larger
                    // than what remains, len goes negative after the skip and the loop ends.
                    if (len >= l && properties.TryGetValue(index, out var p) && p != null && ft != FieldType.Unsupported)
                    {
                        p.SetValue(ret, ft, source, offset, l);
                    }

                    offset += l;
                    len -= l;
                }
            }

            return ret;
        }

        #endregion

        #region Fields

        private readonly Type type;
        /// <summary>
        /// Keyed by FastIndex; Read looks fields up here and Write enumerates it.
        /// </summary>
        private readonly Dictionary<int, PropertyWrapper> properties = [];

        /// <summary>
        /// The formatters being constructed on this thread by type, so a member of a type that holds
        /// itself, such as a tree node, shares its owner's formatter instead of building one more.
        /// </summary>
        [ThreadStatic] private static Dictionary<Type, FastFormatter>? building;

        #endregion
    }
}
