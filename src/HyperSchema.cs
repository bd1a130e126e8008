using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using JsonFx.Json;
using System.Diagnostics;

namespace raksha
{
    /// <summary>
    /// Handles parsing NMS Schemas out of both JSON and .proto format. You can import more
    /// than one set of protobuf elements and link them together afterwards.
    /// </summary>
    public class HyperSchema
    {
        public string name; // optional name for this hyper schema
        public readonly List<string> Problems = new List<string>();
        readonly Dictionary<string, SuperSchema> schemasByPackage = new Dictionary<string, SuperSchema>();
        readonly Dictionary<string, TypeElement> types = new Dictionary<string, TypeElement>();
        List<string> schemasToCache = new List<string>();
        List<string> cachesLoaded = new List<string>();
		List<string> schemasParsed = new List<string>();

        /// <summary>
        /// Create an empty hyper schema
        /// </summary>
        /// <param name="name"></param>
        public HyperSchema(string name = null)
        {
            this.name = name;
        }

        public static HyperSchema Load( RakshaConfig rakshaConfig, bool forceFullLoad = false )
        {
            List<string> schemaPaths = new List<string>();
            foreach( RakshaSchemaConfig schemaConfig in rakshaConfig.schemas )
            {
                schemaPaths.Add( $"{rakshaConfig.baseDir}{Path.DirectorySeparatorChar}{schemaConfig.schemaPath}" );
            }

            string cacheDir = $"{rakshaConfig.baseDir}{Path.DirectorySeparatorChar}{rakshaConfig.cacheDir}";
            string hyperSchemaName = rakshaConfig.hyperSchemaName;

            return Load( schemaPaths, cacheDir, forceFullLoad, hyperSchemaName );
        }

        /// <summary>
        /// Loads one or more schemas from directory or file paths (Multiple JSON files or just one or more .protos).
        /// NOTE: .protos MUST have a package directive!
        /// </summary>
        /// <param name="schemaPaths"></param>
        public static HyperSchema Load( IEnumerable<string> schemaPaths, string cacheDir = null, bool forceFullLoad = false, string name = null )
        {
            HyperSchema hyperSchema = new HyperSchema( name );
            hyperSchema.CacheDir = cacheDir;
            // A full reload is forced when any schema folder's cache is missing or older than its
            // newest .json or .proto file; the flag then also causes the caches to be rewritten after
            // linking.
            hyperSchema.ForceFullLoad = forceFullLoad || hyperSchema.ShouldFullReload( schemaPaths );

            try
            {
                foreach( string schemaPath in schemaPaths )
                {
                    hyperSchema.Parse( schemaPath );
                }

                hyperSchema.LoadContent();
            }
            catch( Exception ex )
            {
                // Exceptions are folded into Problems so that one thrown error and every collected
                // problem are reported together in a single exception below.
                hyperSchema.Problems.Add( "EXCEPTION: " + ex.Message + "\n" + ex.StackTrace );
            }

            if( hyperSchema.Problems.Count > 0 )
            {
                throw new Exception( "Error loading schemas: " + string.Join( "\n", hyperSchema.Problems.ToArray() ) );
            }

            return hyperSchema;
        }

        public string CacheDir { get; private set; }
		public bool ForceFullLoad { get; private set; }

        public List<SuperSchema> GetAllSchemas()
        {
            return new List<SuperSchema>( schemasByPackage.Values );
        }

        public SuperSchema GetSchemaByPackage( string packageName )
        {
            return schemasByPackage.ContainsKey( packageName ) ? schemasByPackage[ packageName ] : null;
        }

