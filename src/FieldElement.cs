using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using JsonFx.Json;

namespace raksha
{
    /// <summary>
    /// A method is our field element, this can be as simple as a number or bool
    /// however it can be a complex compound data object, which is made of its own 
    /// fields.
    /// </summary>
    public class FieldElement : SchemaElement
    {
        /// <summary>
        /// Reference fields bind to a C# field named name + "_id". For example, "owner" binds to
        /// "owner_id".
        /// </summary>
        public const string REFERENCE_SUFFIX = "_id";
        /// <summary>
        /// DateTime and Duration fields bind to name + "Msecs". For example, "created" binds to
        /// "createdMsecs".
        /// </summary>
        public const string MSECS_SUFFIX = "Msecs";

        [DefaultValue(null)]
        public string name = null;
        /// <summary>
        /// Optional, Singular, Repeated
        /// </summary>
        [DefaultValue(FieldContract.Optional)]
        public FieldContract contract = FieldContract.Optional;
        [DefaultValue(false)]
        public bool useCsharpList = false;
        /// <summary>
        /// field integer unique signifier for ProtoBuff
        /// </summary>
        public int tag = 0;
        /// <summary>
        /// the type of this field
        /// </summary>
        [DefaultValue(FieldType.String)]
        public FieldType type = FieldType.String;
        /// <summary>
        /// if we're a Reference or IndexedLookup this refers to the type or table
        /// </summary>
        [DefaultValue(null)]
        public string table = null;
        /// <summary>
        /// optional connection with the table we're linked to.
        /// </summary>
        [DefaultValue(null)]
        public string tableField = null;
        /// <summary>
        /// name of the column or key to which this field maps
        /// </summary>
        [DefaultValue("id")]
        public string column = "id";
        /// <summary>
        /// the package containing the table, if the table is external 
        /// </summary>
        [DefaultValue(null)]
        public string tablePackage = null;
        /// <summary>
        /// default value for the field
        /// </summary>
        [DefaultValue(null)]
        public Object defaultValue = null;
        /// <summary>
        /// properties from original ljschema which were in a table but dont have server side support
        /// are stored here, and mapped directly back to the database.
        /// </summary>
        [DefaultValue(true)]
        public bool jsonExtensionValues = true;
        /// <summary>
        /// in many use cases this is the type i actuall use.
        /// </summary>
        [DefaultValue(null)]
        public string resourceType = null;

        [DefaultValue(null)]
        public IndexField[] indexes = new IndexField[] { };

        [DefaultValue(null)]
        public string[] variables = null;

        [DefaultValue(typeof(LookupField))]
        public LookupField[] lookups = new LookupField[] { };


        [DefaultValue(TimeSpanUnit.None)]
        public TimeSpanUnit timeSpanUnit = TimeSpanUnit.None;

        [DefaultValue(false)]
        public bool isEnumBitfield = false;

        //legacy case handling, we used to encode
        //extra properites as variables in our data, its gone,
        //but remains here until we can move our data.
        [DefaultValue(false)]
        public bool legacyExtensions = false;

        /// <summary>
        /// can be x.y
        /// x is the category in which this item lives.
        /// y is formatting name
        /// </summary>
        [DefaultValue(null)]
        public string category = null;
        /// <summary>
        /// ColourId for a field
        /// </summary>
        [DefaultValue(null)]
        public string editorColour = null;
        /// <summary>
        /// this field is an identify label for a class for JSON
        /// 
        /// </summary>
        [DefaultValue(false)]
        public bool isLabel = false;

        /// <summary>
        /// this is configured by csharp.
        /// </summary>
        [DefaultValue(false)]
        public bool packed = false;

        [JsonIgnore]
        public MessageElement Parent = null;
        [JsonIgnore]
        public TypeElement tableType = null;
        
        [JsonIgnore]
        public bool oneOfType = false;
        
        /// <summary>
        /// add an index to this field
        /// </summary>
        /// <param name="f">IndexField</param>
        public void AddIndex(IndexField f){
            // No duplicate check is made here. ValidateDatabaseFields checks index names itself
            // before adding.
            Utils.AddToArray<IndexField>(ref indexes, f);
        }
        /// <summary>
        /// is this type optional in the compount datatype
        /// </summary>
        [JsonIgnore]
        public bool IsOptional {
            // Having a default value makes an Optional field count as not optional.
            get { return contract == FieldContract.Optional && defaultValue == null; }
        }

        [JsonIgnore]
        public bool IsRepeated{
            get { return contract == FieldContract.Repeated; }
        }

        /// <summary>
        /// is this field a reference to another table row
        /// </summary>
        [JsonIgnore]
        public bool IsReference
        {
            get { return this.type == FieldType.Reference; }
        }

