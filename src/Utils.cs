using System;
using System.Text.RegularExpressions;

namespace raksha
{
	public static class Utils
	{
		public static string LowerInitial(this string name) {
			return char.ToLowerInvariant(name[0]) + name.Substring(1);
		}
		public static string UpperInitial(this string name) {
			return char.ToUpperInvariant(name[0]) + name.Substring(1);
		}

		public static string ToPlural(string name) {
			// Simple English rules only: "Category" becomes "Categories", and names already ending
			// in 's' are kept unchanged.
			if (name.EndsWith("y")) return name.Substring(0, name.Length-1) + "ies";
			else if (name.EndsWith("s")) return name;
			else return name + "s";
		}

		public static string ToSingular(this string name) {
			if (name.EndsWith("ies")) return name.Substring(0, name.Length-3) + "y";
			else if (name.EndsWith("s")) return name.Substring(0, name.Length-1);
			else return name;
		}

		public static string StripComments(string text)
		{
			// Both kinds are removed in one pass from left to right, so whichever opens first wins.
			// A "//" comment runs to the line break, or to the end of the text on the last line.
			text = Regex.Replace(text, "//.*?(\\r|\\n|$)|/\\*.*?\\*/", m => m.Value.StartsWith("//") ? "\n" : "", RegexOptions.Singleline);
			return text.Trim();
		}

		/// <summary>
		/// A null source or null item leaves the array unchanged. Otherwise the array is
		/// reallocated with one more slot.
		/// </summary>
		public static void AddToArray<T>(ref T[] source, T toAdd) {
			if (source == null) {
				return;
			}
			if (toAdd == null) {
				return;
			}

			var sourceLength = source.Length;
			Array.Resize<T>(ref source, sourceLength + 1);
			source[sourceLength] = toAdd;
		}
	}
}