		/// <summary>
		/// Only directory paths are checked; single .proto or .json file paths never trigger a full
		/// reload. The newest schema file timestamp runs across all folders, so a folder is stale when
		/// it or any earlier-checked folder has a .json or .proto file newer than this folder's own cache.
		/// </summary>
		bool ShouldFullReload(IEnumerable<string> schemaPaths)
		{
			long cachedFileLatest = 0;
			long schemaFileLatest = 0;
            foreach(var path in schemaPaths)
            {
                if(Directory.Exists(path))
                {
                    string[] files = Directory.GetFiles(path, "*.json").Concat(Directory.GetFiles(path, "*.proto")).ToArray();
                    foreach(string file in files)
                    {
                        // Both kinds of schema file are parsed into the cache
                        long fileTimestamp = new FileInfo(file).LastWriteTime.Ticks;
                        if(fileTimestamp > schemaFileLatest)
                            schemaFileLatest = fileTimestamp;
                    }

                    // Do we not have any cache file?
                    string cachedFile = GetCachedPath(Path.GetFileNameWithoutExtension(path));

                    if(File.Exists(cachedFile))
                    {
                        cachedFileLatest = new FileInfo(cachedFile).LastWriteTime.Ticks;

                        if(schemaFileLatest > cachedFileLatest)
                            return true;    // out of date
                    }
                    else
                    {
                        return true;
                    }
                }
            }

			return false;
		}
	
		private void Parse( string schemaPath )
		{
            // ensure we're not parsing the same schema path twice
			if( schemaPath.EndsWith( "/" ) ) 
                schemaPath = schemaPath.Substring( 0, schemaPath.Length - 1 );
			schemaPath = Path.GetFullPath( schemaPath );
			if( schemasParsed.Contains( schemaPath ) ) 
				return;
			schemasParsed.Add( schemaPath );

			// clear the caches loaded so we don't skip loading it the second time when we need to parse the full schema
			if( ForceFullLoad )
			{
				cachesLoaded.Clear();
			}
			
			if(schemaPath.EndsWith(".proto"))
			{
				Console.WriteLine("Parse proto as SuperSchema: " + schemaPath);
				ParseFiles(new List<string>() { schemaPath },  schemaPath);
			}
			else if (Directory.Exists(schemaPath))
			{
				List<string> files = Directory.GetFiles(schemaPath)
					.Where(f => (f.EndsWith(".json") || f.EndsWith(".proto")) && Path.GetFileNameWithoutExtension(f).Length > 0) // ignore files like .DS_Store as they confuse the cache
						.ToList();
				
				string dirName = Path.GetFileNameWithoutExtension(schemaPath);
				
				// Several folder paths with the same final name share one cache entry, so only the
				// first one loaded from cache is parsed.
				if(cachesLoaded.Contains(dirName))
				{
					Console.WriteLine("Cached version of " + dirName + " already loaded, skipping.");
					return;
				}
				
				string cachedFile = GetCachedPath(dirName);


				bool shouldNotUseCache = ForceFullLoad || !File.Exists(cachedFile);
				
				if(shouldNotUseCache)
				{
					Console.WriteLine("Parse SuperSchema files: "+files.Count+" in "+schemaPath);
					ParseFiles(files, schemaPath);

					// save a cache file that has the content already merged so we can load it next time
					if(!schemasToCache.Contains(dirName))
						schemasToCache.Add(dirName);
				}
				else
				{
					Console.WriteLine("Parse cached SuperSchema: " + cachedFile);
					// The original schemaPath is passed, not the cache path, so the schema's name,
					// data folder and relative dependencies still resolve from the source folder.
					ParseFiles(new List<string>() { cachedFile },  schemaPath);
					cachesLoaded.Add(dirName);
				}
			}
			else if(File.Exists(schemaPath))
			{
				Console.WriteLine("Parse SuperSchema: " + schemaPath);
				ParseFiles(new List<string>() { schemaPath },  schemaPath);
			}
			else
			{
				throw new Exception(schemaPath + " should be a directory name");
			}

		}

        string GetCachedPath( string schemaName )
        {
            // Returns null when no cache folder is configured; callers treat null as no cache.
            return string.IsNullOrEmpty( CacheDir ) ? null : Path.Combine( CacheDir, schemaName + ".json" );
        }