        [JsonIgnore]
        public FieldElement referenceInRoot(){
            // Needs tableType set. It looks for the first root-message field that points at the
            // same type name, has at least one index, and matches tableField when that is set.
            // Returns null if none does.
            return this.tableType.schema.GetRootMessage().fields.FirstOrDefault(element => element.tableType != null
               && element.tableType.name == this.tableType.name
               && (string.IsNullOrEmpty(this.tableField) || this.tableField == element.name)
                && element.indexes.Length > 0
            );
        } 

        [JsonIgnore]
        public bool isPrimitiveOrString()
        {
            // Strings and references are grouped with primitives here, so csUnderlyingType never
            // reads the FieldInfo for them.
            if(this.type == FieldType.String || this.type == FieldType.Reference){
                return true;
            }
            return this.isPrimitive;
        }
        

        /// <summary>
        /// indicator if the field inheirts a property of this class e.g. numeric,
        /// used in conjunction with tableType this is full able of resolving long or complex
        /// joins.
        /// </summary>
        [JsonIgnore]
        public bool isPrimitive
        {
            get
            {
                switch (type)
                {
                    //primitive
                    case FieldType.Double:
                    case FieldType.Float:
                    case FieldType.Uint32:
                    case FieldType.Uint64:
                    case FieldType.Int32:
                    case FieldType.Int64:
                    case FieldType.Sint32:
                    case FieldType.Sint64:
                    case FieldType.Boolean:
                        return true;

                    //Reference - do some resolving.
                    //the Reference getter is identified by the first message referncing the table or 
                    //property which in turn refernces the current type
                    case FieldType.Reference:
                        {
                            // A reference takes the primitive-ness of the referenced table's
                            // primary key, found through the root message, so the root must carry
                            // an indexed link to that table.
                            return this.referenceInRoot().tableMessage.GetPrimaryKey().isPrimitive;
                        }
                        
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool isNumeric
        {
            get
            {
                switch (type)
                {
                    // Unlike isPrimitive, Boolean is not numeric.
                    case FieldType.Uint64:
                    case FieldType.Uint32:
                    case FieldType.Float:
                    case FieldType.Double:
                    case FieldType.Int32:
                    case FieldType.Int64:
                    case FieldType.Sint32:
                    case FieldType.Sint64:

                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool isFormula
        {
            get
            {
                switch (type)
                {
                    case FieldType.Formula:
                        return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool hasLookups
        {
            get { return lookups.Length > 0; }
        }

        /// <summary>
        /// indicator to nolonger use the internal nni table or type system
        /// </summary>
        [JsonIgnore]
        public bool isTableForeign
        {
            get
            {
                // A field with no resolved table counts as foreign. Parent must be set.
                return (tableType == null || tableType.schema != this.Parent.schema);
            }
        }

        [JsonIgnore]
        public MessageElement tableMessage
        {
            get {return tableType as MessageElement;}
        }

        [JsonIgnore]
        public EnumElement tableEnum
        {
            get { return tableType as EnumElement; }
        }
        
        [JsonIgnore]
        public SuperSchema schema
        {
            // Parent must be set before this is read.
            get { return Parent.schema; }
        }

        /// <summary>
        /// FieldInfo instance for the field in the currently loaded assembly.
        /// 
        /// If you have not yet nuget installed or globaly loaded the csharp there
        /// will be no link.
        /// </summary>
        FieldInfo _field = null;
        [JsonIgnore]
        public FieldInfo field
        {
            get {

                // The lookup waits until the parent has a loaded type. Only a found field is
                // cached; a null result is looked up again on the next get.
                if(_field == null && this.Parent != null && this.Parent.type != null){
                    //load field first from parent type in case of cosharp.
                    Type csType = this.Parent.type;
                    if (type == FieldType.Reference)
                    {
                        _field = csType.GetField(name + REFERENCE_SUFFIX);
                    }
                    // A type can only take one of the suffixes. If the suffixed field is absent,
                    // the plain name is tried.
                    if (type == FieldType.DateTime || type == FieldType.Duration)
                    {
                        _field = csType.GetField(name + MSECS_SUFFIX);
                    }

                    //if we havent got a field or there is nothing else to find
                    if (_field == null)
                    {
                        _field = csType.GetField(name);
                    }
                }
                return _field;
            }
            set { _field = value; }
                 
        }

        /// <summary>
        /// inbuilt csharp type for this field, limited to the declared field types.
        /// </summary>
        /// <returns>Type</returns>
        public Type csInbuiltFieldType()
        {
            // Types not listed, such as Embedded or Extension, return null. Sint maps to the
            // signed CLR integer of the same width. Bytes maps to a single byte.
            switch(type){
                case FieldType.Double:
                    return typeof(double);
                case FieldType.Duration:
                    return typeof(TimeSpan);
                case FieldType.DateTime:
                    return typeof(DateTime);
                case FieldType.Float:
                    return typeof(float);
                case FieldType.Uint32:
                    return typeof(UInt32);
                case FieldType.Int32:
                    return typeof(Int32);
                case FieldType.Uint64:
                    return typeof(UInt64);
                case FieldType.Int64:
                    return typeof(Int64);
                case FieldType.Sint32:
                    return typeof(Int32);
                case FieldType.Sint64:
                    return typeof(Int64);
                case FieldType.Boolean:
                    return typeof(bool);
                case FieldType.String:
                    return typeof(string);
                case FieldType.Colour:
                    return typeof(string);
                case FieldType.Bytes:
                    return typeof(byte);
                case FieldType.Reference:
                    // A reference converts to the type of the referenced table's primary key.
                    return referenceInRoot().tableMessage.GetPrimaryKey().csInbuiltFieldType();
            }
            return null;
        }
        /// <summary>
        /// the underlying type of this field - this will handle if array or nullable type
        /// </summary>
        /// <returns>Type</returns>
        [JsonIgnore]
        public Type csUnderlyingType()
        {
            //don't overthink this, primitives are as simple as.
            if (isPrimitiveOrString())
            {
                return csInbuiltFieldType();
            }
            
            // Reached for non-primitive fields, which need the FieldInfo to resolve against a
            // loaded type.
            Type returnType = field.FieldType; 

            if (returnType.IsArray)
            {
                returnType = returnType.GetElementType();
            }
            if (returnType.IsGenericType) //List<something> or Nullable<something>
            {
                if(returnType.GetGenericTypeDefinition() == typeof(Nullable<>))
                 returnType = Nullable.GetUnderlyingType(returnType);
                else{
                    returnType = returnType.GetGenericArguments()[0];//list
                }
                        
            }
            return returnType;
        }
        [JsonIgnore]
        public Object csConvert(Object value)
        {
            return Convert.ChangeType(value, Type.GetTypeCode(csUnderlyingType()));
        }
        [JsonIgnore]
        public Object csConvert(Object value, Object defaultValue)
        {
            // Null and empty strings count as missing. References get the given default, numeric
            // fields get zero in their own type (an Int64 field gives 0L), and the rest get the
            // default.
            if(value == null || value is string && string.IsNullOrEmpty((string)value)){
                if (IsReference)
                    return defaultValue;
                else if (this.isNumeric)
                {
                    return Convert.ChangeType(0, Type.GetTypeCode(csUnderlyingType()));
                }
                return defaultValue;
            }
            return Convert.ChangeType(value, Type.GetTypeCode(csUnderlyingType()));
        }

        [JsonIgnore]
        public Object csGetValue(Object instance){
            return field.GetValue(instance);
        }

        [JsonIgnore]
        public Object csSetValue(Object instance, Object value) {


            Object dValue = value;
            // Conversion happens only when the value does not fit the declared C# field type. Null
            // is stored as it is.
            if (value != null && !field.FieldType.IsAssignableFrom(value.GetType()))
            {
                dValue = Convert.ChangeType(value, Type.GetTypeCode(csUnderlyingType()));
            }

            field.SetValue(instance, dValue);
            // The returned value is the one actually stored, which may be the converted one.
            return dValue;
        }

        public override string ToString()
        {
            return name;
        }

        public string ToRichDescriptiveString(){

            string varType;
            switch (this.type)
            {
                case FieldType.Reference:
                    varType = "Ref<" + this.table + ">";
                    break;
                case FieldType.Embedded:
                    varType = this.table;
                    break;
                case FieldType.ExtensionDictionary:
                    varType = this.table ?? "StringKeyStringValuePair";
                    break;
                default:
                    varType = this.type.ToString();
                    break;
            }

            // For example, a repeated reference to "Order" without useCsharpList renders as
            // "<b>items</b>\tList<Ref<Order>>".
            if (this.contract == FieldContract.Repeated)
            {
                if (this.useCsharpList)
                {
                    varType += "[]";
                }
                else
                {
                    varType = "List<" + varType + ">";
                }
            }
            return "<b>" + this.name + "</b>\t" + varType;
        }

        ScalaFieldElement _scalaField = null;

        [JsonIgnore]
        public ScalaFieldElement Scala
        {
            get {
                // Created once per field and then reused.
                if (_scalaField == null)
                    _scalaField = new ScalaFieldElement(this);
                return _scalaField;
            }
        }
    }
}
