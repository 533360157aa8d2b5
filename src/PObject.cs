/*
 * Property-list values in Apple's XML plist format: the bodies that the portal client sends and
 * reads. FromStream reads a document, ToXml writes one, and Clone copies a value deeply.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;

namespace Xamarin.MacDev {
	public enum PObjectType {
		Dictionary,
		Array,
		String,
		Number,
		Boolean,
		Data,
		Date
	}

	/// <summary>
	/// A property-list value. Each kind maps to one element of Apple's plist format: dict, array,
	/// string, integer, true or false, data (base64) and date (UTC, ISO 8601).
	/// </summary>
	public abstract class PObject {
		public abstract PObjectType Type { get; }

		/// <summary>
		/// Reads the value inside the document's plist element. The DOCTYPE is skipped, not
		/// fetched, and an element that is not a plist value throws FormatException.
		/// </summary>
		public static PObject FromStream (Stream stream)
		{
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };

			using (var reader = XmlReader.Create (stream, settings))
				return Read (XDocument.Load (reader, LoadOptions.PreserveWhitespace).Root.Elements ().Single ());
		}

		public string ToXml ()
		{
			var doctype = new XDocumentType ("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
			var document = new XDocument (doctype, new XElement ("plist", new XAttribute ("version", "1.0"), Write (this)));

			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + document;
		}

		public PObject Clone ()
		{
			return Read (Write (this));
		}

		static PObject Read (XElement element)
		{
			switch (element.Name.LocalName) {
			case "dict":
				var dictionary = new PDictionary ();
				var items = element.Elements ().ToList ();

				for (int i = 0; i + 1 < items.Count; i += 2)
					dictionary.Add (items[i].Value, Read (items[i + 1]));

				return dictionary;
			case "array":
				var array = new PArray ();

				foreach (var item in element.Elements ())
					array.Add (Read (item));

				return array;
			case "string":  return new PString (element.Value);
			case "integer": return new PNumber (int.Parse (element.Value, CultureInfo.InvariantCulture));
			case "true":    return new PBoolean (true);
			case "false":   return new PBoolean (false);
			case "data":    return new PData (Convert.FromBase64String (element.Value));
			case "date":    return new PDate (XmlConvert.ToDateTime (element.Value.Trim (), XmlDateTimeSerializationMode.Utc));
			default:        throw new FormatException ("Unsupported property list element <" + element.Name + ">.");
			}
		}

		static XElement Write (PObject value)
		{
			switch (value) {
			case PDictionary dictionary:
				return new XElement ("dict", dictionary.SelectMany (item => new [] { new XElement ("key", item.Key), Write (item.Value) }));
			case PArray array:
				return new XElement ("array", array.Select (Write));
			case PString text:
				return new XElement ("string", text.Value);
			case PNumber number:
				return new XElement ("integer", number.Value);
			case PBoolean boolean:
				return new XElement (boolean.Value ? "true" : "false");
			case PData data:
				return new XElement ("data", Convert.ToBase64String (data.Value));
			default:
				return new XElement ("date", ((PDate) value).Value.ToUniversalTime ().ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>
	/// Keys keep the order in which they were added; setting a key that exists replaces its value.
	/// </summary>
	public sealed class PDictionary : PObject, IEnumerable<KeyValuePair<string, PObject>> {
		readonly Dictionary<string, PObject> items = new Dictionary<string, PObject> ();

		public override PObjectType Type => PObjectType.Dictionary;

		public PObject this[string key] {
			get { return items[key]; }
			set { items[key] = value; }
		}

		public void Add (string key, PObject value)
		{
			items.Add (key, value);
		}

		/// <summary>
		/// False when the key is missing or its value is not a T.
		/// </summary>
		public bool TryGetValue<T> (string key, out T value) where T : PObject
		{
			value = items.TryGetValue (key, out PObject item) ? item as T : null;

			return value != null;
		}

		public IEnumerator<KeyValuePair<string, PObject>> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public sealed class PArray : PObject, IEnumerable<PObject> {
		readonly List<PObject> items = new List<PObject> ();

		public override PObjectType Type => PObjectType.Array;

		public void Add (PObject value)
		{
			items.Add (value);
		}

		public IEnumerator<PObject> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public sealed class PString : PObject {
		public PString (string value) { Value = value; }
		public string Value { get; }
		public override PObjectType Type => PObjectType.String;
	}

	public sealed class PNumber : PObject {
		public PNumber (int value) { Value = value; }
		public int Value { get; }
		public override PObjectType Type => PObjectType.Number;
	}

	public sealed class PBoolean : PObject {
		public PBoolean (bool value) { Value = value; }
		public bool Value { get; }
		public override PObjectType Type => PObjectType.Boolean;
	}

	public sealed class PData : PObject {
		public PData (byte[] value) { Value = value; }
		public byte[] Value { get; }
		public override PObjectType Type => PObjectType.Data;
	}

	public sealed class PDate : PObject {
		public PDate (DateTime value) { Value = value; }
		public DateTime Value { get; }
		public override PObjectType Type => PObjectType.Date;
	}
}
