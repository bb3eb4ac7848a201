/*
 * Stand-in for the platform's content model (EPiServer.Core): the content interfaces, ContentData
 * with its property collection and its deep copy, blocks, the base every stored item derives from
 * (ContentItemBase), version states, rich text and the exceptions the loaders throw. Loaded items
 * are copies, so changing one never changes what the store holds.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using EPiServer.DataAnnotations;
using EPiServer.Security;

namespace EPiServer.Core
{
    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface ILocale
    {
        CultureInfo Language { get; set; }
    }

    /// <summary>Content with language branches; content that is only ILocale lives in one language.</summary>
    public interface ILocalizable : ILocale
    {
        IEnumerable<CultureInfo> ExistingLanguages { get; set; }
        CultureInfo MasterLanguage { get; set; }
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        bool IsPendingPublish { get; }
        DateTime? StartPublish { get; set; }
        DateTime? StopPublish { get; set; }
    }

    public interface IChangeTrackable
    {
        DateTime Created { get; set; }
        string CreatedBy { get; set; }
        DateTime Changed { get; set; }
        string ChangedBy { get; set; }
        DateTime Saved { get; set; }
    }

    public interface IRoutable
    {
        string RouteSegment { get; set; }
    }

    public enum VersionStatus
    {
        NotCreated = 0,
        Rejected = 1,
        CheckedOut = 2,
        CheckedIn = 3,
        Published = 4,
        PreviouslyPublished = 5,
        DelayedPublish = 6,
        AwaitingApproval = 7,
    }

    /// <summary>
    /// One property of a content item, read and written through the item's typed property of that
    /// name. Language-specific when the property carries [CultureSpecific].
    /// </summary>
    public class PropertyData
    {
        private readonly object _owner;
        private readonly PropertyInfo _property;

        public PropertyData(object owner, PropertyInfo property)
        {
            _owner = owner;
            _property = property;
        }

        public string Name => _property.Name;

        public Type PropertyValueType => _property.PropertyType;

        public bool IsLanguageSpecific =>
            Attribute.GetCustomAttributes(_property, typeof(CultureSpecificAttribute), true).OfType<CultureSpecificAttribute>().Any(a => a.IsCultureSpecific);

        public object? Value
        {
            get => _property.GetValue(_owner);
            set => _property.SetValue(_owner, value);
        }

        public bool IsNull => Value is null || (Value is string text && text.Length == 0);
    }

    /// <summary>The properties of a content item's type, by name (ignoring case); a missing name gives null.</summary>
    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        public PropertyDataCollection(IEnumerable<PropertyData> properties) => _properties = properties.ToList();

        public PropertyData? this[string name] =>
            _properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Count => _properties.Count;

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Base of content and blocks. Its content properties are the public read-write properties
    /// declared by the model classes (below the platform's infrastructure base).
    /// </summary>
    public abstract partial class ContentData : IContentData
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> ContentProperties = new();

        [JsonIgnore]
        public PropertyDataCollection Property =>
            new(ContentPropertiesOf(GetType()).Select(p => new PropertyData(this, p)));

        /// <summary>Fills a new item with its type's defaults; model classes override it.</summary>
        public virtual void SetDefaultValues(EPiServer.DataAbstraction.ContentType contentType)
        {
        }

        internal static PropertyInfo[] ContentPropertiesOf(Type type) => ContentProperties.GetOrAdd(type, static t =>
            t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && p.DeclaringType != typeof(ContentItemBase) && p.DeclaringType != typeof(ContentData)
                    && p.GetSetMethod() is not null)
                .ToArray());

        /// <summary>A deep copy: blocks and lists are copied too, so the copy shares nothing mutable.</summary>
        protected object CloneData()
        {
            var clone = MemberwiseClone();
            for (var type = GetType(); type is not null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(clone, CopyValue(field.GetValue(this)));
                }
            }

            return clone;
        }

        private static object? CopyValue(object? value)
        {
            switch (value)
            {
                case ContentData data:
                    return data.CloneData();
                case ContentReference reference:
                    return reference.CreateWritableClone();
                case Array array:
                    return array.Clone();
                case IList list when value.GetType().GetConstructor(Type.EmptyTypes) is not null:
                    var copy = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var item in list)
                    {
                        copy.Add(CopyValue(item));
                    }

                    return copy;
                default:
                    return value;
            }
        }
    }

    /// <summary>A composite property value.</summary>
    public abstract class BlockData : ContentData
    {
        public virtual BlockData CreateWritableClone() => (BlockData)CloneData();
    }

    /// <summary>
    /// What every stored item carries: identity, place in the tree, language, version state,
    /// change tracking, route segment and its access list. Catalog content, campaigns and
    /// promotions all derive from it.
    /// </summary>
    public abstract partial class ContentItemBase : ContentData, IContent, ILocale, IVersionable, IChangeTrackable, IRoutable, ISecurable
    {
        private ISecurityDescriptor? _securityDescriptor;

        public string Name { get; set; } = string.Empty;
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public bool IsDeleted { get; set; }
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo MasterLanguage { get; set; } = CultureInfo.InvariantCulture;
        public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = new List<CultureInfo>();
        public VersionStatus Status { get; set; }
        public bool IsPendingPublish => Status is not (VersionStatus.Published or VersionStatus.PreviouslyPublished);
        public DateTime? StartPublish { get; set; }
        public DateTime? StopPublish { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime Changed { get; set; }
        public string ChangedBy { get; set; } = string.Empty;
        public DateTime Saved { get; set; }
        public string RouteSegment { get; set; } = string.Empty;

        /// <summary>The version this copy was loaded from (0 for a new item).</summary>
        internal int SourceWorkId { get; set; }

        public ISecurityDescriptor GetSecurityDescriptor() => _securityDescriptor!;

        internal void SetSecurityDescriptor(ISecurityDescriptor descriptor) => _securityDescriptor = descriptor;

        /// <summary>Called on every copy the store hands out or a factory builds, once it is placed in the tree.</summary>
        protected internal virtual void OnPlaced(ContentStore store)
        {
        }

        /// <summary>Called before the store keeps a saved copy; may complete or refuse it.</summary>
        protected internal virtual void OnSaving(ContentStore store)
        {
        }

        protected internal ContentItemBase CloneItem()
        {
            var clone = (ContentItemBase)CloneData();
            clone._securityDescriptor = _securityDescriptor;
            return clone;
        }
    }

    /// <summary>A plain container in the tree: the site root, the catalog root, the campaign root.</summary>
    public class ContentFolder : ContentItemBase
    {
    }

    /// <summary>Rich text.</summary>
    public class XhtmlString
    {
        private readonly string _html;

        public XhtmlString() : this(string.Empty)
        {
        }

        public XhtmlString(string html) => _html = html ?? string.Empty;

        public bool IsEmpty => _html.Length == 0;

        public string ToHtmlString() => _html;

        public override string ToString() => _html;
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink)
            : base($"Content with id {contentLink} was not found.") => ContentLink = contentLink;

        public ContentReference ContentLink { get; }
    }

    /// <summary>The current content language; the site's master language outside a request.</summary>
    public interface IContentLanguageAccessor
    {
        CultureInfo Language { get; set; }
    }

    public class ContentLanguageAccessor : IContentLanguageAccessor
    {
        public CultureInfo Language { get; set; } = CultureInfo.GetCultureInfo("en");
    }

    public static class ContentTypeExtensions
    {
        /// <summary>The model type an item was made from (there are no runtime proxies here).</summary>
        public static Type GetOriginalType(this object content) => content.GetType();
    }
}
