/*
 * Maps Key to UniqueString and can be built from a flat JSON object or written back as one.
 * Entries are sorted by key on output, so equal contents give equal text. As Dictionary content,
 * its expression value, Excel value and comparisons all use that JSON text. Insert only adds
 * missing keys, Replace only changes existing ones, and Set adds, overwrites or, given null,
 * removes.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Encodings.Web;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    internal class DrillDownDictionary : IEnumerable<KeyValuePair<Key, UniqueString>>, IContent
	{
		#region Member

		private readonly Dictionary<Key, UniqueString> dict;

		#endregion Member

		#region Properties

		public int Count => dict.Count;

		public UniqueString? this[string key] => this[Key.New(key)];

		/// <summary>
		/// A missing key gives null rather than throwing.
		/// </summary>
		public UniqueString? this[Key key] => dict.TryGetValue(key, out UniqueString? value) ? value : null;

		public IEnumerable<Key> Keys => dict.Keys;

		#region IContent

		public ContentType ContentType => ContentType.Dictionary;

		/// <summary>
		/// An empty dictionary counts as null content.
		/// </summary>
		public bool IsNull => dict.Count == 0;

		public object ExpressionValue => ToString();

		#endregion IContent

		#endregion Properties

		#region Constructor

		internal DrillDownDictionary()
		{
			dict = [];
		}

		internal DrillDownDictionary(DrillDownDictionary other)
		{
			dict = new Dictionary<Key, UniqueString>(other.dict);
		}

		/// <summary>
		/// Each property value is stored as its JsonElement text. Insert skips empty values, and
		/// for a repeated property name the first one wins.
		/// </summary>
		internal DrillDownDictionary(string json)
		{
			dict = [];
			if (!string.IsNullOrEmpty(json))
			{
				using JsonDocument document = JsonDocument.Parse(json);
				foreach (JsonProperty child in document.RootElement.EnumerateObject())
				{
					Insert(child.Name, child.Value.ToString());
				}
			}
		}

		#endregion Constructor

		#region Methods

		#region Insert and Remove

		internal bool ContainsKey(string key) => dict.ContainsKey(Key.New(key));

		internal bool ContainsKey(Key key) => dict.ContainsKey(key);


		/// <summary>
		/// Unlike Replace(Key, UniqueString?), an empty string here removes nothing and returns
		/// false.
		/// </summary>
		internal bool Replace(string key, string value) => !string.IsNullOrEmpty(value) && Replace(Key.New(key), UniqueString.New(value));

		internal bool Replace(Key key, string value) => Replace(key, UniqueString.New(value));

		internal bool Replace(Key key, UniqueString? value)
		{
			if (key is null)
				return false;
			if (value is null)
				return Remove(key);
			// Returns true only when the key already exists with a different value; missing keys
			// are not added.
			if (dict.TryGetValue(key, out UniqueString? oldValue) && oldValue != value)
			{
				dict[key] = value;
				return true;
			}
			return false;
		}

		internal bool Insert(string key, string value) => !string.IsNullOrEmpty(value) && Insert(Key.New(key), UniqueString.New(value));

		internal bool Insert(Key key, string value) => Insert(key, UniqueString.New(value));

		/// <summary>
		/// An existing key keeps its value, and the call then returns false.
		/// </summary>
		internal bool Insert(Key key, UniqueString? value) => value is not null && dict.TryAdd(key, value!);


		internal void Set(string key, string value) => Set(Key.New(key), UniqueString.New(value));

		internal void Set(Key key, string value) => Set(key, UniqueString.New(value));

		internal void Set(Key key, UniqueString? value)
		{
			if (value is null)
				dict.Remove(key);
			else
				dict[key] = value;
		}


		internal bool Remove(string key) => Remove(Key.New(key));

		internal bool Remove(Key key) => key is null ? false : dict.Remove(key);

		#endregion Insert and Remove

		#region Operations

		/// <summary>
		/// Adds or overwrites every entry from other; keys found only in this dictionary stay.
		/// </summary>
		internal void Patch(DrillDownDictionary other)
		{
			foreach (var item in other.dict)
			{
				if (item.Value is not null)
					dict[item.Key] = item.Value;
			}
		}

		/// <summary>
		/// Keeps only entries that other has with an equal value. Keys are collected first because
		/// the dictionary cannot change while it is being enumerated.
		/// </summary>
		internal void UnionWith(DrillDownDictionary other)
		{
			var keysToDelete = new List<Key>(dict.Keys.Count);
			foreach (KeyValuePair<Key, UniqueString> item in dict)
			{
				if (other.dict.TryGetValue(item.Key, out UniqueString? value))
				{
					if (!value.Equals(item.Value))
						keysToDelete.Add(item.Key);
				}
				else
					keysToDelete.Add(item.Key);
			}

			foreach (Key key in keysToDelete)
				_ = dict.Remove(key);
		}

		/// <summary>
		/// Same as UnionWith(other), and also adds each removed key to keysToDelete.
		/// </summary>
		internal void UnionWith(DrillDownDictionary other, HashSet<Key> keysToDelete)
		{
			var keys = new List<Key>(dict.Keys.Count);
			foreach (KeyValuePair<Key, UniqueString> item in dict)
			{
				if (other.dict.TryGetValue(item.Key, out UniqueString? value))
				{
					if (!value.Equals(item.Value))
						keys.Add(item.Key);
				}
				else
					keys.Add(item.Key);
			}

			foreach (Key key in keys)
			{
				_ = dict.Remove(key);
				_ = keysToDelete.Add(key);
			}
		}

		#endregion Operations

		#region IContent

		public override string ToString()
		{
			// Entries are copied and sorted by Key.CompareTo, so the text does not depend on
			// insertion order.
			Span<KeyValuePair<Key, UniqueString>> array = new KeyValuePair<Key, UniqueString>[dict.Count];
			int index = 0;
			foreach (var item in dict)
				array[index++] = item;
			SpanSort.Sort(array, (a,b) => a.Key.CompareTo(b.Key));

			using MemoryStream stream = new MemoryStream();
			using StreamReader sr = new StreamReader(stream);
			using Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions() { Encoder = null, Indented = false, SkipValidation = true });
			writer.WriteStartObject();
			foreach (KeyValuePair<Key, UniqueString> item in array)
				writer.WriteString(item.Key.ToString(), item.Value.ToString());
			writer.WriteEndObject();
			// Flushes before rewinding; otherwise buffered bytes would be missing from the text
			// read back.
			writer.Flush();
			stream.Position = 0;
			return sr.ReadToEnd();
		}

		public string ToString(string? format, IFormatProvider? formatProvider) => ToString();

		public double? ToDouble() => null;

		public object ExcelValue() => ToString();

		#endregion IContent

		#endregion Methods

		#region IEnumerable

		public IEnumerator<KeyValuePair<Key, UniqueString>> GetEnumerator() => dict.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Compares the JSON text of both objects.
		/// </summary>
		public int CompareTo(object? obj) => ToString().CompareTo(obj!.ToString());

		#endregion IEnumerable
	}
}
