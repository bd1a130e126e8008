/*
 * Maps an in-memory config object to a folder of JSON files and back, guided by a SuperSchema.
 * Writing puts each row of a table field into "<table>/<id>.json", each object field into
 * "<name>.json" and the plain root fields into "root.json", flattening a row's extension key/value
 * pairs into top-level JSON members. Reading runs in a fixed order (root.json, then the table
 * folders, then the object files) and gathers JSON members with no matching C# field back into the
 * extensions array. An optional newerThan time lets a reload skip older files and reuse rows
 * already in memory, and the read methods report whether anything changed. Progress and most
 * problems go out through the three events, but some failures throw, notably when no error handler
 * is subscribed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using JsonFx.Json;

namespace raksha
{
	public class JsonBridge
	{
		/// <summary>
		/// Raised for failures; in ReadDatabaseFields a failure throws instead when nothing is
		/// subscribed.
		/// </summary>
		public event Action<string> onError;
		public event Action<string> onWarn;
		public event Action<string> onInfo;
		
		string RootPath;
		SuperSchema schema;

		public JsonBridge(string rootPath, SuperSchema schema)
		{
			// Made absolute once, so every path built later stays the same even if the working
			// directory changes.
			RootPath = Path.GetFullPath(rootPath);
			this.schema = schema;
		}

		Dictionary<string, object> GetRootValues(object root)
		{
			// One entry per plain root field, name to current value; this dictionary is what
			// root.json holds.
			return schema.GetRootFields().ToDictionary(f => f.name, f => f.field.GetValue(root));
		}

		public void WriteAll(object root)
		{
			if (root == null && onError != null) onError("root is missing!");
			if (schema == null && onError != null) onError("schema is missing!");
			
			foreach (var dirField in schema.GetRootDirectoryFields()) {
				var arr = (ICollection) dirField.field.GetValue(root);
				
				// The field's runtime value must be an array, because GetElementType gives null
				// for other collection types.
				Type dirType = arr.GetType().GetElementType(); //TableType
				MessageElement dirMessage = dirField.tableMessage;
				FieldInfo primProp = dirType.GetField(dirMessage.primaryKey);
				
				if (primProp == null && onError != null) { onError("Failed to find primary key property: " + dirMessage.name + "." + dirMessage.primaryKey + " in " + dirType); continue; }
				
				// Every id written in this pass is collected so the cleanup below can tell stale
				// files from current ones.
				var ids = new HashSet<string>();
				foreach (var x in arr) {
					// The id's text becomes the file name, e.g. a row whose key is 42 goes to
					// "<table>/42.json".
					string id = primProp.GetValue(x).ToString();
					WritePath(dirField.name, id, x);
					ids.Add(id);
				}
				// A row file whose id is no longer in the table is removed, so the row is not read back.
				string dirPath = Path.Combine(RootPath, dirField.name);
				if (Directory.Exists(dirPath))
					foreach (string file in Directory.GetFiles(dirPath, "*.json")) {
						string fileId = Path.GetFileNameWithoutExtension(file);
						// A file named only ".json" has an empty id and is left alone; passing
						// null to WritePath deletes the file.
						if (fileId.Length > 0 && !ids.Contains(fileId)) WritePath(dirField.name, fileId, null);
					}

			}
			
			foreach (var objField in schema.GetRootObjectFields()) {
				// A null table name puts these files directly under RootPath as "<name>.json".
				WritePath(null, objField.name, objField.field.GetValue(root));
			}
			
			// WritePath swaps the root object for GetRootValues, so root.json gets only the plain
			// root fields.
			WritePath(null, "root", root);
			
			if (onInfo != null) onInfo("done");
		}

		public bool Exists(string tableName, string id)
		{
			string dir = Path.Combine(RootPath, tableName);
			// Checking creates the table folder as a side effect, even when the file is absent.
			Directory.CreateDirectory(dir);
			
			string filePath = Path.Combine(dir, id + ".json");
			return File.Exists(filePath);
		}
		
		public static JsonWriterSettings GetJsonWriterSettings()
		{
			// Sorted members and omitted defaults keep the text stable across writes of the same
			// data, so members equal to their DefaultValue never appear in the file.
			return new JsonWriterSettings
			{
				PrettyPrint = true,
	    		PrettyMergeable = true,
	    		SortMembers = true,
				PrintDefaults = false
			};
		}

		/// <summary>
		/// A null or empty table name targets RootPath itself; e.g. ("units", "7") gives
		/// RootPath/units/7.json. The folder is created if missing.
		/// </summary>
		public string GetPathFor(string tableName, string id)
		{
			string dir = RootPath;
			if (!String.IsNullOrEmpty(tableName)) {
				dir = Path.Combine(dir, tableName);
			}
			Directory.CreateDirectory(dir);
			
			return Path.Combine(dir, id + ".json");
		}

		public void WritePath(string tableName, string id, object value)
		{
			// A null value deletes the file instead of writing it.
			string filePath = GetPathFor(tableName, id);
		
			//	if (root+v2) summarize to root
			bool isRoot = tableName == null && id == "root";
			if (isRoot) {
				value = GetRootValues(value);
			}

			if (value != null) {
				if (onInfo != null) onInfo("Writing " + filePath);
				var settings = GetJsonWriterSettings();				
				// For object files the id is passed as the table name, which is the root field's
				// name; root.json holds only plain root fields, so it has nothing to inline.
				var newValue = isRoot ? value : InlineExtensions(tableName ?? id, value);
				
				string json = RakshaJson.Serialize(newValue, settings);
				File.WriteAllText(filePath, json);
				
			} else {
				if (onInfo != null) onInfo("Removing " + filePath);
				File.Delete(filePath);
			}
		}
		
		/// <summary>
		/// Finds the root field named tableName, round-trips the value through JSON into a
		/// dictionary, and lifts each extension pair to a top-level member. E.g. {id:"a",
		/// ext:[{key:"color", value:"red"}]} becomes {id:"a", color:"red"}. A pair is skipped when
		/// its key is empty or already a member of the row, so real fields win.
		/// </summary>
		object InlineExtensions(string tableName, object value)
		{
			MessageElement root = schema.GetRootMessage();
			FieldElement dirField = Array.Find(root.fields, field => field.name == tableName);
			
			if (dirField == null) {
				if (onError != null) onError("Failed to find table for " + tableName);
				return value;
			} else if (dirField.tableMessage == null) {
				// A repeated non-embedded root field has no row message to inline from.
				return value;
			} else {
				MessageElement rowMessage = dirField.tableMessage;
				FieldElement extensionsField = GetExtensionsField(rowMessage);
				
				string valueJson = RakshaJson.Serialize(value);
				var valueDict = JsonReader.Deserialize<Dictionary<string, object>>(valueJson);
				
				if (extensionsField != null) {
					object extensionsObject;
					
					if (valueDict.TryGetValue(extensionsField.name, out extensionsObject)){
						// If the array does not come back as dictionaries, no pair is lifted, yet
						// the extensions member is still removed below.
						var extensionsList = extensionsObject as IEnumerable<IDictionary>;
						if (extensionsList != null && extensionsList.Any()) { //It can be an empty array, so we cant do HasValues
							
							foreach (var extensionDict in extensionsList) {
								if (extensionDict.Contains("key") && extensionDict.Contains("value")) {
									var extKey = extensionDict["key"] as string;
									if (!String.IsNullOrEmpty(extKey) && !valueDict.ContainsKey(extKey)) {
										object extValue = extensionDict["value"];
										
										//Decode json value if extension-type says so
										if (extensionsField.jsonExtensionValues && !extKey.StartsWith("=")) { //Ignore system keys beginning in '='
											try {
												extValue = JsonReader.Deserialize(extValue as string);
											} catch (Exception){
												extValue = extensionDict["value"];
											}
										}
																				
										valueDict.Add(extKey, extValue);
									}
								}
							}							
						}
						//We don't need this any more
						valueDict.Remove(extensionsField.name);
					}
				}
				
				return valueDict;
			}
		}
		
		static FieldElement GetExtensionsField(MessageElement rowMessage)
		{
			// The first field that is an extension dictionary or flagged as legacy extensions;
			// null when the row has none.
			return Array.Find(rowMessage.fields, field => field.type == FieldType.ExtensionDictionary || field.legacyExtensions);
		}
		
		/// <summary>
		/// Creates an empty "{}" root.json when missing. With newerThan set, a file last written
		/// before that time counts as unchanged and is not read. Each root field found in the file
		/// is set, converting with Convert.ChangeType when the JSON type differs (e.g. an integer
		/// read into a float field); fields absent from the file keep their current value. Returns
		/// true whenever the file is read.
		/// </summary>
		bool PopulateRootConfig(object config, DateTime? newerThan)
		{
			string rootFile = Path.Combine(RootPath, "root.json");
			if (!File.Exists(rootFile)) {
				File.WriteAllText(rootFile, "{}");
			} else if (newerThan != null && new FileInfo(rootFile).LastWriteTime < newerThan) {
				return false;
			}
			var text = File.ReadAllText(rootFile);
			// An empty file counts as a change but sets no fields.
			if (String.IsNullOrEmpty(text)) return true;
			
			var root = RakshaJson.Deserialize<Dictionary<string, object>>(text);

			foreach (var rootField in schema.GetRootFields()) {
				object value;
				if (root.TryGetValue(rootField.name, out value)) {
					if (value != null && value.GetType() != rootField.field.FieldType) {
						value = Convert.ChangeType(value, rootField.field.FieldType);
					}
					rootField.field.SetValue(config, value);
				}
			}

			return true;
		}
		
		/// <summary>
		/// Adapter handed to ExtractExtensions as its parser.
		/// </summary>
		static Dictionary<string, object> JsonDeserializer(string rowJson) {
			return JsonReader.Deserialize<Dictionary<string, object>>(rowJson);
		}
		
		static string JsonSerializer(Dictionary<string, object> rowDictionary) {
			return JsonWriter.Serialize(rowDictionary);
		}

		/// <summary>
		/// Every JSON member of the row with no public C# field of the same name on the row type
		/// becomes one extension object with key and value, and the lot is stored as a typed array
		/// in the extensions field. The element type defaults to StringKeyStringValuePair when the
		/// schema names none. With JSON extension values the member is re-serialized to text, e.g.
		/// 3 becomes "3"; otherwise only string values survive and any other value becomes null.
		/// Keys starting with "=" always take the plain-string path. With no unknown members the
		/// field is left untouched.
		/// </summary>
		static void ExtractExtensions(FieldElement extensionsField, object obj, ref string rowJson,
		                              Func<Dictionary<string, object>, string> Serializer,
		                              Func<string, Dictionary<string, object>> Deserializer)
		{
			Dictionary<string, object> rowDictionary = Deserializer(rowJson);
			if (obj == null) return;
			
			Type rowType = obj.GetType();
			
			FieldInfo extensionsInfo = rowType.GetField(extensionsField.name);
			if (extensionsInfo == null) return;
			
			Type extensionType;

			if (extensionsField.tableType == null || extensionsField.tableType.type == null) {
				extensionType = typeof(StringKeyStringValuePair);
			} else {
				extensionType = extensionsField.tableType.type;
			}
			
			List<object> extensionsList = new List<object>();
			
			foreach (var kvp in rowDictionary){
				
				

				if (rowType.GetField(kvp.Key) == null) {
					var extensionValue = Activator.CreateInstance(extensionType);
					
					var extensionKeyInfo = extensionType.GetField("key");
					// The extension type must have public fields named key and value, or loading
					// the row throws.
					if (extensionKeyInfo == null) throw new Exception("Key field not found in extention type: " + extensionType.FullName);

					var extensionValueInfo = extensionType.GetField("value");
					if (extensionValueInfo == null) throw new Exception("Value field not found in extention type: " + extensionType.FullName);

					extensionKeyInfo.SetValue(extensionValue, kvp.Key);
					
					
					string value = extensionsField.jsonExtensionValues && !kvp.Key.StartsWith("=") //ignore keys beginning in '='
						? JsonWriter.Serialize(kvp.Value)
							: kvp.Value as string;
					
					extensionValueInfo.SetValue(extensionValue, value);
					
					extensionsList.Add(extensionValue);
				}
				
			}
			
			if (extensionsList.Count > 0) {
				int extensionCount = extensionsList.Count;
				// The cast to object[] relies on array covariance, so the extension type must be a
				// reference type.
				object[] typedExtensionsArray = (object[]) Array.CreateInstance(extensionType, extensionCount);
				
				for (int i = extensionCount - 1; i >= 0; i--) {
					typedExtensionsArray[i] = extensionsList[i];
				}
				extensionsInfo.SetValue(obj, typedExtensionsArray);
			}

		}

		public TO ReadAll<TO>()
		{
			// Wraps the Type-based overload for callers that know the type at compile time.
			return (TO) ReadAll(typeof(TO));
		}

		public bool ReadAllInto<TO>(TO root, DateTime? newerThan = null)
		{
			return ReadAllInto(typeof(TO), root, newerThan);
		}

		/** Returns: something has changed */
		bool ReadRootObjectFields(Type configType, object config, DateTime? newerThan)
		{
			// A null config is reported as a warning and counts as unchanged.
			if (config == null) {
				if (onWarn != null) onWarn("Null config object found");
				return false;
			} else {
				bool found = false;
				foreach (var objField in schema.GetRootObjectFields()) {
					
					// Looked up by name on configType, so a schema field with no matching C# field
					// is only warned about.
					FieldInfo fieldInfo = configType.GetField(objField.name);
					if (fieldInfo != null) {
						string objectFile = Path.Combine(RootPath, objField.name + ".json");
						
						if (!File.Exists(objectFile)) {
							// A repeated root field is an array file, any other an object file.
							bool isArray = fieldInfo.FieldType.IsArray;
							// A missing file is created empty, the field gets an empty array or a
							// new instance, and this counts as a change.
							File.WriteAllText(objectFile, isArray ? "[]" : "{}");
							
							// A non-array field type needs a parameterless constructor here.
							object emptyData = isArray ? Array.CreateInstance(fieldInfo.FieldType.GetElementType(), 0) : Activator.CreateInstance(fieldInfo.FieldType); 
							if (onWarn != null) onWarn("No json file found for " + objectFile);
							fieldInfo.SetValue(config, emptyData);
							
							found = true;
						} else if (newerThan == null || new FileInfo(objectFile).LastWriteTime > newerThan.Value){
							
							// Read when there is no newerThan or the file was written after it;
							// any failure is rethrown with the file name attached.
							try {
								var json = File.ReadAllText(objectFile);
								var data = RakshaJson.Deserialize(json, fieldInfo.FieldType);
								fieldInfo.SetValue(config, data);
								found = true;
								
							} catch (Exception ex) {
								throw new Exception("Failed to load " + objectFile, ex);
							}
						}
					} else {
						if (onWarn != null) onWarn("Failed to find root config field named " + objField.name);
					}
				}
				
				return found;
			}
		}

		
		void GetFiles()
		{
			
		}

		/** Returns: something has changed */
		bool ReadDatabaseFields(object config, DateTime? newerThan)
		{
			if (config == null) {
				if (onWarn != null) onWarn("Null config object found");
				return false;
			} else {
				bool found = false;
				foreach (var dirField in schema.GetRootDirectoryFields()) {
					FieldInfo fieldInfo = dirField.field;
					if (fieldInfo == null) {
						if (onWarn != null) onWarn("Root directory field without C# field: " + dirField.name);
					} else {
						MessageElement rowMessage = dirField.tableMessage;						//Row message
						FieldElement extensionsField = GetExtensionsField(rowMessage);		//Extentions MessageElement
						
						FieldElement primaryField = rowMessage.GetPrimaryKey();			//Primary key field
						FieldInfo primaryInfo = primaryField.field;
						
						if (primaryInfo == null) {
							string msg = "Primary id field could not be found for  " + rowMessage.name + " -> " + primaryField.name;
							if (onError != null) onError(msg); else throw new Exception(msg);
							continue;
						}
						
						// Current rows are copied aside; the field is rebuilt from the files
						// below.
						ArrayList rowData = new ArrayList((ICollection) fieldInfo.GetValue(config));
						string tablePath = Path.Combine(RootPath, dirField.name);
						
						Type rowType = fieldInfo.FieldType.GetElementType();
						
						
						if (Directory.Exists(tablePath)) {
							
							// Maps each in-memory id, as text, to its row, so unchanged files can
							// reuse the existing object.
							Dictionary<object, object/*row*/> keyToRow = new Dictionary<object, object>();
							
							foreach (var row in rowData) {
								if (row == null) continue;
								
								var id = primaryInfo.GetValue(row);
								// Null, empty, and, for numeric keys, zero ids are not indexed;
								// for a duplicate id the first row is kept.
								if (id == null || "".Equals(id) || 
								    (primaryField.isNumeric && Convert.ToInt32(id) == 0)) {
									if (onWarn != null) onWarn("Ignoring empty ID in database table " + dirField.name + " @ " + RakshaJson.Serialize(row));
								} else if (keyToRow.ContainsKey(id.ToString())) {
									if (onWarn != null) onWarn("Duplicate id found: " + dirField.name + "/" + id + " ignoring second");
								} else {
									keyToRow.Add(id.ToString(), row);
								}
							}

							// The in-memory copy is emptied; only rows matched to a file come
							// back.
							rowData.Clear();
							
							List<string> files = Directory.GetFiles(tablePath, "*.json").ToList();
							foreach (string filePath in files) {
								
								
								if (Path.GetFileNameWithoutExtension(filePath).Length == 0) {
									continue; //Ignore files with no name (ie .json)
								}
								
								//
								// Skip file if row already exists in memory
								//
								
								object cachedRowData;
								// A row is reused only when newerThan is given, the file is older
								// than it, and the id is still in memory. Remove takes it out of
								// keyToRow, so anything left afterwards was dropped or read again.
								if (newerThan != null
								    && new FileInfo(filePath).LastWriteTime < newerThan
								    && keyToRow.Remove(Path.GetFileNameWithoutExtension(filePath), out cachedRowData)) {
									
									//data row already exists, skip reading it
									rowData.Add(cachedRowData);
									
								} else {
									object rowInstance = null;
									string rowJson = null;
									try {
										
										rowJson = File.ReadAllText(filePath);
										
										// An empty file is handled as a load failure.
										if(string.IsNullOrEmpty(rowJson)){
											throw new Exception("File not found: " + filePath);
										}
										rowInstance = RakshaJson.Deserialize(rowJson, rowType);
										
										// Reading back a dictionary means a oneOf row had no type
										// tag; it is read again with the false flag and a warning
										// is sent.
										if (rowInstance is IDictionary) {
											rowInstance = RakshaJson.Deserialize(rowJson, rowType, false /*dont origin*/);
											if (onWarn != null) onWarn("OneOf-object " + filePath
											           + " had no type assigned, may require data migration to Raksha v2, use \"mono Raksha.exe [path-to-schema] -m [path-to-data]\"");
										}
										
										if (extensionsField != null) {
											ExtractExtensions(extensionsField, rowInstance, ref rowJson, JsonSerializer, JsonDeserializer);
										}
										
										//
										// Verify id from path-filename matches Table.Id from json
										//
										var id = primaryInfo.GetValue(rowInstance);
										// The id check runs only with a warning handler. E.g. a
										// row with id 12 in file 13.json is warned about but still
										// kept.
										if (onWarn != null) {
											if (id == null || "".Equals(id) || 
											    (primaryField.isNumeric && Convert.ToInt32(id) == 0)) {
												onWarn("Empty id at " + filePath);
											} else if (!string.Equals(id.ToString(), Path.GetFileNameWithoutExtension(filePath))) {
												onWarn("Key/filename mismatch in " + filePath + " -> " + id + "!=" + Path.GetFileNameWithoutExtension(filePath));
											}
										}
										
										rowData.Add(rowInstance);
										
										found = true;
									} catch (Exception ex) {
										
										// A bad file is skipped and reported, or thrown when no
										// error handler is subscribed.
										string msg = "Failed to load " + filePath + " rowType = " + rowType + " rowJson = " + rowJson;
										if (onError != null) onError(msg + ": " + ex); else throw new Exception(msg, ex);
									}
								}//endif newerThan
							}
							// Rows still held here were dropped or read again: either is a change.
							if (keyToRow.Count > 0) found = true;
						} else {
							// A missing table folder empties the table; a row held in memory that
							// it drops counts as a change.
							if (rowData.Count > 0) found = true;
							// A missing table folder leaves the table empty.
							rowData.Clear();
							if (onWarn != null) {
								onWarn("Failed to find directory " + tablePath);
							}
						}
						
						// Copy typed list to typed array
						
						Array rowArray = Array.CreateInstance(rowType, rowData.Count);
						int j = 0;
						foreach (var row in rowData) { 
							rowArray.SetValue(row, j++); 
						}
						
						// The field always gets a fresh array, with rows in the order they were
						// collected.
						fieldInfo.SetValue(config, rowArray);
					}
				}
				return found;
			}
		}

		public object ReadAll(Type configType)
		{
			// configType needs a parameterless constructor; newerThan is null, so every file is
			// read.
			var config = Activator.CreateInstance(configType);
			ReadAllInto(configType, config, null);
			return config;
		}

		/** Returns: something has changed */
		bool ReadAllInto(Type configType, object config, DateTime? newerThan = null)
		{
			// Order matters: root.json, then tables, then object files; any one reporting a change
			// makes the result true.
			bool changed = false;
			
			if (PopulateRootConfig(config, newerThan)) changed = true;
			
			if (ReadDatabaseFields(config, newerThan)) changed = true;

			if (ReadRootObjectFields(configType, config, newerThan)) changed = true;
			
			return changed;
		}
	}
}
