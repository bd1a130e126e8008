/*
 * Base for named schema types whose C# Type is bound lazily. The first read of type, when unset
 * and a schema container exists, asks the container to resolve all types once; later reads return
 * whatever was stored.
 */
using System;
using System.ComponentModel;
using JsonFx.Json;

namespace raksha
{
	public abstract class TypeElement: SchemaElement
	{
		public string name;
		private Type _type = null;
		private bool triedToResolveType = false;

		[JsonIgnore]
		public PackageElement package; //nullable

		[JsonIgnore]
		public virtual string protobufName { //nullable
			get {
				return this.name;
			}
		}

		[JsonIgnore]
		public Type type {// nullable
			get {
				if (_type == null && !triedToResolveType && this.schema != null && this.schema.Container != null) {
					triedToResolveType = true;
					schema.Container.ResolveTypes(null, false);
				}
				
				return _type;
			}
			set {
				_type = value;
			}
		}
		
		/** strong <=> SuperSchema */
		[JsonIgnore]
		public SuperSchema schema {
			get;
			set;
		}
	}
}
