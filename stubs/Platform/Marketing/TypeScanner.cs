/*
 * Stand-in for the platform's type scanning (EPiServer.Framework.TypeScanner): every type of the
 * platform's assembly and of the loaded assemblies built against it (the add-on and the site), as
 * the site scans them at start.
 */
using System.Reflection;

namespace EPiServer.Framework.TypeScanner;

public interface ITypeScannerLookup
{
    IEnumerable<Type> AllTypes { get; }
}

public class TypeScannerLookup : ITypeScannerLookup
{
    private readonly Lazy<IReadOnlyList<Type>> _types = new(Scan);

    public IEnumerable<Type> AllTypes => _types.Value;

    private static IReadOnlyList<Type> Scan()
    {
        var platform = typeof(TypeScannerLookup).Assembly;
        var platformName = platform.GetName().Name;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && (a == platform || a.GetReferencedAssemblies().Any(r => r.Name == platformName)))
            .SelectMany(Types)
            .ToList();
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }
}
