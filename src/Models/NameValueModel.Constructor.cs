/*
 * This part of a partial class holds the constructor, which stores the given value and display
 * name.
 */
using System;

namespace Braritro.Shared.Models
{
    public partial class NameValueModel<TValue> where TValue : IComparable
    {
        public NameValueModel(TValue value, string name)
        {
            Value = value;
            Name = name;
        }
    }
}
