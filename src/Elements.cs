/*
 * Turns schema field and message elements into Scala source fragments: type names, builder types,
 * default-value literals, wire and serializer names, and lookups into a root message.
 * ScalaFieldElement derives most results from the wrapped field's type and its repeated and
 * optional flags, and its properties build on each other: scalaType feeds BuilderType,
 * DefaultValue falls back to TypeDefaultValue, and reference fields take their type, wire type and
 * default from the primary key of the referenced table in the root. ScalaMessageElement resolves
 * interface names by walking to the base class message. The remaining classes carry schema data,
 * and JsonIgnore keeps the computed properties out of JsonFx serialization.
 */
using System;
using System.Linq;
using JsonFx.Json;
using System.ComponentModel;

namespace raksha
{
    public class ScalaFieldElement
    {
        private FieldElement fieldElement;

        public ScalaFieldElement(FieldElement fieldElement)
        {
            this.fieldElement = fieldElement;
        }

        [JsonIgnore]
        public string Name
        {
            get
            {
                // Quoting is applied after the suffixes, so a field named "type" becomes `type`,
                // while OrThrowName and OrDefaultName use the unquoted ResolvedName because their
                // suffix already makes the word a normal identifier.
                return quoteReservedWord(ResolvedName);
            }
        }

        private string ResolvedName
        {
            get
            {
                // Suffixes stack in a fixed order: a reference field "owner" becomes "ownerId",
                // and a field that is both a reference and a formula would end in "IdRaw".
                var name = fieldElement.name;
                if (fieldElement.IsReference)
                {
                    name += "Id";
                }
                if (fieldElement.isFormula)
                {
                    name += "Raw";
                }
                return name;
            }
        }

        [JsonIgnore]
        public string ReferenceIndexProperty
        {
            get
            {
                // Looks up the referenced table's entry in the root and returns the name of the
                // index keyed on that table's primary key. If either the root entry or such an
                // index is absent, it logs to the console and returns the same placeholder name in
                // both cases instead of throwing, so generation carries on.
                var root = fieldElement.referenceInRoot();
                if (root == null) {
                    Console.Out.WriteLine(
                        "Missing root field, type " + 
                        fieldElement.tableType.name + 
                        " is not registered in root");
                    return "MissingFromRootDatabase" + fieldElement.tableType.name;
                }
                var primaryName = root.tableMessage.GetPrimaryKey().name;
                // Only an index over exactly one field, the primary key, matches; a composite
                // index that includes the key is skipped, and among several matches the first is
                // used.
                var index = root.indexes.FirstOrDefault (indexField => indexField.fields.Length == 1 && indexField.fields [0] == primaryName);
                if (index == null) {
                    Console.Out.WriteLine(
                        "Missing index property" + 
                        fieldElement.tableType.name + 
                        " has no index with " + primaryName);
                    return "MissingFromRootDatabase" + fieldElement.tableType.name;
                }
                return index.name;
            }
        }

        [JsonIgnore]
        public string ReferenceRoot
        {
            get
            {
                // The table's package is prepended only for a foreign table; otherwise the root
                // message name is used unqualified.
                return 
                    (fieldElement.isTableForeign ? 
                    fieldElement.tablePackage + "." : 
                    "") 
                    + fieldElement.tableType.schema.GetRootMessage().name;
            }
        }

        [JsonIgnore]
        public string ReferenceType
        {
            get
            {
                return qualifiedTable();
            }
        }

        [JsonIgnore]
        public string ReferenceKeyType
        {
            get
            {
                return PrimaryKeyInRoot().scalaType;
            }
        }

        public ScalaFieldElement PrimaryKeyInRoot()
        {
            // Follows the reference to its table in the root and returns that table's primary key
            // wrapped for Scala, which is why reference fields share the key's scalaType,
            // WireFieldType and TypeDefaultValue.
            var refField = fieldElement.referenceInRoot().tableMessage.GetPrimaryKey();
            return refField.Scala;
        }

