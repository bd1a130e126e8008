/*
 * Parses a simplified proto2 text into a flat list of TopLevelElement entries for packages,
 * messages and enums. One parser instance walks the text with a shared index: ReadNextRoot
 * dispatches on the leading keyword, and each parse method matches a regex at the current position
 * and advances index by the match length. option and import lines are skipped. Enums declared
 * inside a message are added to the same top-level list, with the message's name as their parent.
 * Field types that are not known scalars are first recorded as embedded messages, then
 * ResolveReferences turns those naming a parsed enum into enum fields once all the text is read.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace raksha
{
	public class ProtoParser
	{
		public static List<TopLevelElement> Parse(string text)
		{
			var parser = new ProtoParser();
			// Comments are stripped first; ParseCommentStripped skips this step for text already
			// stripped.
			return parser.ParseTxt(Utils.StripComments(text));
		}

		public static List<TopLevelElement> ParseCommentStripped(string text)
		{
			var parser = new ProtoParser();
			return parser.ParseTxt(text);
		}
		
		/// <summary>
		/// Parsing state lives on the instance, so each static entry point builds a fresh parser.
		/// </summary>
		string srcText;
		int index;
		List<TopLevelElement> result;
		/// <summary>
		/// Embedded-typed fields waiting for the enum check in ResolveReferences.
		/// </summary>
		List<FieldElement> fieldsToResolve = new List<FieldElement>();
		/// <summary>
		/// Only one distinct package name is accepted; a second, different one throws.
		/// </summary>
		string packageName;

		List<TopLevelElement> ParseTxt(string srcText) {
			this.srcText = srcText;
			index = 0;
			result = new List<TopLevelElement>();
			while (ReadNextRoot()) {
			}
			ResolveReferences();
			return result;
		}

		bool ReadNextRoot()
		{
			SkipWhiteSpace();
			if (srcText.Length == index) return false;
			string sub = srcText.Substring(index);
			if (sub.StartsWith("package ")) {
				ParsePackageName(sub);
				return true;
			} else if (sub.StartsWith("option ")) {
				SkipLine(sub);
				return true;
			} else if (sub.StartsWith("import ")) {
				SkipLine(sub);
				return true;
			} else if (sub.StartsWith("message ")) {
				ParseMessageGroup(sub);
				return true;
			} else if (sub.StartsWith("enum ")) {
				ParseEnumGroup(sub);
				return true;
			} else {
				Err("Unhandled type: " + sub);
				return false;
			}
		}

		void SkipWhiteSpace()
		{
			while (srcText.Length > index && Char.IsWhiteSpace(srcText[index])) {
				index++;
			}
		}

		void ParsePackageName(string text)
		{
			var m = Regex.Match(text, "package ([\\w.]+)?;");
			if (m == null || !m.Success) Err("Bad message");
			string name = m.Groups[1].ToString();
			if (packageName != null && packageName != name) Err("Does not support multiple packages yet " + packageName + " vs " + name);
			packageName = name;
			result.Add(new TopLevelElement
			           {
			           	package = new PackageElement {
			           		name = name,
			           		SourceProtoText = srcText
			           	}
			           }
			          );
			index += m.Value.Length;
		}

		void SkipLine(string text)
		{
			// Lazily consumes up to and including the first semicolon.
			var m = Regex.Match(text, ".*?;");
			if (!m.Value.StartsWith("option ") && !m.Value.StartsWith("import ")) {
				Console.WriteLine("Skip proto line: " + m.Value);
			}
			index += m.Value.Length;
		}

		void ParseEnumGroup(string text, string parentClassName = null)
		{
			var m = Regex.Match(text, "enum (\\w+)?\\s*{", RegexOptions.Singleline);
			if (m == null || !m.Success) Err("Bad enum");
			index += m.Value.Length;
			var values = new List<EnumValueElement>();

			while (true) {
				SkipWhiteSpace();
				if (srcText.Length == index) {
					break;
				}
				var sub = srcText.Substring(index);
					
				// Matches one value such as "RED = 1;", giving name RED and tag 1.
				var f = Regex.Match(sub, "^(\\w[\\w\\d]*)\\s*=\\s*(\\d+)\\s*;", RegexOptions.Singleline);
				if (f != null && f.Success) {
					values.Add(new EnumValueElement {
					           	name = f.Groups[1].ToString(),
					           	tag = int.Parse(f.Groups[2].ToString())
					           });
					index += f.Value.Length;
				} else if (sub.StartsWith("}")) {
					index++;
					break;
				} else {
					Err("Unhandled enum: " + sub);
				}
			}
			// The first listed value becomes the default, so an enum needs at least one value.
			var arr = values.ToArray();
			result.Add(new TopLevelElement {
			           	enumeration = new EnumElement {
			           		name = m.Groups[1].ToString(),
			           		values = arr,
			           		defaultValue = arr[0].name,
			           		parentClassName = parentClassName
			           	}
			           });
		}

		void ParseMessageGroup(string text)
		{
			var m = Regex.Match(text, "message (\\w+)?\\s*{", RegexOptions.Singleline);
			if (m == null || !m.Success) Err("Bad message");
			string name = m.Groups[1].ToString();
			index += m.Value.Length;
			var fields = new List<FieldElement>();
			
			// Fields are read until the closing brace, which ReadNextField consumes.
			while (ReadNextField(fields, name)) {
			}
			result.Add(new TopLevelElement {
			           	message = new MessageElement {
			           		name = name,
			           		fields = fields.ToArray()
			           	}
			           });
		}
		
		bool ReadNextField(List<FieldElement> fields, string name)
		{
			SkipWhiteSpace();

			if (srcText.Length == index) return false;
			var sub = srcText.Substring(index);
			if (sub.StartsWith("enum ")) {
				// A nested enum is hoisted to the top level with the enclosing message as parent.
				ParseEnumGroup(sub, name);
				return true;
			} else if (sub.StartsWith("repeated ") || sub.StartsWith("required ") || sub.StartsWith("optional ")) {
				fields.Add(ReadField(sub));
				return true;
			} else if (sub.StartsWith("}")) {
				index++;
				return false;
			} else {
				Err("Unhandled message member: " + sub);
				return false;
			}
		}
		
		FieldElement ReadField(string text)
		{
			// E.g. optional string title = 2 [default = "x"]; gives contract optional, type
			// string, name title, tag 2, and the bracket text as options.
			var m = Regex.Match(text, "^(repeated|required|optional)\\s+(\\w+[\\w\\d.]*)\\s+(\\w+[\\w\\d]*)\\s*\\=\\s*([\\d]+)\\s*(\\[(.*?)\\])?\\s*;");
			if (m == null || !m.Success) Err("Failed to parse field " + text);
			index += m.Value.Length;
			
			string table = m.Groups[2].ToString();
			FieldType type = GetFieldType(table);

			string defVal = null;
			if (m.Groups.Count >= 6) {
				string options = m.Groups[6].ToString();
				if (options.Length > 0) {
					var dm = Regex.Match(options, "default\\s*=\\s*(.*?)(;|,|$)");
					if (dm != null && dm.Success) {
						defVal = dm.Groups[1].ToString();
						if (type == FieldType.String && defVal.Length >= 2) {
							// Drops the first and last characters, turning "x" in quotes into x.
							defVal = defVal.Substring(1, defVal.Length - 2);
						}
					}
				}
			}

			string tablePackage = null;
			// A qualified type such as a.b.Unit splits at its last dot into package a.b and table
			// Unit.
			if (type == FieldType.Embedded && table.IndexOf(".") > 0) {
				var dm = Regex.Match(table, "^(.+?)\\.(\\w+[\\w\\d]*)$");
				if (dm != null && dm.Success) {
					table = dm.Groups[2].ToString();
					tablePackage = dm.Groups[1].ToString();
				}
			}

			string contractStr = m.Groups[1].ToString();
			bool repeated = contractStr == "repeated";
			bool required = contractStr == "required";
			
			var fe = new FieldElement {
				name = m.Groups[3].ToString(),
				type = type,
				tag = int.Parse(m.Groups[4].ToString()),
				table = type == FieldType.Embedded ? table : null,
				tablePackage = tablePackage,
				defaultValue = defVal,
				contract = repeated ? FieldContract.Repeated : required ? FieldContract.Required : FieldContract.Optional
			};

			if (type == FieldType.Embedded) {
				// Queued so ResolveReferences can turn it into an enum field once all enums are
				// known.
				fieldsToResolve.Add(fe);
			}
			
			return fe;
		}

		FieldType GetFieldType(string str)
		{
			switch (str) {
				case "double":
					return FieldType.Double;
				case "float":
					return FieldType.Float;
				case "int32":
					return FieldType.Int32;
				case "sint32":
					return FieldType.Sint32;
				case "int64":
					return FieldType.Int64;
				case "sint64":
					return FieldType.Sint64;
				case "uint32":
					return FieldType.Uint32;
				case "uint64":
					return FieldType.Uint64;
				case "bool":
					return FieldType.Boolean;
				case "string":
					return FieldType.String;
				case "bytes":
					return FieldType.Bytes;
				
				case "fixed32":
				case "fixed64":
				case "sfixed32":
				case "sfixed64":
					// Fixed-width integer types are rejected outright; any other unknown name is
					// treated as a message.
					throw new Exception("Not supported field type " + str);
				
				default:
					return FieldType.Embedded;
			}
		}

		/// <summary>
		/// A field typed by the name of an enum parsed from the same text is an enum field, not an
		/// embedded message; a qualifier must then be the enum's parent message.
		/// </summary>
		void ResolveReferences()
		{
			foreach (var fe in fieldsToResolve) {
				if (result.Exists(e => e.enumeration != null && e.enumeration.name == fe.table
				                  && (fe.tablePackage == null || fe.tablePackage == e.enumeration.parentClassName))) {
					fe.type = FieldType.Enumeration;
				}
			}
		}

		void Err(string msg) {
			// The message is cut to 128 characters, since callers often pass the rest of the
			// source text.
			throw new Exception(msg.Length > 128 ? msg.Substring(0, 128) : msg);
		}
	}
}
