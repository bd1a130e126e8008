/*
 * Models a schema message type: its own fields, a primary key looked up by name, subclass and
 * base-class links, and fields declared under database. ValidateDatabaseFields and
 * RemoveDatabaseFields reconcile the database list with fields: the first merges each database
 * field into fields and adds a reverse-lookup index, and the second strips those fields back out
 * by tag. GetAllFields builds the field list a caller works with, from oneOf variants, an inlined
 * base field, or inheritedFields. It also fills the allFields cache on some paths, and
 * GetLabelField reads from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using System.ComponentModel;

namespace raksha
{
    public class MessageElement : TypeElement
    {
        //just a cache to improve performance.
        [JsonIgnore]
        public FieldElement[] allFields = null;

        /// <summary>
        /// Name of the field GetPrimaryKey returns; if no field has this name, GetPrimaryKey
        /// returns null.
        /// </summary>
        [DefaultValue("id")]
        public string primaryKey = "id";

        public FieldElement[] fields = new FieldElement[0];

        /// <summary>
        /// Appended after fields by GetAllFields, but only when neither oneOf nor baseField is set.
        /// </summary>
        [JsonIgnore]
        public FieldElement[] inheritedFields = new FieldElement[0];

        [JsonIgnore]
        public void RemoveDatabaseFields()
        {
            // Needs database to be non-null, because ToList throws on a null source.
            List<FieldElement> databaseFields = this.database.ToList();
            // Matches on tag alone, while EnsureFieldExists matches on tag and table, so this can
            // drop a field that EnsureFieldExists would keep separate.
            fields = fields.Where( f => !databaseFields.Exists( element => element.tag == f.tag )).ToArray();
        }

        [JsonIgnore]
        public void ValidateDatabaseFields()
        {
            //this is for scenerios where the database fields are not broken out.
            foreach (FieldElement f in database)
            {

                // Works on the instance that is stored in fields rather than on f, so the index
                // added below sticks to the message's own field.
                FieldElement fLocal = EnsureFieldExists(f);

                //--the tableMessage can be defined locally or on the Schema
                //--if we have multiple local identical messages the fun starts.
                MessageElement tableMessage = f.tableMessage ?? schema.GetMessage(f.table, f.tablePackage);
                // If the table resolves neither from the field nor from the schema, no index is
                // added for it.
                if (tableMessage != null)
                {

                    //make sure there's a reverse linking index to this field.

                    IndexField index = new IndexField()
                    {
                        name = (f.name.ToSingular() + "By" + tableMessage.GetPrimaryKey().name.UpperInitial()).LowerInitial(),
                        fields = new string[] { tableMessage.GetPrimaryKey().name }
                    };

                    //is this index already present (we don't prefix by type currently)
                    if (fLocal.indexes.Count(i => i.name == index.name) == 0 )
                    {
                        // Duplicates are checked by index name only, so running this validation
                        // again adds nothing new.
                        fLocal.AddIndex(index);
                    }
                }
            }
        }

        [JsonIgnore]
        public FieldElement EnsureFieldExists(FieldElement f)
        {

            // Lets a message with no fields still accept merged fields.
            if (fields == null)
                fields = new FieldElement[] { } ;

            // A null entry would make the Find predicate below throw, so a clearer error is raised
            // first.
            if( fields.Contains(null)){
                throw new Exception("The message has a null field " + this.name + ". Do you have a corrupt schema definition? check for a missing element yo ',  ,' ");
            }

            // A field is the same only when both tag and table match; the same tag with a
            // different table gets appended as a new field.
            FieldElement fMatch = System.Array.Find<FieldElement>(fields, m => m.tag == f.tag && m.table == f.table);
            

            if (fMatch == null)
            {
                fMatch = f;
                // Grows the array by one and puts f itself at the end, so later changes to the
                // returned value change the stored field.
                FieldElement[] copy = new FieldElement[fields.Length + 1];

                fields.CopyTo(copy, 0);
                copy[fields.Length] = fMatch;
                fields = copy;
            }
            else
            {
                // An existing field keeps all of its settings except oneOfType, which is taken
                // from the incoming field.
                fMatch.oneOfType = f.oneOfType;
            }

            return fMatch;
        }

        /// <summary>
        /// Fields that ValidateDatabaseFields merges into fields and RemoveDatabaseFields strips
        /// back out.
        /// </summary>
        [DefaultValue(null)]
        public FieldElement[] database = null;
        [JsonIgnore]
        public MessageElement[] SubClasses = new MessageElement[] {};

        [JsonIgnore]
        public MessageElement[] ConcreteClasses
        {
            get
            {
                // The subclasses come first and this message comes last; for 2 subclasses the
                // result has 3 entries.
                MessageElement[] concrete = new MessageElement[SubClasses.Length + 1];
                Array.Copy(SubClasses, concrete, SubClasses.Length);
                concrete[SubClasses.Length] = this;
                return concrete;
            }
        }

        [DefaultValue(null)]
        public string baseField = null;
        [DefaultValue(null)]
        public string baseClass = null;
        [DefaultValue(null)]
        public string baseClassPackage = null;
        [DefaultValue(0)]
        public int baseClassTag = 0;

        /// <summary>
        /// Only accepted when the candidate resolves to a polymorphic base whose name equals this
        /// one. Each accepted call appends one entry, with no check for duplicates.
        /// </summary>
        internal void RegisterSubClass(MessageElement messageElement)
        {
            //you only need to register with the base class.
            if (!messageElement.isSubClass || !this.name.Equals(messageElement.baseClass))
            {
                throw new ArgumentException(string.Format("This is not the subclass you are looking for. expecting {0}", name));
            }

            if (SubClasses == null)
            {
                SubClasses = new MessageElement[1];
            }
            else
            {
                Array.Resize<MessageElement>(ref SubClasses, SubClasses.Length + 1);
            }


            SubClasses[SubClasses.Length - 1] = messageElement;
        }

        [JsonIgnore]
        public override string protobufName
        {
            get
            {
                // For example, a message named Player gives PlayerTO.
                return name + "TO";
            }
        }

        [DefaultValue(null)]
        public FieldElement[] oneOf = null;

        [DefaultValue(false)]
        public bool allowReferences = false;
        [DefaultValue(false)]
        public bool storeAsYaml = false;

        [DefaultValue(false)]
        public bool polymorphic = false;

        [JsonIgnore]
        public bool isSubClass
        {
            get
            {
                // A message counts as a subclass only when its base resolves through the schema
                // and that base is polymorphic.
                MessageElement baseClass = GetBaseClassMessage();

                if (baseClass == null || !baseClass.polymorphic)
                    return false;

                return true;
            }
        }

        [JsonIgnore]
        public MessageElement GetBaseClassMessage()
        {
            // Without a schema there is nothing to resolve against, so null is returned.
            return schema != null ? schema.GetMessage(baseClass, baseClassPackage) : null;
        }

        public override string ToString()
        {
            return name;
        }

        public override void Sort()
        {
        }

        public FieldElement[] GetDatabaseFields()
        {
            // Database fields are the repeated, embedded fields.
            return Array.FindAll<FieldElement>(fields, f => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded);
        }

        public FieldElement GetDatabaseField(string tableName, string fieldName)
        {
          // An empty fieldName matches any name, so the first repeated embedded field on that
          // table is returned.
          return  Array.Find<FieldElement>(fields, f => f.contract == FieldContract.Repeated && f.type == FieldType.Embedded && f.table == tableName && (string.IsNullOrEmpty(fieldName) || f.name == fieldName));
        }

        public FieldElement GetPrimaryKey()
        {
            return Array.Find<FieldElement>(fields, f => f.name == primaryKey);
        }

        public FieldElement[] GetAllFields(object value = null)
        {

            //by oneof
            if (oneOf != null && oneOf.Length > 0)
            {

                // With no value, the cached copy of fields is returned; the variant fields are
                // left out.
                if (value == null)
                {
                    if (allFields != null)
                        return allFields;

                    List<FieldElement> allFieldsList = new List<FieldElement>(fields);

                    allFields = allFieldsList.ToArray();
                    return allFields;
                }

                //match
                FieldElement check = Array.Find<FieldElement>(oneOf, f => f.name == value.GetType().Name);

                // Matches the simple runtime type name of value against oneOf names. With no
                // match, control falls through to the final return of plain fields, and no result
                // on this path is cached.
                if (check != null)
                {
                    FieldElement[] otherFields = check.tableMessage.fields;
                    FieldElement[] extendedFields = new FieldElement[fields.Length + otherFields.Length];

                    Array.Copy(fields, extendedFields, fields.Length);
                    Array.Copy(otherFields, 0, extendedFields, fields.Length, otherFields.Length);

                    return extendedFields;
                }
            }
            else
            {
                //by base field
                if (!string.IsNullOrEmpty(baseField))
                {

                    //get our baseField (this needs to be a FieldType.Message)
                    int inherit = Array.FindIndex(fields, item => item.name == baseField);

                    //get the message attached to this field type.
                    MessageElement ourMessage = schema.GetReferringMessage(this, fields[inherit]);

                    // The base field is replaced by its message's fields. For fields [a, base, c]
                    // and base fields [x, y], the length is 3+2-1=4, giving [x, y, a, c].
                    FieldElement[] otherFields = ourMessage.fields;
                    FieldElement[] extendedFields = new FieldElement[fields.Length + otherFields.Length - 1]; //remove our base field

                    //get our others fields, these come first
                    Array.Copy(otherFields, extendedFields, otherFields.Length);

                    //get us 
                    if (inherit > 0)
                        Array.Copy(fields, 0, extendedFields, otherFields.Length, inherit);

                    // get the others after us
                    inherit++;
                    // The skipped base field shifts later fields back by one slot: here c moves
                    // from index 2 in fields to 2+2-1=3.
                    if (inherit < fields.Length)
                        Array.Copy(fields, inherit, extendedFields, otherFields.Length + inherit - 1, fields.Length - inherit);

                    return extendedFields;

                }

                //everything
                allFields = new FieldElement[fields.Length + inheritedFields.Length];
                // Rebuilt and written over the allFields cache on every call in this mode.
                Array.Copy(fields, allFields, fields.Length);
                Array.Copy(inheritedFields, 0, allFields, fields.Length, inheritedFields.Length);
                return allFields;
            }
            
            return fields;
        }

        public FieldElement GetLabelField()
        {
            // Searches the combined list, so the label may come from a variant, base or inherited
            // field. A field flagged isLabel wins over one named idlabel in any letter case, and
            // null is returned if neither exists.
            FieldElement[] allFields = this.GetAllFields();
            FieldElement field = allFields.FirstOrDefault(f => f.isLabel == true);

            if (field == null)
            {
                field = allFields.FirstOrDefault(f => f.name.Equals("idlabel", StringComparison.OrdinalIgnoreCase));
            }

            return field;
        }

        ScalaMessageElement _scalaMessage = null;
        [JsonIgnore]
        public ScalaMessageElement Scala
        {
            get
            {
                // Created on first access and reused after that.
                if (_scalaMessage == null)
                    _scalaMessage = new ScalaMessageElement(this);
                return _scalaMessage;
            }
        }

        
    }
}
