/*
 * Stand-in for the platform's content types (EPiServer.DataAbstraction, EPiServer.DataAnnotations,
 * EPiServer.Construction): the attributes that mark model classes, content types made from those
 * classes, and the factory that builds a new, unsaved item of a type under a parent.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;

namespace EPiServer.DataAnnotations
{
    /// <summary>Marks a model class as a content type.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ContentTypeAttribute : Attribute
    {
        public string? GUID { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public string? GroupName { get; set; }
        public int Order { get; set; }
        public bool AvailableInEditMode { get; set; } = true;
    }

    /// <summary>A property whose value differs per language.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CultureSpecificAttribute : Attribute
    {
        public CultureSpecificAttribute(bool isCultureSpecific = true) => IsCultureSpecific = isCultureSpecific;

        public bool IsCultureSpecific { get; }
    }

    /// <summary>A property that is not a content property and is never validated.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }
}

namespace EPiServer.DataAbstraction
{
    public partial class ContentType
    {
        public int ID { get; set; }
        public Guid GUID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? FullName { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public string? GroupName { get; set; }
        public int SortOrder { get; set; }
        public bool IsAvailable { get; set; } = true;
        public string LocalizedName => DisplayName ?? Name;

        [JsonIgnore]
        public Type ModelType { get; set; } = typeof(object);
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();
        ContentType? Load(string name);
        ContentType? Load(int id);
        ContentType? Load(Type modelType);
    }

    /// <summary>
    /// Content types made from model classes marked [ContentType]: the platform's own on start,
    /// a site's when it registers its assembly.
    /// </summary>
    public partial class ContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _types = new();

        public ContentTypeRepository() => Register(typeof(ContentTypeRepository).Assembly);

        public void Register(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IContentData).IsAssignableFrom(t)))
            {
                if (type.GetCustomAttribute<ContentTypeAttribute>(false) is { } attribute)
                {
                    Register(type, attribute);
                }
            }
        }

        public ContentType Register(Type modelType, ContentTypeAttribute? attribute = null)
        {
            lock (_types)
            {
                if (_types.FirstOrDefault(t => t.ModelType == modelType) is { } known)
                {
                    return known;
                }

                attribute ??= modelType.GetCustomAttribute<ContentTypeAttribute>(false) ?? new ContentTypeAttribute();
                var contentType = new ContentType
                {
                    ID = _types.Count + 1,
                    GUID = Guid.TryParse(attribute.GUID, out var guid) ? guid : Guid.NewGuid(),
                    Name = modelType.Name,
                    FullName = modelType.FullName,
                    DisplayName = attribute.DisplayName ?? modelType.Name,
                    Description = attribute.Description,
                    GroupName = attribute.GroupName,
                    SortOrder = attribute.Order,
                    IsAvailable = attribute.AvailableInEditMode,
                    ModelType = modelType,
                };
                _types.Add(contentType);
                return contentType;
            }
        }

        public IEnumerable<ContentType> List()
        {
            lock (_types) return _types.ToList();
        }

        public ContentType? Load(string name)
        {
            lock (_types)
            {
                return _types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? _types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public ContentType? Load(int id)
        {
            lock (_types) return _types.FirstOrDefault(t => t.ID == id);
        }

        public ContentType? Load(Type modelType)
        {
            lock (_types) return _types.FirstOrDefault(t => t.ModelType == modelType);
        }
    }
}

namespace EPiServer.Construction
{
    public class BuildingContext
    {
        public BuildingContext(ContentType contentType) => ContentType = contentType;

        public ContentType ContentType { get; }
        public IContent? Parent { get; set; }
        public LanguageSelector? LanguageSelector { get; set; }
        public bool SetPropertyValues { get; set; }
    }

    public interface IContentFactory
    {
        IContent CreateContent(ContentType contentType, BuildingContext context);
    }

    /// <summary>Builds an unsaved item of the type, placed under the parent, in the selected language.</summary>
    public class ContentFactory(ContentStore store) : IContentFactory
    {
        public IContent CreateContent(ContentType contentType, BuildingContext context)
        {
            // This makes a plain instance of the model class, whereas the platform builds a
            // generated proxy subclass whose virtual properties read and write the item's property
            // data.
            var content = (ContentItemBase)Activator.CreateInstance(contentType.ModelType)!;
            content.ContentTypeID = contentType.ID;
            content.ContentGuid = Guid.NewGuid();
            content.ParentLink = context.Parent?.ContentLink?.ToReferenceWithoutVersion() ?? ContentReference.EmptyReference;
            var language = content is ILocalizable && context.LanguageSelector is { LanguageBranch.Length: > 0 } selector
                ? selector.Language
                : System.Globalization.CultureInfo.InvariantCulture;
            content.Language = language;
            content.MasterLanguage = language;
            content.ExistingLanguages = new List<System.Globalization.CultureInfo>();
            content.Status = VersionStatus.NotCreated;
            if (context.SetPropertyValues)
            {
                content.SetDefaultValues(contentType);
            }

            store.Place(content);
            return content;
        }
    }
}