        [JsonIgnore]
        public string ReferenceInstanceRoot
        {
            get
            {
                return Utils.LowerInitial(fieldElement.tableType.schema.GetRootMessage().name);
            }
        }

        [JsonIgnore]
        public string WireFieldType
        {
            get
            {
                // DateTime and Duration travel as INT64, and Colour and Formula as STRING. A
                // reference recurses to its key's wire type, and any other type uses its
                // upper-cased enum name, e.g. Int32 gives "INT32".
                switch (fieldElement.type)
                {
                    case FieldType.Boolean:
                        return "BOOL";
                    case FieldType.DateTime:
                        return "INT64";
                    case FieldType.Duration:
                        return "INT64";
                    case FieldType.Enumeration:
                        return "ENUM";
                    case FieldType.Reference: // foreign reference to external primary key
                        return PrimaryKeyInRoot().WireFieldType;
                    case FieldType.Embedded:
                        return "MESSAGE";
                    case FieldType.Colour:
                    case FieldType.Formula:
                        return "STRING";
                    default:
                        return fieldElement.type.ToString().ToUpper();
                }
            }
        }

        private String TypeName()
        {
            // A polymorphic table message is named by its interface name; otherwise the table
            // type's own name is used.
            return fieldElement.tableMessage != null && fieldElement.tableMessage.polymorphic ? fieldElement.tableMessage.Scala.InterfaceName : fieldElement.tableType.name;
        }

        [JsonIgnore]
        public string scalaType
        {
            get
            {
                // Signed and unsigned variants collapse onto one Scala type, e.g. Uint32 and
                // Sint32 both give "Int". An unhandled type yields "UNKNOWN-" plus the type name,
                // so the problem shows up in the generated output.
                switch (fieldElement.type)
                {
                    case FieldType.Embedded:
                    case FieldType.Enumeration:
                        return qualifiedTable();
                    case FieldType.ExtensionDictionary:
                        return "StringKeyStringValuePair";
                    case FieldType.Bytes:
                        return "ByteString";
                    case FieldType.String:
                    case FieldType.Colour:
                    case FieldType.Formula:
                        return "String";
                    case FieldType.Int32:
                    case FieldType.Sint32:
                    case FieldType.Uint32:
                        return "Int";
                    case FieldType.Int64:
                    case FieldType.Sint64:
                    case FieldType.Uint64:
                        return "Long";
                    case FieldType.Double:
                        return "Double";
                    case FieldType.Float:
                        return "Float";
                    case FieldType.Boolean:
                        return "Boolean";
                    case FieldType.Reference:
                        return ReferenceKeyType;
                    case FieldType.DateTime:
                        return "DateTime";
                    case FieldType.Duration:
                        return "Duration";
                    default:
                        return "UNKNOWN-" + fieldElement.type;
                }
            }
        }

        [JsonIgnore]
        public string BuilderType
        {
            get
            {
                // Repeated takes precedence over optional; a repeated Int32 field gives
                // "scala.collection.mutable.ListBuffer[Int]".
                if (fieldElement.IsRepeated) {
                    return "scala.collection.mutable.ListBuffer[" + scalaType + "]";
                } else if (fieldElement.IsOptional) {
                    return "Option[" + scalaType + "]";
                }
                return scalaType;
            }
        }

        [JsonIgnore]
        public string TypeDefaultValue
        {
            get
            {
                // Collection and option defaults come first, then per-type literals: numbers give
                // "0", Boolean gives "false", a reference gives its key's default, and every other
                // type gives "null".
                if (fieldElement.IsRepeated) {
                    return "Nil";
                } else if (fieldElement.IsOptional) {
                    return "None";
                }

                switch (fieldElement.type) {
                    case FieldType.Double:
                    case FieldType.Float:
                    case FieldType.Int64:
                    case FieldType.Int32:
                    case FieldType.Sint64:
                    case FieldType.Sint32:
                    case FieldType.Uint64:
                    case FieldType.Uint32:
                        return "0";
                    case FieldType.Boolean:
                        return "false";
                    case FieldType.Reference:
                        return PrimaryKeyInRoot ().TypeDefaultValue;
                }
                return "null";
            }
        }

