/*
 * Holds one schema's top-level messages and enumerations, registers them in its own Types map and
 * in the shared container, and builds them in three stages. BuildLocal sorts and registers types.
 * BuildDatabases turns the root message's database entries into indexed table fields.
 * BuildExternal adds Unknown subtypes and oneOf unions, resolves references, then validates.
 * Validators append text to a shared problems list instead of throwing, so one run reports every
 * issue. The remaining methods use each field's reflection member to walk, fill or rewrite objects
 * shaped by a message, passing a reusable stack of path entries to callbacks or iterators.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using JsonFx.Json;

namespace raksha
{
public class SuperSchema {

	public const string PACKAGE_FILE = "package.json";
	
    /// <summary>
    /// Shared registry used for every type lookup, so names can resolve across packages; AddType
    /// registers each local type here too.
    /// </summary>
    public readonly HyperSchema Container;
    public readonly PackageElement Package;
    
    
    public readonly string Name;

    public readonly string PrimarySchemaPath;
    public string PackageName {
        get {
            return Package.name;
        }
	}

    /// <summary>
    /// Keyed by bare type name; AddType throws on a repeated name, so names must be unique within
    /// one schema even across messages and enums.
    /// </summary>
    public readonly Dictionary<string, TypeElement> Types = new Dictionary<string, TypeElement>();
    /// <summary>
    /// Each entry is checked separately for a message and an enumeration, so one entry can
    /// contribute both. BuildLocal sorts this list by name, and BuildPolymorphicUnknowns later
    /// appends generated Unknown subtypes after the sorted ones.
    /// </summary>
    public readonly List<TopLevelElement> elements = new List<TopLevelElement>();
    public string DefaultDataDir;

    /// <summary>
    /// Name comes from the schema file name with its directory and last extension dropped, e.g.
    /// "schemas/game.json" gives "game".
    /// </summary>
    internal SuperSchema(HyperSchema container, PackageElement pkg, string schemaPath) {
        this.Container = container;
        Package = pkg;
        this.PrimarySchemaPath = schemaPath;
        this.Name = Path.GetFileNameWithoutExtension(schemaPath);
    }
    /// <summary>
    /// Identifier rule: first a letter or underscore, then letters, digits or underscores. "_a1"
    /// passes; "1a", "a-b" and "" fail.
    /// </summary>
    static bool IsValidName(string name) {
        return Regex.IsMatch(name, @"^[a-zA-Z_][a-zA-Z0-9_]*$");
    }
    /// <summary>
    /// Runs every check in turn on the same list; none stops the rest. BuildExternal calls this
    /// last, so the checks see generated subtypes, union fields and resolved tableType links.
    /// </summary>
    public void Validate(List<string> problems) {
        ValidateTags(problems);

        ValidateNames(problems);

        ValidateReferences(problems);

        ValidateBaseField(problems);

        ValidateExtensions(problems);

        ValidatePacked(problems);

        ValidateBaseClasses(problems);

        ValidatePolymorphic(problems);
    }

    /// <summary>
    /// Reads tableType, which ResolveReferences fills, so the result is only complete after
    /// BuildExternal. The set keeps each schema once, and this schema is removed so self-references
    /// are not counted as dependencies.
    /// </summary>
    public IEnumerable<SuperSchema> GetDependencies() {
        HashSet<SuperSchema> schemas = new HashSet<SuperSchema>();

        foreach (var element in elements) {
            if (element.message != null) {
                foreach (var field in element.message.fields) {
                    if (field.tableType != null && field.tableType.schema != null) {
                        schemas.Add(field.tableType.schema);
                    }
                }
            }
        }
        schemas.Remove(this);
        schemas.Remove(null);
        return schemas;
    }

    public MessageElement GetReferringMessage(MessageElement message, FieldElement field) {
        return GetReferringType(message, field) as MessageElement;
    }

    /// <summary>
    /// A field's tablePackage overrides the owning message's package. For example, a field with
    /// table "Item" and no tablePackage in a message of package "game" looks up Item in "game".
    /// </summary>
    public TypeElement GetReferringType(MessageElement message, FieldElement field) {
        return GetType(field.table, field.tablePackage ?? message.package.name);
    }

    public MessageElement GetMessage(string name, string packageName) {
        return GetType(name, packageName) as MessageElement;
    }

    /// <summary>
    /// With no package given, the lookup uses this schema's package.
    /// </summary>
    public TypeElement GetType(string name, string packageName = null) {
        return Container.GetType(name, packageName ?? PackageName);
    }

    /// <summary>
    /// Cached root. BuildAutoDatabases sets it, or GetRootMessage fills it lazily. While no root
    /// exists it stays null, so the search runs again on each call.
    /// </summary>
    MessageElement _rootMessage;
    public MessageElement GetRootMessage() {
        if (_rootMessage == null) {
            // Any message with a non-null database array counts here, even an empty one.
            // BuildAutoDatabases only treats a non-empty array as a root.
            var element = elements.Find(delegate (TopLevelElement candidateElement) {
                return candidateElement.message != null && candidateElement.message.database != null;
            });
            _rootMessage = (element == null) ? null : element.message;        
        }
        return _rootMessage;
    }

    /// <summary>
    /// GetRootFields, GetRootObjectFields and GetRootDirectoryFields split the root's fields into
    /// three disjoint groups: singular non-embedded; singular embedded or repeated non-embedded;
    /// repeated embedded. All three read fields from GetRootMessage, so callers need HasRoot to be
    /// true.
    /// </summary>
    public FieldElement[] GetRootFields() {
        return Array.FindAll<FieldElement>(GetRootMessage().fields, delegate (FieldElement f) {
            return f.contract != FieldContract.Repeated && f.type != FieldType.Embedded;
        });
    }
    public FieldElement[] GetRootObjectFields() {
        return Array.FindAll<FieldElement>(GetRootMessage().fields, delegate (FieldElement f) {
            return (f.contract != FieldContract.Repeated && f.type == FieldType.Embedded) || (f.contract == FieldContract.Repeated && f.type != FieldType.Embedded);
        });
    }

    /// <summary>
    /// JsonIgnore keeps this computed property out of JsonFx serialization.
    /// </summary>
    [JsonIgnore]
    public bool HasRoot {
        get {
            return GetRootMessage() != null;
        }
    }

    /// <summary>
    /// Repeated embedded fields are the tables; BuildAutoDatabases forces every database entry into
    /// this shape.
    /// </summary>
    public FieldElement[] GetRootDirectoryFields() {
        return Array.FindAll<FieldElement>(GetRootMessage().fields, delegate (FieldElement f) {
            return f.contract == FieldContract.Repeated && f.type == FieldType.Embedded;
        });
    }

    /// <summary>
    /// The baseField name must match one of the message's own fields. For example, baseField "id"
    /// with no field named "id" yields "X base field id missing".
    /// </summary>
    private void ValidateBaseField(List<string> problems) {
        foreach (TopLevelElement element in elements) {
            if (element.message != null) {
                if (element.message.baseField != null) {
                    FieldElement referredField = element.message.fields.FirstOrDefault(delegate (FieldElement item) {
                            return item.name == element.message.baseField;
                        });
                    if (referredField == null) {
                        problems.Add(element.message.name + " base field " + element.message.baseField + " missing");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per message, tag 0 means no tag was set. A tag already held by a different name is a
    /// collision; the same name with the same tag is left for ValidateNames. ForeignRoot fields are
    /// skipped entirely. For tags 1, 2, 2 (another name) and 5, one collision is reported and 6 is
    /// suggested.
    /// </summary>
    private void ValidateTags(List<string> problems) {
        // Reused for every message and cleared at the start of each, so collisions from one
        // message never leak into the next.
        List<FieldElement> collisions = new List<FieldElement>();
        foreach (var element in elements) {
            
            if (element.message != null) {
                collisions.Clear();
                Dictionary<int, string> fieldMap = new Dictionary<int, string>();
                var currentMax = 0;
                foreach (var field in element.message.fields) {
                    if (field.type == FieldType.ForeignRoot) {
                        continue;
                    }
                    // The maximum includes colliding and zero tags, so the suggestion is always
                    // above every tag seen.
                    currentMax = Math.Max(currentMax, field.tag);
                    if (field.tag == 0) {
                        problems.Add(element.message.name + "." + field.name + " tag missing!");
                    } else if (fieldMap.ContainsKey(field.tag)) {
                        if (fieldMap[field.tag] != field.name) {
                            collisions.Add(field);
                        }
                    } else {
                        fieldMap.Add(field.tag, field.name);
                    }
                }

                if (collisions.Count > 0) {
                    currentMax++;
                    foreach (var field in collisions) {
                        problems.Add(element.message.name + "." + field.name + " tag " + field.tag + " colliding with " + fieldMap[field.tag] + ". The next largest available tag number is: " + currentMax);
                    }
                    collisions.Clear();
                }
            }

            // Unlike message fields, enum values may use tag 0; only negative tags are invalid.
            // HashSet.Add returns false on a repeat, so each later duplicate is reported.
            if (element.enumeration != null) {
                var enumeration = element.enumeration;
                var tagSet = new HashSet<int>();

                foreach (var enumValue in enumeration.values) {
                    if (enumValue.tag < 0) {
                        problems.Add(enumeration.name + "." + enumValue.name + " tag missing or invalid! Don't use negative numbers.");
                    } else if (!tagSet.Add(enumValue.tag)) {
                        problems.Add(enumeration.name + "." + enumValue.name + " tag " + enumValue.tag + " duplicate!");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The base package is the explicit baseClassPackage or else the message's own package. It is
    /// only checked for null here; the actual lookup goes through GetBaseClassMessage.
    /// </summary>
    private void ValidateBaseClasses(List<string> problems) {

        foreach (TopLevelElement element in elements) {
            if (element.message != null) {
                if (element.message.baseClass != null) {

                    string basePackage = element.message.package.name;
                    if (element.message.baseClassPackage != null) {
                        basePackage = element.message.baseClassPackage;
                    }

                    if (basePackage == null) {
                        problems.Add("Missing package from " + element.message.name);
                        continue;
                    }

                    MessageElement baseMessage = element.message.GetBaseClassMessage();
                    if (baseMessage == null) {
                        problems.Add("Can't find baseMessage " + element.message.baseClass + " package for " + element.message.name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// In a polymorphic message, the two reserved tags belong to the generated container, so any
    /// declared field using either one is reported.
    /// </summary>
    private void ValidatePolymorphic(List<string> problems) {
        foreach (TopLevelElement te in elements) {
            if (te.message != null) {
                if (te.message.polymorphic) {

                    var reservedFields = from f in te.message.fields
                        where ( f.tag == RakshaConstants.ReservedFieldNumberPolymorphicContent || f.tag == RakshaConstants.ReservedFieldNumberPolymorphicId)
                            select f;
                    foreach (var field in reservedFields) {
                        problems.Add(string.Format("Field tag id {0} {1} is reserved for polymorphism container", field.tag, field.name));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three rules: packing needs a repeated field, and enum fields may be neither packed nor
    /// useCsharpList. FixFields runs earlier and sets packed on every useCsharpList field, so a
    /// singular useCsharpList field fails the first rule here.
    /// </summary>
    private void ValidatePacked(List<string> problems) {
        foreach (TopLevelElement element in elements) {
            if (element.message != null) {
                foreach (var fe in element.message.fields) {
                    if (fe.packed && fe.IsRepeated == false) {
                        problems.Add("Only repeated fields can be packed: " + element.message.name + " '" + fe.name + "'");
                    }
                    if (fe.packed && fe.type == FieldType.Enumeration) {
                        problems.Add("Sorry I was lazy, please add packing support for enums, it'll save you maybe 50% data, only CS support needed: " + element.message.name + " '" + fe.name + "'");
                    }
                    if (fe.useCsharpList && fe.type == FieldType.Enumeration) {
                        problems.Add("Sorry I was lazy, please add useCsharpList support for enums" + element.message.name + " '" + fe.name + "'");
                    }
                }
            }
        }
    }

    /// <summary>
    /// fieldNames is cleared per message, so a name only has to be unique within its own message.
    /// Enums need a valid name, at least one value, a default that names one of their values, valid
    /// value names, and non-negative, unique tags.
    /// </summary>
    private void ValidateNames(List<string> problems) {
        HashSet<string> fieldNames = new HashSet<string>();
        foreach (TopLevelElement te in elements) {
            if (te.message != null) {
                if (!IsValidName(te.message.name)) {
                    problems.Add("Invalid message name: '" + te.message.name + "'");
                }
				fieldNames.Clear();
                foreach (var fe in te.message.fields) {
                    if (!IsValidName(fe.name)) {
                        problems.Add(te.message.name + " invalid value name: '" + fe.name + "'");
                    }
					if(fieldNames.Contains(fe.name)) {
						problems.Add(te.message.name + "." + fe.name + " field name already used.");
					} else {
						fieldNames.Add(fe.name);
					}
                }
            }

            if (te.enumeration != null) {
                EnumElement e = te.enumeration;
                if (!IsValidName(e.name)) {
                    problems.Add("Invalid field name: '" + e.name + "'");
                }

                if (e.values.Length == 0) {
                    problems.Add("Enumeration '" + e.name + "' has no values.");
                }

                if (string.IsNullOrEmpty(e.defaultValue)) {
                    problems.Add("Enumeration '" + e.name + "' requires default value.");
                } else if (Array.Find(e.values, delegate(EnumValueElement eve) {
                    return eve.name == e.defaultValue;
                }) == null) {
                    problems.Add("Enumeration '" + e.name + "' has invalid default value: '" + e.defaultValue + "'.");
                }

                var tags = new List<int>();
                foreach (EnumValueElement eve in e.values) {
                    if (!IsValidName(eve.name)) {
                        problems.Add("Enumeration '" + e.name + " invalid value name: '" + eve.name + "'");
                    }

                    if (eve.tag < 0) {
                        problems.Add("Enumeration '" + e.name + " invalid tag name: '" + eve.name + "'");
                    } else if (tags.Contains(eve.tag)) {
                        problems.Add("Enumeration '" + e.name + " tag conflict: '" + eve.tag + "'");
                    }

                    // Every tag is recorded, including negative ones, so tags 1, 1, 1 produce two
                    // conflict messages.
                    tags.Add(eve.tag);
                }
            }
        }
    }

    /// <summary>
    /// Sorting by name makes the later build and validation order independent of file order.
    /// Registration then happens in sorted order.
    /// </summary>
    internal void BuildLocal( List<string> problems)
    {
        //This builds types
        elements.Sort( 
            delegate (TopLevelElement x, TopLevelElement y)
            {
	            // An entry with neither a message nor an enumeration sorts under "", so it comes
	            // first.
	            string xName = x.message != null ? x.message.name : (x.enumeration != null ? x.enumeration.name : "");
	            string yName = y.message != null ? y.message.name : (y.enumeration != null ? y.enumeration.name : "");
	            return xName.CompareTo(yName);
            }            
        );

	    foreach (var elem in elements) {
	        elem.Sort();
	    }

        BuildTypes();
    }

    /// <summary>
    /// Must run after every schema has finished BuildLocal, because a database table may live in
    /// another package.
    /// </summary>
    internal void BuildDatabases( List<string> problems)
    {
        // Forces database entries into repeated embedded table fields first, so that FixFields can
        // then clear useCsharpList on exactly those entries.
        BuildAutoDatabases(problems);
        //Each schema needs these flags setup properly
        FixFields();
    }

    /// <summary>
    /// Must run after every schema has finished BuildDatabases, because it resolves types across
    /// schemas through the container; validation comes last so it sees the generated subtypes,
    /// oneOf fields and resolved references.
    /// </summary>
    internal void BuildExternal( List<string> problems)
    {
        // Unknown subtypes are created before BuildAutoOneOf, so they also receive inherited
        // fields and are registered as subclasses. Reference resolution follows, so it can find
        // these generated types.
        BuildPolymorphicUnknowns(problems);
		BuildAutoOneOf(problems);
        ResolveReferences(problems);
		Validate(problems);
    }

    //should only need to be done once per external graph following basic type building
    internal void ResolveReferences(List<string> problems)
    {
        TypeElement tfe;

        foreach (TopLevelElement te in elements)
        {
            if (te.message != null)
            {
                foreach (FieldElement fe in te.message.fields)
                {
                    // Every field gets its owning message as Parent; GetElementStack depends on
                    // this to check base fields.
                    fe.Parent = te.message;

                    // Used for the TO fallback lookup and for the not-found message.
                    string fieldSchemaPackageName = fe.tablePackage ?? te.message.package.name;

                    // An already-set tableType is kept, so generated union fields that were linked
                    // directly skip the lookup.
                    tfe = fe.tableType ?? GetReferringType(te.message, fe);
                    // An Enumeration field (as the cache stores it) may name an enum nested in a
                    // message, which only the search below finds.
                    if (fe.type == FieldType.Embedded || fe.type == FieldType.Enumeration) {

                        // Fallback search of this schema's own elements by bare name, across both
                        // messages and enums, ignoring packages.
                        if (tfe == null) {
                            // Possible that this is an enum
                            var elem = elements.Find(delegate(TopLevelElement o) {
                                return (o.message != null && o.message.name == fe.table) || (o.enumeration != null && o.enumeration.name == fe.table);
                            });
                            if (elem != null) {
                                if (elem.enumeration != null) tfe = elem.enumeration;
                                else tfe = elem.message;


                                // A local enum found this way gets its tablePackage prefixed with
                                // this package; for example, PackageName "game" and tablePackage
                                // "Inventory" become "game.Inventory".
                                if (tfe is EnumElement && !string.IsNullOrEmpty(fe.tablePackage)) {
                                    fe.tablePackage = PackageName + "." + fe.tablePackage;
                                }
                            }
                            
                        }
                        
                        // Legacy CS code uses the Blah+TO as the element type, but really, it's blah
                        if (tfe == null && fe.table.EndsWith("TO")) {
                            // "ItemTO" is retried as "Item". On success the field's table is
                            // rewritten, so later lookups use the short name.
                            var alternateName = fe.table.Substring(0, fe.table.Length-2);
                            tfe = GetType(alternateName, fieldSchemaPackageName);

                            if (tfe != null) {
                                fe.table = alternateName;
                            }
                        }

                        // Finding an enum switches the field to Enumeration, which the next block
                        // then checks for a default value.
                        if (tfe == null) {
                            problems.Add("Type not found: " + fe.table + " in " + fieldSchemaPackageName + " - referenced from " + this.PackageName + " -> " + te.message.name + " -> " + fe.name);
                        } else if (tfe is EnumElement) {
                            fe.type = FieldType.Enumeration;
                        }
                    }
                    // A missing default is taken from the enum's own default and must then name
                    // one of the enum's values. An Enumeration field whose target is a message is
                    // reported instead.
                    if (fe.type == FieldType.Enumeration)
                    {
                        var eElem = tfe as EnumElement;

                        if (eElem != null) {
                            if (fe.defaultValue == null) {
                                fe.defaultValue = eElem.defaultValue;
                            }
                            if (System.Array.Find(eElem.values, delegate(EnumValueElement e) { return e.name == (string)fe.defaultValue; }) == null) {
                                problems.Add(te.message.name + "." + (fe.name) + " has invalid defaultValue: " + fe.defaultValue);
                            }
                        } else {
                            problems.Add(te.message.name + "." + (fe.name)  + " refers to non-enum "+fe.table);
                        }
                    }


                    // Assigned even when null, so an unresolved field keeps no target and the next
                    // run tries the lookup again.
                    fe.tableType = tfe;
                }
            }
        }
    }

    /// <summary>
    /// Primary key rules apply only when this schema has a root: the key must be a String or Uint32
    /// field and must not be repeated. Reference fields must point to an existing table column.
    /// </summary>
    void ValidateReferences(List<string> problems) {
        MessageElement rootMessage = GetRootMessage();

        foreach (var e in elements) {
            if (e.message != null) {
                foreach (var f in e.message.fields) {
                    if (e.message.primaryKey == f.name && rootMessage != null) {
                        if (f.type != FieldType.String 
                            && f.type != FieldType.Uint32) problems.Add("Only support strings or numerics for primary keys: " + e.message.name + "." + f.name);
                        if (f.contract == FieldContract.Repeated) problems.Add("Primary keys cannot be repeated: " + e.message.name + "." + f.name);
                    }
        //Reference
                    if (f.type == FieldType.Reference ) 
                    {
                        var tableMessage = f.tableMessage;
                        if (tableMessage != null ) {
                            // The database root comes from the referenced message's own schema, so
                            // references may point into other schemas.
                            var tableDatabase = tableMessage.schema.GetRootMessage();
                            // A target schema without a root yields null here, which is then
                            // reported as a missing column.
                            var refereeField = tableDatabase?.GetDatabaseField(f.table, f.tableField);
                            if (refereeField == null) {
                                if (string.IsNullOrEmpty(f.tableField)) {
                                    problems.Add(e.message.name + "." + f.name + " column to non-existant table column " + f.table + "." + f.column);
                                } else {
                                    problems.Add(e.message.name + "." + f.name + " column to non-existant table column " + f.table + "." + f.column + " (tableField:" + f.tableField+")");
                                }
                            } else if (string.IsNullOrEmpty(f.tableField) && Array.Exists(tableMessage.schema.GetRootMessage().fields, delegate(FieldElement field) {
                                return field.contract == FieldContract.Repeated && field.type == FieldType.Embedded && field != refereeField && field.table == refereeField.table;
                            })) {
                                problems.Add(e.message.name + "." + f.name + "'s reference type " + f.table + " has more than one table, please specify tableField in reference.");
                            }
                        } else {
                            problems.Add(e.message.name + "." + f.name + " column to non-existant table column " + f.table + "." + f.column);
                        }
                    }
                    
                }
            }
        }
    }

    /// <summary>
    /// Every root field that names a table, except ForeignRoot fields, must resolve to a message. A
    /// schema without a root has nothing to check.
    /// </summary>
    void ValidateExtensions(List<string> problems) {
        var rootMessage = GetRootMessage();

        if (rootMessage == null) {
            
            return;
        }

        foreach (var f in rootMessage.fields) {
            if (f.type == FieldType.ForeignRoot) {
                continue;
            }
            if (f.table == null) continue;

            var m = GetMessage(f.table, f.tablePackage ?? rootMessage.package.name);
            if (m == null) {
                problems.Add("Couldn't find message " + f.table);
            }
        }
    }

    /// <summary>
    /// An entry holding both an enumeration and a message registers both, enumeration first. A null
    /// entry is written to the error stream and skipped instead of stopping the build.
    /// </summary>
    void BuildTypes() {
        foreach (TopLevelElement te in elements)
        {
            if (te != null) {
            
                if (te.enumeration != null) AddType(te.enumeration);
                if (te.message != null) AddType(te.message);

            } else {
                Console.Error.WriteLine("Empty element");
            }
        }

    }

    /// <summary>
    /// ExtensionDictionary fields become repeated, and every useCsharpList field becomes packed.
    /// Database entries then have useCsharpList cleared, but any packed flag set in this pass
    /// stays.
    /// </summary>
    void FixFields() {
        foreach (TopLevelElement te in elements)
        {
            if (te.message != null) {
                foreach (FieldElement fe in te.message.fields) {
                    if (fe.type == FieldType.ExtensionDictionary) {
                        fe.contract = FieldContract.Repeated;
                    }
                    if (fe.useCsharpList) {
                        fe.packed = true;
                    }
                }
                if (te.message.database != null) {
                    foreach (FieldElement fe in te.message.database) {
                        fe.useCsharpList = false; // Database doesn't support List, so disable this
                    }
                }
            }
        }
    }

    /// <summary>
    /// The first message with a non-empty database becomes the root. Later ones are reported but
    /// still processed. The root must also have a String field named "version".
    /// </summary>
    void BuildAutoDatabases(List<string> problems) {
        
        foreach (TopLevelElement te in elements)
        {

            if (te.message != null && te.message.database != null && te.message.database.Length > 0) {
                if (_rootMessage != null) {
                    problems.Add("Multiple database root found. " + _rootMessage.name + " VS " + te.message.name);
                } else {
                    _rootMessage = te.message;
                }

                Console.Out.WriteLine("Processing "+te.message.name);

                //This is the root Database type, we need to add the extra roots

                var rootVersion = Array.Find(te.message.fields, delegate(FieldElement f) {
                    return f.name == "version";
                });

                if (rootVersion == null || rootVersion.type != FieldType.String) {
                    problems.Add( "Root database schema '" + te.message.name + "' requires a String field named 'version' for consistancy.");
                }

                // Each database entry is forced to repeated embedded before its lookup. An entry
                // is skipped, with a problem, if its message is missing or has no primary key.
                foreach (var f in te.message.database) {

                    f.contract = FieldContract.Repeated;
                    f.type = FieldType.Embedded;

                    var fieldPackageName = f.tablePackage ?? te.message.package.name;

                    MessageElement m = GetMessage(f.table, fieldPackageName);
                    if (m == null) {
                        problems.Add("Message not found for " + fieldPackageName + " - " + f.table);
                        continue;
                    }

                    if (m.GetPrimaryKey() == null) {
                        problems.Add("Database table has no primary. table name: '"+f.name+ "' for type: "+fieldPackageName+" - " + f.table+ " - You can just add a field named 'id'");
                        continue;
                    }

                    // EnsureFieldExists returns the root's own field for the entry, so the index
                    // is attached to that field and not to the database entry.
                    FieldElement fe = te.message.EnsureFieldExists(f);

                    // The index name is built as LowerInitial(ToSingular(field name) + "By" +
                    // UpperInitial(key name)), and the index covers only the primary key column.
                    IndexField index = new IndexField() {
                        name = Utils.LowerInitial(Utils.ToSingular(f.name)+"By"+Utils.UpperInitial(m.GetPrimaryKey().name)),
                        fields = new string[] { m.GetPrimaryKey().name }
                    };
                    // The index is added only if no index already has that name, so running this
                    // again adds no duplicate.
                    if (fe.indexes.Count(i => i.name == index.name) == 0) {
                        fe.AddIndex(index);
                    }
                }
            }
        }
    }

    /// <summary>
    /// First pass: subtypes of polymorphic bases may not use the two reserved baseClassTag values.
    /// Second pass: each polymorphic message gets an Unknown subtype unless one already exists.
    /// Third pass: subtypes sharing a tag are reported.
    /// </summary>
    void BuildPolymorphicUnknowns(List<string> problems) {
        List<MessageElement> newElems = new List<MessageElement>();
        foreach (var te in elements)
        {
            if (te.message != null) {
                MessageElement baseMessage = te.message.GetBaseClassMessage();
                if (baseMessage != null && baseMessage.polymorphic ) {

                    // The Unknown tag is allowed only on names starting with "Unknown". The
                    // default tag is allowed only on a message named like its base, so base
                    // "Shape" with subtype "Circle" using it is reported.
                    if (te.message.baseClassTag == RakshaConstants.ReservedBaseClassTagUnknown && !te.message.name.StartsWith("Unknown")) {
                        problems.Add("Subtypes cannot use baseClassTag " + RakshaConstants.ReservedBaseClassTagUnknown + " is reserved for unknown subclass types. Type: " + te.message.name);
                    }
                    if (te.message.baseClassTag == RakshaConstants.ReservedBaseClassTagDefault && te.message.name != baseMessage.name) {
                        problems.Add("Subtypes cannot use baseClassTag " + RakshaConstants.ReservedBaseClassTagDefault + " is reserved for the default class types. Type: " + te.message.name + " conflicts with base type " + baseMessage.name);
                    }

                }

            }

        }
        foreach (var te in elements)
        {
            if (te.message != null && te.message.polymorphic) {
                // Check if we have an appropriate "Unknown Type"
                MessageElement child = GetMessage("Unknown" + te.message.name, te.message.package.name);
                if (child != null) {
                    if (child.baseClassTag != RakshaConstants.ReservedBaseClassTagUnknown) {
                        problems.Add("Explicit Unknown has incorrect baseClassTag Type: "+te.message.name+", "+RakshaConstants.ReservedBaseClassTagUnknown);
                    }
                } else {
                    // The new subtype has no fields of its own; BuildAutoOneOf later copies the
                    // base fields into its inheritedFields.
                    newElems.Add( new MessageElement() {
                        baseClassPackage = te.message.package.name,
                        baseClass = te.message.name,
                        name = "Unknown" + te.message.name,
                        baseClassTag = RakshaConstants.ReservedBaseClassTagUnknown,
                        package = te.message.package
                    });
                }
            }
        }
        // New types are collected first and appended only after the loop, because adding to
        // elements while enumerating it would throw.
        foreach (var ne in newElems) {
            AddType(ne);
            elements.Add(new TopLevelElement() { message = ne });
        }

        foreach( var te in elements) {
            if (te.message != null ) {
                MessageElement parent = te.message.GetBaseClassMessage();
                if (parent != null && parent.polymorphic) {
                    // Matches siblings with the same baseClass, and also the base message itself,
                    // that share this tag. Two siblings with the same tag are reported once from
                    // each side.
                    var res = elements.Where(delegate(TopLevelElement e) {
                        return e.message != null && (e.message.baseClass == te.message.baseClass ||
                            e.message.name == te.message.baseClass
                            ) && e.message != te.message && e.message.baseClassTag == te.message.baseClassTag;
                    });
                    foreach (var r in res) {
                        problems.Add("Duplicate baseClassTag found. "+te.message.name+" tag "+te.message.baseClassTag+" conflicts with "+r.message.name);
                    }
                }
            }
        }

    }


    /// <summary>
    /// For a polymorphic base, the subtype copies the base fields and registers itself as a
    /// subclass. For other bases, a nonzero baseClassTag adds a oneOf union field on the base.
    /// Separately, each message's own oneOf entries are resolved, added as fields and linked back
    /// to the message.
    /// </summary>
    private void BuildAutoOneOf(List<string> problems) {
        foreach (TopLevelElement te in elements) {
            if (te.message != null)
            {
                MessageElement baseMessage = te.message.GetBaseClassMessage();
                if (baseMessage != null) {
                    if (baseMessage.polymorphic) {
						foreach (FieldElement baseField in baseMessage.fields)
						{
							AddInheritedField(te.message, baseField);
						}
                        baseMessage.RegisterSubClass(te.message);
                    } else {
                        if (te.message.baseClassTag != 0) {
                            FieldElement unionField = null;
                            if (baseMessage.oneOf != null) {
                                // This bit can repeat if we have multiple elements
                                unionField = Array.Find(baseMessage.oneOf, delegate(FieldElement oneOf) {
                                    return oneOf.table == te.message.name;
                                });

                                if (unionField != null) {
                                    if (unionField.tag != te.message.baseClassTag) {
                                        if (problems != null) {
                                            problems.Add("Mismatch of " + te.message.name + " baseClassTag " + te.message.baseClassTag + " and tag found in "+te.message.baseClass+" "+unionField.tag);
                                        }
                                    }
                                }
                            } else {
                                // We haven't needed a oneOf list. Lets make one
                                baseMessage.oneOf = new FieldElement[0];
                            }

                            if (unionField == null) {
                                int t = baseMessage.oneOf.Length;
                                // Array.Resize assigns a new, longer array to the oneOf field
                                // through ref; the new slot is filled just below.
                                Array.Resize(ref baseMessage.oneOf, t + 1);

                                string packageForTable = null;
                                // If we are in a different package to our base class, set this message's field refering to us to said package
                                if (te.message.package.name != baseMessage.package.name) {
                                    packageForTable = baseMessage.package.name;
                                }

                                // When the packages differ, the field is created with the base's
                                // package; the check further down then replaces it with the
                                // subtype's package. For example, base in "core" and subtype in
                                // "game" end with tablePackage "game".
                                unionField = baseMessage.oneOf[t] = new FieldElement() {
                                    type = FieldType.Embedded,
                                    table = te.message.name,
                                    tablePackage = packageForTable,
                                    tag = te.message.baseClassTag,
                                    oneOfType = true,
                                    tableType = te.message,
                                    Parent = baseMessage
                                };
                            }
                            // And now our autoField
                            unionField.oneOfType = true;
                            // Existing and new union fields are both normalized to an optional
                            // embedded field named after the subtype.
                            unionField.contract = FieldContract.Optional;
                            unionField.name = unionField.table;
                            unionField.type = FieldType.Embedded; // It's either optional embedded, or optional enum for this definition...

                            // Add autoField
                            baseMessage.EnsureFieldExists(unionField); //abbreviate if needed. Add in case


                            if (baseMessage.package.name != te.message.package.name) {
                                unionField.tablePackage = te.message.package.name;
                            }
                        }
                    }
                }
                // Look through the fields for a oneOf
                if (te.message.oneOf != null) {
                    foreach (var oneOf in te.message.oneOf) {

                        var oneOfMessage = GetMessage(oneOf.table, oneOf.tablePackage ?? te.message.package.name);
                        if (oneOfMessage == null) {
                            problems.Add("Can't find oneOf link from " + te.message.name + " to " + oneOf.table);
                            continue;
                        }

						oneOf.oneOfType = true;
                        oneOf.contract = FieldContract.Optional;
                        oneOf.name = oneOf.table;
                        oneOf.tableType = oneOfMessage;
                        oneOf.Parent = te.message;
                        oneOf.type = FieldType.Embedded;

                        // Add required field to parent
						te.message.EnsureFieldExists(oneOf);

                        // The back-link is set only when the target has no baseClass, so an
                        // explicit base is kept.
                        if (oneOfMessage.baseClass == null) {
                            oneOfMessage.baseClass = te.message.name;
                        }

                        if (oneOfMessage.package != null) {

                            // Set package
                            if (oneOfMessage.package.name != this.PackageName) {
                                oneOfMessage.baseClassPackage = this.PackageName;
                                oneOf.tablePackage = oneOfMessage.package.name;
                            }
                        } else {
                            oneOfMessage.package = te.message.package;
                        }
                    }
                }
            }
        }
    }



    /// <summary>
    /// Adds a field to inheritedFields by name: a field with the same name is replaced in place,
    /// otherwise the array is copied one element longer. Running this again with the same base
    /// fields therefore does not grow the array.
    /// </summary>
    FieldElement AddInheritedField(MessageElement message, FieldElement inheritField) {

        if (message.inheritedFields == null)
            message.inheritedFields = new FieldElement[0];

        int index = Array.FindIndex(message.inheritedFields, delegate(FieldElement m) {
            return m.name == inheritField.name;
        });
        if (index < 0) {

            FieldElement[] temp = new FieldElement[message.inheritedFields.Length + 1];
            message.inheritedFields.CopyTo(temp, 0);
            temp[message.inheritedFields.Length] = inheritField;
            message.inheritedFields = temp;

            
        } else {
            message.inheritedFields[index] = inheritField;
        }
        return inheritField;
    }
    /// <summary>
    /// Overwrites the element's package and schema with this schema's, so even generated Unknown
    /// types end up owned by the registering schema. The duplicate check throws before anything
    /// reaches the container.
    /// </summary>
    private void AddType(TypeElement typeElement)
    {
        typeElement.package = Package;
        typeElement.schema = this;
        if (Types.ContainsKey(typeElement.name)) {
            throw new Exception("Multiple types with the same name in schema. "+typeElement.name);
        }
        Types.Add(typeElement.name, typeElement);
        Container.AddType(typeElement);
    }


    /// <summary>
    /// Splits a dotted path such as "profile.name" and resolves each segment among the current
    /// message's fields. A field with a table moves the search into the referenced message, and an
    /// unknown segment throws with that segment's name. With skipBaseFields, fields matching their
    /// parent's baseField or baseClassTag are left out of the result.
    /// </summary>
    public List<FieldElement> GetElementStack(MessageElement message, string pathStr, bool skipBaseFields = true) {
        
        string[] pathElements = pathStr.Split(new char[] {'.'});

        var retList = new List<FieldElement>(pathElements.Length);
        foreach (string pathPart in pathElements) {
            FieldElement field = Array.Find(message.GetAllFields(), delegate(FieldElement candidateField) {
                return candidateField.name == pathPart;
            });
            if (field == null) {
                throw new Exception("Invalid path '" + pathStr + "' - couldn't find "+pathPart+ " in " + message.name);
            }

            if (!string.IsNullOrEmpty(field.table)) {
                message = GetReferringMessage(message, field);
            }
            if( !skipBaseFields || (field.Parent.baseField != field.name && field.Parent.baseClassTag != field.tag))
                retList.Add(field);
        }
        return retList;
    }
    /// <summary>
    /// Depth-first and lazy. Singular embedded fields are descended into, not yielded; every other
    /// field is yielded as a leaf. The same list instance is mutated between items, so callers must
    /// copy it to keep a path.
    /// </summary>
    public IEnumerable<List<FieldElement>> WalkEmbedded (MessageElement message, List<FieldElement> elementStack = null)
    {
        if (elementStack == null)
            elementStack = new List<FieldElement>();

        foreach (var field in message.GetAllFields())
        {
            elementStack.Add(field);

            if (field.type == FieldType.Embedded && field.contract != FieldContract.Repeated)
            {
                // Take another layer of messages
                foreach(var nestedStack in WalkEmbedded(GetReferringMessage(message, field), elementStack)) {
                    yield return nestedStack;
                }
            }
            else
            {
                yield return elementStack;
            }
            elementStack.RemoveAt(elementStack.Count-1);
        }
    }
    /// <summary>
    /// Singular embedded fields are offered to the callback first, and true means descend into
    /// them. A base field's entry is removed before descending, so nested paths omit it. Leaf
    /// return values are ignored.
    /// </summary>
    public void WalkEmbedded(MessageElement message, Func<List<FieldElement>, bool> callback, List<FieldElement> elementStack = null)
    {
        if (elementStack == null)
            elementStack = new List<FieldElement>();

        foreach (var field in message.GetAllFields())
        {
            var stackStart = elementStack.Count;
            elementStack.Add(field);

            bool isBaseField = message.baseClassTag == field.tag || message.baseField == field.name;
            if (field.type == FieldType.Embedded && field.contract != FieldContract.Repeated) {
                if (callback(elementStack)) {
                    if (isBaseField) elementStack.RemoveAt(stackStart); // Skip base fields

                    WalkEmbedded(GetReferringMessage(message, field), callback, elementStack);
                }
            }else{
                callback(elementStack);
            }
            while(elementStack.Count > stackStart) elementStack.RemoveAt(stackStart);
        }
    }

    /// <summary>
    /// string has no parameterless constructor, so it gets "". Other types are built by Activator
    /// and then get their required embedded members filled.
    /// </summary>
    public object CreateInstance(Type type, MessageElement message) {

		//figure out of we have support for this type or not
		if (type == typeof(string)) {
			return "";
		}
		//if not instance it dynamically
		object obj = Activator.CreateInstance(type);
		PopulateDefault(obj, message);
		return obj;
	}

    /// <summary>
    /// Only Required Embedded fields with a reflection member are filled, each recursively through
    /// CreateInstance. Everything else keeps its constructor value, and a null message does
    /// nothing.
    /// </summary>
    public void PopulateDefault(object obj, MessageElement message) {
		if (message != null) {
			foreach(FieldElement field in message.fields) {
				if(field.type == FieldType.Embedded && field.contract == FieldContract.Required
				   	&& field.field != null) {
				    field.field.SetValue(obj, CreateInstance(field.field.FieldType, GetReferringMessage(message, field)));
				}
			}
		}
	}
    
    /// <summary>
    /// Returned by WalkAll callbacks: DontRecurse skips descent into embedded values, Updated
    /// writes the top frame's value back, and the combined value does both.
    /// </summary>
    [Flags]
    public enum WalkResult
    {
        Continue = 0,
        DontRecurse = 1 << 0,
        Updated = 1 << 1,
        UpdatedDontRecurse = Updated | DontRecurse,
    }
    /// <summary>
    /// One frame of a walk stack: the field, its current value, and, for a list item, its position.
    /// An index of -1 means the frame is not a list item.
    /// </summary>
    public class IterateObject {
        public int index = -1;
        public FieldElement field;
        public object value;
        /// <summary>
        /// Path element for an entry: a repeated field without an index gives its name, an embedded
        /// item whose message has a primary key gives that key's value as text (unless the item is
        /// null), a repeated item otherwise gives its index, and anything else gives the field name.
        /// </summary>
        public string GetPathElement() {
            if (field == null) return null;
            // Repeated elements use the name as the path item, embedded elements use the KEY?
            if (field.contract == FieldContract.Repeated && index == -1) {
                return field.name;
            }
            if (field.type == FieldType.Embedded && field.tableMessage != null && string.IsNullOrEmpty(field.tableMessage.primaryKey) == false) {
                FieldElement primaryKey = field.tableMessage.GetPrimaryKey();
                if (primaryKey != null && primaryKey.field != null && value != null) {
                    // The key value is turned into text by concatenation, so an item with id 7
                    // gives "7" and a null key value gives "".
                    return primaryKey.field.GetValue(value) + "";
                }
            }

            if (field.contract == FieldContract.Repeated && index >= 0) {
                return index + "";
            }

            return field.name;
        }
        /// <summary>
        /// Unlike GetPathElement, list items always use their index, even when their message has a
        /// primary key; everything else uses the field name.
        /// </summary>
        public string GetIndexedPathElement() {
            if (field == null) return null;

            // Repeated elements use the name as the path item, embedded elements use the KEY?
            if (field.contract == FieldContract.Repeated && index >= 0) {
                return index + "";
            } else if (field.contract == FieldContract.Repeated && index == -1) {
                return field.name;
            }

            return field.name;
        }
    }


    /// <summary>
    /// For each field the callback first sees the field itself, then each list item in turn.
    /// Updated on an item replaces its list slot, and Updated on a singular field writes into the
    /// container. Embedded values are walked unless DontRecurse is set. Fields without a reflection
    /// member are skipped.
    /// </summary>
    public void WalkAll(MessageElement message, object obj, Func<List<IterateObject>, WalkResult> operation, List<IterateObject> stack = null) {
        //iterate all fields

        if (obj == null) {
            return;
        }

        // The outermost call seeds the stack with the root object so stack[depth - 1] always names
        // the container of the current field.
        if (stack == null) {
            stack = new List<IterateObject>();
            stack.Add(new IterateObject() { value = obj });
        }

        foreach (FieldElement field in message.GetAllFields(obj)) {
            if (field.field == null) {
                continue; // People may add things that we don't have
            }
            // The field-level frame holds the whole value; for a repeated field this is the list
            // that the item loop below walks through.
            IterateObject state = new IterateObject() { field = field, value = field.field.GetValue(obj) };
            
            var depth = stack.Count;

            stack.Add(state);

            WalkResult op = operation(stack);
            // For repeated fields the field-level result is overwritten by the item results, so
            // DontRecurse returned there does not stop the items from being visited.
            if (field.contract == FieldContract.Repeated) {

                var items = (IList)state.value;
                for (var i = 0; i < items.Count; i++) {

                    IterateObject child = new IterateObject() { field = field, value = items[i] , index = i};

                    var childDepth = stack.Count;

                    stack.Add(child);

                    op = operation(stack);
                    
                    if ((op & WalkResult.Updated) != 0) {
                        // A callback changes an item by assigning the top frame's value and
                        // returning Updated.
                        items[i] = child.value;
                    }

                    if (field.type == FieldType.Embedded && (op & WalkResult.DontRecurse) == 0) {
                        // Recursion uses the field's table message, so nested items are walked
                        // with their own schema message.
                        WalkAll(field.tableMessage, child.value, operation, stack);    
                    }

                    stack.RemoveAt(childDepth);
                }
                
                // The list, possibly replaced by the callback at field level, is written back to
                // the field.
                if (state.value != null) {
                    field.field.SetValue(obj, state.value);
                }

            } else {
                if ((op & WalkResult.Updated) != 0) {
                    // stack[depth - 1] is the object that owns this field; at the top level it is
                    // the seed frame holding the root.
                    object container = stack[depth - 1].value;
                    field.field.SetValue(container, state.value);
                }

                if (field.type == FieldType.Embedded && (op & WalkResult.DontRecurse) == 0) {
                    WalkAll(field.tableMessage, state.value, operation, stack);    
                }
            }
            stack.RemoveAt(depth);
        }
    }
    
    /// <summary>
    /// Lazy depth-first walk over leaf values, using only the message's own fields, so inherited
    /// fields are not visited. Null singular values yield nothing, while list items are always
    /// visited. The same stack list is yielded each time and changes as the walk advances.
    /// </summary>
    public IEnumerable<List<IterateObject>> IterateObjectRecursive(MessageElement message, object obj, List<IterateObject> stack = null) {
        //iterate all fields

        if (obj == null) {
            yield break;
        }

        if (stack == null) {
            stack = new List<IterateObject>();
            stack.Add(new IterateObject() { value = obj });
        }

        foreach (FieldElement field in message.fields) {
            if (field.field == null) {
                continue; // People may add things that we don't have
            }
            IterateObject state = new IterateObject() { field = field, value = field.field.GetValue(obj) };

            var depth = stack.Count;

            stack.Add(state);


            if (field.contract == FieldContract.Repeated) {
                // The list is read again through reflection, so the items come from the live field
                // value rather than from the frame.
                var items = (IList)field.field.GetValue(obj);
                for (var i = 0; i < items.Count; i++) {
                    
                    // state is the object already on the stack; setting its value and index makes
                    // the stack top describe the current item without pushing a new entry.
                    state.value = items[i];
                    state.index = i;

                    if (field.type == FieldType.Embedded) {

                        foreach (var nested in IterateObjectRecursive(field.tableMessage, state.value, stack)) {
                            yield return nested; // Append context and yield
                        }
                    } else {
                        yield return stack; // Append context and yield
                    }
                }

            } else {

                if (state.value != null) {

                    if (field.type == FieldType.Embedded) {
                        foreach (var nested in IterateObjectRecursive(field.tableMessage, state.value, stack)) {
                            yield return nested; // Append context and yield
                        }
                    } else {
                        yield return stack; // Append context and yield
                    }

                }
            }
            // Removes the field frame even after the loop left the frame holding the last item and
            // its index.
            stack.RemoveAt(depth);
        }
    }

    /// <summary>
    /// Walks from the root message, so this schema must have one. When transform returns true, the
    /// last frame's value is written back: into its list slot by index, or into the object in the
    /// second-to-last frame. This works because the iterator stays paused while transform runs, so
    /// the stack still describes the current position.
    /// </summary>
    public void TransformAll(object root, Func<List<IterateObject>, bool> transform)
    {
        foreach (var list in IterateObjectRecursive(this.GetRootMessage(), root))
        {
            if (transform(list))
            {
                IterateObject o = list[list.Count - 1];
                object obj = list[list.Count - 2].value;
                if (o.field.contract == FieldContract.Repeated)
                {
                    IList items = (IList)o.field.field.GetValue(obj);
                    items[o.index] = o.value;
                }
                else
                {
                    o.field.csSetValue(obj, o.value);
                }
            }
        }
    }
}

}
