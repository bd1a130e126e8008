using System;


using JsonFx.Json;

namespace raksha
{
    /// <summary>
    /// A contract says how many values a field holds; Optional is the first member and so the
    /// default value.
    /// </summary>
    public enum FieldContract
    {
        Optional,   // 0..1    [optional]                  zero or one item (default)
        Required,   // 1        [required]                  contains a value
        Repeated,   // *        [repeated]                  zero or more items
    }

    public enum TimeSpanUnit
    {
        None = 0,
        Millisecond,
        Second,
        Minute,
        Hour,
        Day
    }

    /// <summary>
    /// The numbers are set explicitly, so members must keep their values when the list changes, in
    /// case definitions or caches store them as numbers.
    /// </summary>
    public enum FieldType
    {
        Double = 0,
        Float = 1,
        Int64 = 2,
        Int32 = 3,
        Sint64 = 4,
        Sint32 = 5,
        Uint64 = 6,
        Uint32 = 7,
        Boolean = 8,
        String = 9,
        Reference = 10, // for references to other classes
        Bytes = 11,
        Colour = 12,
        Embedded = 13,
        Enumeration = 14,
        ExtensionDictionary = 15,
        Formula = 16,
		ForeignRoot = 17,
        Duration = 18,
        DateTime = 19,
    }
}