        [JsonIgnore]
        public bool hasDefaultValue {
            get {
                // True even without a declared default when the field is optional or repeated,
                // since those always have None or Nil.
                return 
                    fieldElement.defaultValue != null || 
                    fieldElement.IsOptional || 
                    fieldElement.IsRepeated;
            }
        }

        [JsonIgnore]
        public object DefaultValue
        {
            get
            {
                // A repeated field ignores any declared default and gets Nil. For other fields the
                // declared default is first wrapped according to the type, and the branches at the
                // end decide which form is returned.
                if (fieldElement.IsRepeated)
                {
                    return TypeDefaultValue;
                }
                else
                {
                    object result = fieldElement.defaultValue;
                    if (fieldElement.type == FieldType.Duration)
                    {
                        // When no default is declared these wrappers still build a string, but it
                        // is discarded because the null check below returns TypeDefaultValue.
                        result = "new Duration(" + result + ")";
                    }
                    if (fieldElement.type == FieldType.DateTime)
                    {
                        result = "new DateTime(" + result + ")";
                    }
                    if (fieldElement.type == FieldType.String || fieldElement.type == FieldType.Colour || fieldElement.type == FieldType.Formula)
                    {
                        result = "\"" + result + "\"";
                    }
                    if (fieldElement.type == FieldType.Float)
                    {
                        result += "f";
                    }
                    if (fieldElement.type == FieldType.Enumeration) {
                        // This table-prefixed form only survives for optional enums, e.g.
                        // Some(Table.VALUE); a non-optional enum is rebuilt below from scalaType
                        // instead.
                        result = fieldElement.table + "." + result;
                    }
                    if (fieldElement.type == FieldType.Reference) {
                        // take the primary key of this external table
                        if (fieldElement.referenceInRoot ().tableMessage.GetPrimaryKey ().type == FieldType.String) {
                            result = "\"" + result + "\"";
                        }
                    }
                    // Example: an optional Float with default "1.5" becomes "1.5f" above and is
                    // returned as "Some(1.5f)". An optional field with no default falls through to
                    // TypeDefaultValue, which gives "None".
                    if (fieldElement.IsOptional && fieldElement.defaultValue != null) {
                        return "Some(" + result + ")";
                    } else if (fieldElement.defaultValue != null && fieldElement.type == FieldType.Enumeration) {
                        return scalaType + "." + fieldElement.defaultValue;
                    } else if (fieldElement.defaultValue == null) {
                        return TypeDefaultValue;
                    } else {
                        return result;
                    }
                }
            }
        }

        [JsonIgnore]
        public object BuilderValue
        {
            get
            {
                // Unlike TypeDefaultValue, which gives Nil, a repeated field starts as an empty
                // ListBuffer so that it matches BuilderType.
                if (fieldElement.IsRepeated)
                    return "scala.collection.mutable.ListBuffer.empty[" + scalaType + "]";

                if (fieldElement.IsOptional)
                    return "None";

                return TypeDefaultValue;
            }
        }

