/*
 * Holds the code generator settings read from a JSON file: output and cache paths, libraries, and
 * per-schema options. Field initializers supply the default values.
 */
using System.IO;
using JsonFx.Json;

namespace raksha {
    public class RakshaConfig {
        public string hyperSchemaName;
        public RakshaSchemaConfig[] schemas;

        public static RakshaConfig Load(string path) {
            RakshaConfig config = JsonReader.Deserialize<RakshaConfig> (File.ReadAllText (path));
            // baseDir is set after deserializing to the absolute directory of the config file, and
            // JsonIgnore keeps it from being read from the file.
            config.baseDir = Path.GetDirectoryName (Path.GetFullPath(path));
            return config;
        }

        [JsonIgnore]
        public string baseDir = "./";
        public string cacheDir = "superschema_cache";
        public string csPath = "codegen/csharp";
        public string csDll = null;
        public string protoPath = "codegen/proto";
        public string scalaPath = "codegen/scala";
        public string scalaResourcesPath = "codegen/resources";
        public string bakingPath = "baked";
        public string libs = "raksha";
    }

    public class RakshaSchemaConfig
    {
        public string schemaPath;
        public string dataPath;

        /// <summary>
        /// Derived from schemaPath, e.g. "schemas/game.proto" gives "game".
        /// </summary>
        public string name { get { return Path.GetFileNameWithoutExtension (schemaPath); } }

        public bool genScala = true;
        public bool genCS = true;
        public bool editable = false;
    }
}
