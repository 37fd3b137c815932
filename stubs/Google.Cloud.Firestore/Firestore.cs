// Stand-in for Google.Cloud.Firestore: the members the app calls, storing each document as a JSON
// file on this machine instead of in Cloud Firestore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FirestoreDataAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FirestorePropertyAttribute : Attribute
    {
        public FirestorePropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>
    /// Sentinels that a write replaces with a value of its own.
    /// </summary>
    public sealed class FieldValue
    {
        private FieldValue() { }
        public static FieldValue ServerTimestamp { get; } = new FieldValue();
    }

    public sealed class FirestoreDbBuilder
    {
        public string? ProjectId { get; set; }
        public GoogleCredential? Credential { get; set; }

        public FirestoreDb Build()
        {
            if (string.IsNullOrEmpty(ProjectId)) throw new InvalidOperationException("ProjectId is required.");
            // ProjectId only picks a folder under local application data, and Credential is never
            // read, whereas the library's Build uses the credential to connect to Cloud Firestore.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FirestoreStandIn", ProjectId);
            return new FirestoreDb(root);
        }
    }

    public sealed class FirestoreDb
    {
        internal FirestoreDb(string root) { Root = root; }
        internal string Root { get; }
        internal static readonly object StoreLock = new object();

        public CollectionReference Collection(string path) => new CollectionReference(this, path);
    }

    public class Query
    {
        private readonly List<(string Field, JToken Value)> _filters;
        private readonly List<string> _orderBy;

        private readonly CollectionReference? _collection;

        internal Query(CollectionReference? collection, List<(string, JToken)> filters, List<string> orderBy)
        {
            _collection = collection;
            _filters = filters;
            _orderBy = orderBy;
        }

        // A collection is the query over all of its documents.
        internal CollectionReference Collection => _collection ?? (CollectionReference)this;

        public Query WhereEqualTo(string fieldPath, object? value) =>
            new Query(Collection, new List<(string, JToken)>(_filters) { (fieldPath, Serializer.ToToken(value)) }, _orderBy);

        public Query OrderBy(string fieldPath) =>
            new Query(Collection, _filters, new List<string>(_orderBy) { fieldPath });

        public Task<QuerySnapshot> GetSnapshotAsync()
        {
            var docs = new List<DocumentSnapshot>();
            lock (FirestoreDb.StoreLock)
            {
                if (Directory.Exists(Collection.FolderPath))
                {
                    foreach (string file in Directory.GetFiles(Collection.FolderPath, "*.json"))
                    {
                        var data = Serializer.Read(file);
                        // Filter fields are looked up as top-level keys only, and a missing field
                        // counts as equal to null here; Firestore reads dotted names as nested
                        // paths, and an equality filter on null never matches a document that
                        // lacks the field.
                        if (_filters.All(f => JToken.DeepEquals(data[f.Field] ?? JValue.CreateNull(), f.Value)))
                        {
                            docs.Add(new DocumentSnapshot(Collection.Document(Path.GetFileNameWithoutExtension(file)), data));
                        }
                    }
                }
            }

            // Documents with equal keys keep the id order Firestore uses as its last tie-breaker.
            IOrderedEnumerable<DocumentSnapshot> ordered = docs.OrderBy(d => d.Reference.Id, StringComparer.Ordinal);
            for (int i = _orderBy.Count - 1; i >= 0; i--)
            {
                string field = _orderBy[i];
                // Documents that lack an ordered field are kept here and sorted first, whereas
                // Firestore leaves such documents out of an ordered query.
                ordered = ordered.OrderBy(d => d.Data![field], TokenComparer.Instance);
            }
            return Task.FromResult(new QuerySnapshot(ordered.ToList()));
        }
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(FirestoreDb db, string path) : base(null, new List<(string, JToken)>(), new List<string>())
        {
            Database = db;
            Path = path;
        }

        internal FirestoreDb Database { get; }
        public string Path { get; }
        internal string FolderPath => System.IO.Path.Combine(Database.Root, Path);

        /// <summary>
        /// A new document with a random 20-character id, as the real client makes them.
        /// </summary>
        public DocumentReference Document()
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return Document(RandomNumberGenerator.GetString(alphabet, 20));
        }

        public DocumentReference Document(string id) => new DocumentReference(this, id);
    }

    public sealed class DocumentReference
    {
        internal DocumentReference(CollectionReference parent, string id)
        {
            if (string.IsNullOrEmpty(id) || id.Contains('/') || id.Contains('\\') || id == "." || id == "..")
                throw new ArgumentException($"Invalid document id: '{id}'", nameof(id));
            Parent = parent;
            Id = id;
        }

        public CollectionReference Parent { get; }
        public string Id { get; }
        private string FilePath => Path.Combine(Parent.FolderPath, Id + ".json");

        public Task<DocumentSnapshot> GetSnapshotAsync()
        {
            lock (FirestoreDb.StoreLock)
            {
                JObject? data = File.Exists(FilePath) ? Serializer.Read(FilePath) : null;
                return Task.FromResult(new DocumentSnapshot(this, data));
            }
        }

        public Task SetAsync(object documentData)
        {
            if (Serializer.ToToken(documentData) is not JObject data)
                throw new ArgumentException("A document must be an object.", nameof(documentData));
            lock (FirestoreDb.StoreLock)
            {
                Write(data);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Changes only the given fields, and fails on a missing document as Firestore does.
        /// </summary>
        public Task UpdateAsync(IDictionary<string, object> updates)
        {
            lock (FirestoreDb.StoreLock)
            {
                if (!File.Exists(FilePath))
                    throw new InvalidOperationException($"NOT_FOUND: No document to update: {Parent.Path}/{Id}");
                var data = Serializer.Read(FilePath);
                foreach (var pair in updates)
                {
                    // Each key replaces a top-level field literally, whereas Firestore treats dots
                    // in update keys as nested field paths.
                    data[pair.Key] = Serializer.ToToken(pair.Value);
                }
                Write(data);
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync()
        {
            lock (FirestoreDb.StoreLock)
            {
                File.Delete(FilePath);
            }
            return Task.CompletedTask;
        }

        private void Write(JObject data)
        {
            Directory.CreateDirectory(Parent.FolderPath);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, data.ToString());
            File.Move(temp, FilePath, true);
        }
    }

    public sealed class DocumentSnapshot
    {
        internal DocumentSnapshot(DocumentReference reference, JObject? data)
        {
            Reference = reference;
            Data = data;
        }

        public DocumentReference Reference { get; }
        internal JObject? Data { get; }
        public bool Exists => Data != null;

        public T ConvertTo<T>()
        {
            if (Data == null) throw new InvalidOperationException($"Document {Reference.Parent.Path}/{Reference.Id} does not exist.");
            return (T)Serializer.FromToken(Data, typeof(T))!;
        }
    }

    public sealed class QuerySnapshot
    {
        internal QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents) { Documents = documents; }
        public IReadOnlyList<DocumentSnapshot> Documents { get; }
    }

    /// <summary>
    /// Maps [FirestoreData] classes to JSON by their [FirestoreProperty] names, as the real client
    /// maps them to document fields.
    /// </summary>
    internal static class Serializer
    {
        private static IEnumerable<(PropertyInfo Property, string Name)> Mapped(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (p, p.GetCustomAttribute<FirestorePropertyAttribute>()?.Name))
                .Where(x => x.Name != null)
                .Select(x => (x.p, x.Name!));

        /// <summary>
        /// Strings stay strings: only a model's DateTime property turns one back into a date.
        /// </summary>
        public static JObject Read(string path)
        {
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public static JToken ToToken(object? value)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case FieldValue:
                    // The time comes from this machine's clock when the value is converted, not
                    // from the server at commit time as in Firestore.
                    return new JValue(DateTime.UtcNow);
                case string or DateTime or bool or Enum:
                    // A DateTime of any Kind is stored as it is here, whereas the library rejects
                    // DateTime values that are not UTC.
                    return new JValue(value);
                case IDictionary dictionary:
                    var map = new JObject();
                    foreach (DictionaryEntry entry in dictionary) map[entry.Key.ToString()!] = ToToken(entry.Value);
                    return map;
                case IEnumerable items:
                    return new JArray(items.Cast<object?>().Select(ToToken));
            }

            Type type = value.GetType();
            if (type.GetCustomAttribute<FirestoreDataAttribute>() != null)
            {
                var obj = new JObject();
                foreach (var (property, name) in Mapped(type)) obj[name] = ToToken(property.GetValue(value));
                return obj;
            }
            return JToken.FromObject(value);
        }

        public static object? FromToken(JToken? token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null) return null;

            if (type.GetCustomAttribute<FirestoreDataAttribute>() != null && token is JObject obj)
            {
                object result = Activator.CreateInstance(type)!;
                foreach (var (property, name) in Mapped(type))
                {
                    if (obj.TryGetValue(name, out JToken? field) && field.Type != JTokenType.Null)
                        property.SetValue(result, FromToken(field, property.PropertyType));
                }
                return result;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && token is JArray array)
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type)!;
                foreach (JToken item in array) list.Add(FromToken(item, itemType));
                return list;
            }

            if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(DateTime) && token.Type == JTokenType.String)
                return DateTime.Parse((string)token!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            return token.ToObject(type);
        }
    }

    internal sealed class TokenComparer : IComparer<JToken?>
    {
        public static readonly TokenComparer Instance = new TokenComparer();

        // Missing fields sort first; values of one type compare by value.
        public int Compare(JToken? x, JToken? y)
        {
            bool xNull = x == null || x.Type == JTokenType.Null;
            bool yNull = y == null || y.Type == JTokenType.Null;
            if (xNull || yNull) return xNull == yNull ? 0 : xNull ? -1 : 1;
            if (x is JValue a && y is JValue b) return a.CompareTo(b);
            return string.CompareOrdinal(x!.ToString(), y!.ToString());
        }
    }
}