        private void ParseFiles(List<string> files, string schemaPath)
        {
            if( files.Count == 0 )
            {
                throw new Exception( "No files to parse. empty directory? for:" + schemaPath );
            }

            List<TopLevelElement> localElements = new List<TopLevelElement>();

            foreach(string file in files)
            {
                try
                {
					List<TopLevelElement> fileElements = new List<TopLevelElement>();

					string text = File.ReadAllText(file).Trim();
					JsonReader reader = new JsonReader(text);
					// The first non-space character decides the format: '[' is a JSON array, '{'
					// is one JSON element, anything else must be proto text that starts with a
					// package directive after comments are removed.
					if(text.StartsWith("["))
					{
						// Array of JSON elements
						fileElements.AddRange(reader.Deserialize<TopLevelElement[]>());
					}
					else if(text.StartsWith("{"))
					{
						fileElements.Add(reader.Deserialize<TopLevelElement>());
					}
					else
					{
						text = Utils.StripComments(text);
						if(text.StartsWith("package"))
						{
							fileElements.AddRange(ProtoParser.ParseCommentStripped(text));
						}
						else
						{
							throw new Exception("Not JSON or proto: " + text);
						}
					}
                    foreach (var element in fileElements)
                    {
                        if (element.message != null)
                        {
                            if (string.IsNullOrEmpty(element.message.name))
                            {
                                throw new Exception("Loaded from '" + file + "' but it doesn't have a name!");
                            }
                        }
                    }

                    localElements.AddRange(fileElements);
                }
                catch (Exception ex)
                {
                    // Rethrowing wraps the error so the message names the file that failed; Load
                    // then catches it into Problems.
                    throw new Exception("Error reading " + file + " : " + ex.Message + "\n" + ex.StackTrace);
                }
            }

            // Ok, we have our top level elements.
            // You MUST have a package definition if it is proto based.
            // Its dependencies let us know which schemas to link to.

            TopLevelElement packageElement = null;
            PackageElement package = null;
            List<TopLevelElement> packages = new List<TopLevelElement>();

            // dependencies found in the loaded elements
            List<string> dependencies = new List<string>();

            int definitionCount = 0;

            foreach (TopLevelElement tl in localElements)
            {
                if (tl.package != null)
                {
                    packages.Add(tl);
                }

                if(tl.dependencies != null && tl.dependencies.Length > 0)
                {
                    dependencies.AddRange(tl.dependencies);
                }

				if(tl.message != null || tl.enumeration != null)
				{
					// class or enum definition
					definitionCount++;
				}
            }

			// A folder with no package element, such as a second folder of the same schema,
			// borrows the package of an already-loaded schema whose name equals this folder's
			// name, so it must be parsed after that schema.
			if( packages.Count == 0 )
			{
				// see if we have a schema with the same dir name as this source path
				// and grab the package metadata from it...
				string dirName = Path.GetFileNameWithoutExtension(schemaPath);
                SuperSchema matchingPackageSchema = new List<SuperSchema>(schemasByPackage.Values).Find((SuperSchema s) => s.Name == dirName);
                if (matchingPackageSchema != null)
				{
					Console.WriteLine("No package definitions found for " + schemaPath + " but we have a schema with the same dir name, so we assume it is part of that schema: " + dirName);
                    package = matchingPackageSchema.Package;
				}
			}

            if (package == null)
            {
                // Zero packages with no messages or enums is not an error; only dependencies, if
                // any, are followed.
                if (packages.Count == 0 && definitionCount > 0)
                {
                    Problems.Add("No package definitions found for " + schemaPath);
                    return;
                }
                else if (packages.Count > 1)
                {
                    Problems.Add("Too many package definitions found for " + schemaPath);
                    return;
                }
                else if (packages.Count == 1)
                {
                    packageElement = packages[0];
                    package = packageElement.package;
                }
            }

            if (package != null)
            {
				string dirName = Path.GetFileNameWithoutExtension(schemaPath);

                SuperSchema schema;
                if (schemasByPackage.TryGetValue(package.name, out schema))
                {
					// Schemas are keyed by package name but cached by folder name, so two folders
					// declaring one package under different names would break the cache mapping.
					if(schema.Name != dirName)
					{
						Problems.Add("Schema name does not match between multiple package groups for " + schema.PackageName + " -> " + dirName + " vs " + schema.Name);
					}

					// we add to the existing package
					if(packageElement != null)
					{
						// The repeated package element is dropped so the merged schema, and thus
						// its cache, keeps a single package definition.
						localElements.Remove(packageElement);
					}
                }
                else
                {
                    schema = new SuperSchema(this, package, schemaPath);
                    if (string.IsNullOrEmpty(package.dataDir))
                    {
                        // Without an explicit dataDir the data folder defaults to a sibling "data"
                        // folder, e.g. schemas/items gives schemas/../data/items.
                        schema.DefaultDataDir = Path.Combine(Path.GetDirectoryName(schemaPath), "../data/" + dirName);
                    }
                    else
                    {
                        schema.DefaultDataDir = Path.Combine(Path.GetDirectoryName(schemaPath), package.dataDir);
                    }
                    schemasByPackage.Add(package.name, schema);
                }

                schema.elements.AddRange(localElements);
            }

            // calc dependencies relative to the schema it came from (i.e canonical paths)
            string dir = File.Exists(schemaPath) ? new FileInfo(schemaPath).DirectoryName : new DirectoryInfo(schemaPath).FullName;
            foreach (string dependency in dependencies)
            {
                string depPath = Path.GetFullPath(Path.Combine(dir, dependency));
                Console.WriteLine("Dependency: " + dependency + " -> " + depPath);
                // Parse records full paths, so a dependency reached from several schemas, or in a
                // cycle, is parsed only once.
                Parse(depPath);
            }
        }

