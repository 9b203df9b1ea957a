using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml;
using System.IO;

sealed class PlistReader {

	/// <summary>
	/// DTDs are ignored and no external resolver is set, so DOCTYPE references in plist files are
	/// never fetched.
	/// </summary>
	internal static Dictionary<string,Object> LoadPlist(string filePath) {
		// Load the xml doc, without resolving its document type definition
		XmlReaderSettings readerSettings = new XmlReaderSettings();
		readerSettings.DtdProcessing = DtdProcessing.Ignore;
		readerSettings.XmlResolver = null;
		XDocument xml;
		using (XmlReader reader = XmlReader.Create(filePath, readerSettings)) {
			xml = XDocument.Load(reader);
		}

		try {
			// The first value is the root dict item, it goes through the children
			// one by one and calls ParsePlistNode() on each element as it finds them
			Dictionary<string, Object> dict = ParsePlistNode(new Dictionary<string, Object>(), xml.Root.Element("dict").Elements()) as Dictionary<string, Object>;

			// Return the instance of the dictionary object
			return dict;
		}
		catch (Exception) {
			// not normal but it is still returned
			return new Dictionary<string, Object>();
		}
	}

	/// <summary>
	/// Fills dict in place and returns it; dict must be a Dictionary&lt;string, Object&gt; for a
	/// &lt;dict&gt; body or a List&lt;Object&gt; for an &lt;array&gt; body.
	/// </summary>
	internal static Object ParsePlistNode(Object dict, IEnumerable<XElement> values) {
		string currentKeyName = string.Empty;

		// Iterate through the values passed into the method
		foreach (XElement value in values) {
			// If the value is not a key element, it should be stored somewhere
			if (value.Name != "key") {
				// The cast throws if the previous node is a comment or text; that exception is
				// caught by LoadPlist, which then returns an empty dictionary.
				XElement prev = (XElement)value.PreviousNode;

				// if the value is null or the value is not a key, the key will be empty. however,
				// this is used in the key roots, so that these elements can be added to the dictionaries and arrays
				if (prev != null && prev.Name == "key") {
					currentKeyName = prev.Value.ToString();
				}
				else {
					currentKeyName = string.Empty;
				}

				// The current key is used to determine what we need to convert the value to
				// and how we deal with storing the value
				string currentKey = value.Name.ToString();

				// this is the end result of what will be addeed to the dict/array
				Object newValue = null;

				// do some logic on each case
				// some values need some conversions
				switch (currentKey) {
					case "string":
						newValue = value.Value;
						break;
					case "integer":
						// Integers are read as long, so callers must cast from Int64, not Int32.
						newValue = long.Parse(value.Value);
						break;
					case "true":
						newValue = true;
						break;
					case "false":
						newValue = false;
						break;
					case "date":
						newValue = DateTime.Parse(value.Value);
						break;
					case "data":
						// Data is kept as its raw Base64 text and is not decoded.
						newValue = value.Value;
						break;
					case "array":
						// create a list and start parsing it through the ParsePlistNode function (Array Root)
						newValue = ParsePlistNode(new List<Object>(), value.Elements());
						break;
					case "dict":
						// create a dictionary and pass it back through the ParsePlistNode function (Dictionary Root)
						newValue = ParsePlistNode(new Dictionary<string, Object>(), value.Elements());

						break;
				}
				// after we have determined what value to put where, we need to check if we need to 
				// add this value to an dictionary or a list

				if (dict is Dictionary<string, Object>) {
					// if the element is a dictionary, keys are used to store the value
					Dictionary<string, Object> typedDict = dict as Dictionary<string, Object>;
					// A value with no key before it is stored under the empty key, and a repeated
					// key overwrites the earlier value.
					typedDict[currentKeyName] = newValue;
				}
				else if (dict is List<Object>) {
					// if the element is a list, it is added straight to the list
					List<Object> typedList = dict as List<Object>;
					typedList.Add(newValue);
				}
			}
		}
		return dict;
	}
}