        [JsonIgnore]
        public bool HasDescriptor
        {
            get
            {
                // Only embedded messages report a descriptor; every other type, enumerations
                // included, returns false.
                switch (fieldElement.type)
                {
                    case FieldType.Embedded:
                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public string SerializerPrefix
        {
            get
            {
                // Embedded and enumeration types combine the qualified table with TypeName, e.g.
                // package "a.b" and table "Foo" give "a.b.Foo.Foo". DateTime and Duration get
                // their own prefixes here, whereas their wire type is INT64.
                switch (fieldElement.type)
                {
                    case FieldType.Embedded:
                    case FieldType.Enumeration:
                        return qualifiedTable() + "." + TypeName();
                    case FieldType.ExtensionDictionary:
                        return "StringKeyValuePair.StringKeyValuePair";
                    case FieldType.DateTime:
                        return "DATETIME";
                    case FieldType.Duration:
                        return "DURATION";
                    default:
                        return WireFieldType;
                }
            }
        }

        private bool IsReservedWord(String value) {
            // "type" is the only word treated as reserved.
            return value == "type";
        }

        private String quoteReservedWord(String value) {
            if (IsReservedWord(value)) {
                return "`" + value + "`";
            }
            return value;
        }

        [JsonIgnore]
        public string OrThrowName
        {
            get
            {
                return ResolvedName + "OrThrow";
            }
        }

        [JsonIgnore]
        public string OrDefaultName
        {
            get
            {
                return ResolvedName + "OrDefault";
            }
        }

        private string qualifiedTable()
        {
            // A missing table type, a missing package or an empty package name all yield the bare
            // TypeName without a dot.
            var packageName = fieldElement.tableType != null && fieldElement.tableType.package != null ? fieldElement.tableType.package.name : "";
            return String.IsNullOrEmpty(packageName) ? TypeName () : packageName + "." + TypeName ();
        }
    }

    public class ScalaMessageElement
    {
        private MessageElement message;

        public ScalaMessageElement(MessageElement message)
        {
            this.message = message;
        }

        public bool HasInterface {
            get {
                // True for a polymorphic message and for a message whose direct base class is
                // polymorphic; only that one level is checked here.
                if (message.polymorphic)
                    return true;
                MessageElement baseClass = message.GetBaseClassMessage ();
                return baseClass != null && baseClass.polymorphic;
            }
        }

        [JsonIgnore]
        public string InstanceName {
            get {
                return Utils.LowerInitial (message.name);
            }
        }

        [JsonIgnore]
        public string InterfaceName {
            get {
                // A non-polymorphic message borrows its base class's interface name, which
                // recurses up the chain; with no base class it returns a placeholder string.
                if (message.polymorphic)
                    return "I" + message.name;
                MessageElement baseClass = message.GetBaseClassMessage ();
                if (baseClass != null) {
                    return baseClass.Scala.InterfaceName;
                }
                return "CANNOT_FIND_BASE_TYPE";
            }
        }

        [JsonIgnore]
        public string InterfaceFullName
        {
            get
            {
                if (message.polymorphic)
                    return message.package.name + ".I" + message.name;
                MessageElement baseClass = message.GetBaseClassMessage();
                if (baseClass != null)
                {
                    // The package used is the base class's, not this message's.
                    return baseClass.package.name + "." + baseClass.Scala.InterfaceName;
                }
                return "CANNOT_FIND_BASE_TYPE";
            }
        }
    }

    public class EnumElement : TypeElement
    {
        public string parentClassName;
        public string defaultValue;
        public bool minimizeType;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public EnumValueElement[] values = new EnumValueElement[]{};
    }

    public class EnumValueElement : SchemaElement
    {
        public string name;
        /// <summary>
        /// Starts at -1 until a tag is assigned.
        /// </summary>
        public int tag = -1;
    }

    public class IndexField : SchemaElement
    {
        public String name { get; set; }

        /// <summary>
        /// ReferenceIndexProperty only matches an index whose array holds exactly one field.
        /// </summary>
        public String[] fields { get; set; }
    }

    public class LookupField : SchemaElement
    {
        public String name { get; set; }
        public String field { get; set; }
    }

    public class PackageElement : SchemaElement
    {
        public string name;
        [DefaultValue(null)]
        public string containerName;
        public string dataDir;
        [JsonIgnore]
        public string SourceProtoText;

        public string shortName
        {
            get
            {
                // Takes the text after the last dot, e.g. "com.example.data" gives "data"; with no
                // dot LastIndexOf returns -1, so the whole name is returned.
                return name == null ? null : name.Substring(name.LastIndexOf(".") + 1);
            }
        }

        public bool crossReferencing = true;
    }
}