        private void LoadContent()
        {
            List<SuperSchema> schemas = GetAllSchemas();

            // Every schema builds its own types before any schema links across packages, so
            // external references and database tables find types registered by other schemas.
            schemas.ForEach((SuperSchema s) => s.BuildLocal(Problems));
            schemas.ForEach((SuperSchema s) => s.BuildDatabases(Problems));
            schemas.ForEach((SuperSchema s) => s.BuildExternal(Problems));

			// Caches are written only after a full load, because only then do all schemas hold
			// freshly parsed and merged elements.
			if(ForceFullLoad && !string.IsNullOrEmpty(CacheDir))
			{
				SaveCaches();
			}
        }

		void SaveCaches() 
		{
			List<SuperSchema> schemas = GetAllSchemas();
			foreach(var cachename in schemasToCache)
			{
				var schema = schemas.Find((SuperSchema s) => s.Name == cachename);
				if(schema != null)
				{
					if(!cachesLoaded.Contains(cachename))
					{
						// re-write the updated JSON
						string cacheFile = GetCachedPath(schema.Name);
						if(!string.IsNullOrEmpty(cacheFile))
						{
							if(!Directory.Exists(CacheDir))
							{
								Directory.CreateDirectory(CacheDir);
							}
							
							SaveCombined(cacheFile, schema.elements);
						}
					}
				}
			}
		}



		/// <summary>
		/// Default values are left out of the output, keeping the cache small; reading it back must
		/// rely on the same defaults.
		/// </summary>
		private void SaveCombined( string cacheFile, List<TopLevelElement> elements )
		{
			using( StreamWriter sw = new StreamWriter( cacheFile, false, new UTF8Encoding( false /* no byte order mark */ ) ) )
			{
				using( var writer = new JsonWriter( sw, new JsonWriterSettings { PrintDefaults = false } ) )
				{
					writer.Write( elements );
				}
			}
		}

        public void ResolveTypes(System.Reflection.Assembly assembly = null, bool throwOnError = false)
        {
            // first resolve all the root types
            foreach (var kvp in types)
            {
                var typeElement = kvp.Value;
                var fullClassPath = typeElement.package.name + "." + typeElement.name;
                // The assembly found for the first type is reused for later ones and searched
                // again only when a type is not in it, avoiding a scan of every loaded assembly
                // per type.
                if (assembly == null) assembly = FindAssembly(fullClassPath);
                if (assembly != null)
                {
                    var type = assembly.GetType(fullClassPath, false);
                    if (type == null)
                    {
                        assembly = FindAssembly(fullClassPath);
                        if (assembly != null)
                        {
                            // Throwing here only happens if FindAssembly just found the type, so
                            // it is not expected to fail.
                            type = assembly.GetType(fullClassPath, true);
                        }
                    }
                    typeElement.type = type;
                }
                if (typeElement.type == null && throwOnError)
                {
                    throw new System.MissingMemberException(fullClassPath);
                }
            }

            // now go through all the local types and resolve inner member fields
            foreach (var kvp in types)
            {
                var typeElement = kvp.Value;
                var msgTypeElement = typeElement as MessageElement;
                if (msgTypeElement != null)
                {
                    foreach (var fieldElement in msgTypeElement.GetAllFields())
                    {
                        ResolveFieldType(msgTypeElement, fieldElement, throwOnError);
                    }
                }
            }
        }

        private void ResolveFieldType(MessageElement message, FieldElement field, bool throwOnError)
        {
			if(field.oneOfType)
				return;

            // A field's declaring message may differ from the message being walked, such as fields
            // gathered by GetAllFields, so the declaring class is tried first.
            var msgType = field.Parent.type;
            if (msgType == null)
                msgType = message.type;

            if (msgType == null )
            {
                if( throwOnError )
                    throw new System.MissingMemberException(message.package.name + "." + message.name);
            }
            else
            {
                // A Reference field is stored on the class as an id, e.g. field "owner" maps to
                // member "owner_id"; the plain name is the fallback.
                if (field.type == FieldType.Reference)
                {
                    // append _id at the end...
                    field.field = msgType.GetField(field.name + FieldElement.REFERENCE_SUFFIX);
                }

                // not found yet, look for the field by name.
                if (field.field == null)
                {
                    field.field = msgType.GetField(field.name);
                }

                if (field.field == null && throwOnError)
                {
                    throw new System.MissingMemberException(message.type.FullName, field.name);
                }
            }
        }

        private System.Reflection.Assembly FindAssembly(string fullClassPath)
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetType(fullClassPath, false) != null)
                {
                    return asm;
                }
            }
            return null;
        }

        public TypeElement GetType(string name, string packageName)
        {
            TypeElement type;
            string fullClassPath = packageName + "." + name;
            types.TryGetValue(fullClassPath, out type);
            return type;
        }

        internal void AddType(TypeElement typeElement)
        {
			if(typeElement.schema == null)
			{
				throw new Exception("Missing schema reference in AddType: "+typeElement.name);
			}

            string key;
            // enums embedded in a class are keyed with their parent class name
            if (typeElement is EnumElement && !string.IsNullOrEmpty(((EnumElement)typeElement).parentClassName))
            {
                key = typeElement.package.name + "."+((EnumElement)typeElement).parentClassName+"."+ typeElement.name;
            }
            else
            {
                key = typeElement.package.name + "." + typeElement.name;
            }
            // Keys include the package, so the same type name is allowed in different packages but
            // not twice in one.
            if (types.ContainsKey(key))
            {
                throw new System.Exception("Multiple definition of type named: " + typeElement.name);
            }
            types.Add(key, typeElement);
        }

		public IEnumerable<SuperSchema> RootSchemas
		{
			get 
			{
                return schemasByPackage.Values.Where((schema) => schema.GetRootMessage() != null);
			}
		}
    }
}
