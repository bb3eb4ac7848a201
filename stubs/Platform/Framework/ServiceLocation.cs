/*
 * Stand-in for the platform's service registration (EPiServer.ServiceLocation): the
 * [ServiceConfiguration] attribute and the scan that registers such classes in the service
 * collection, as the commerce site does at start.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Transient,
        Scoped,
        Singleton,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType) => ServiceType = serviceType;

        public Type? ServiceType { get; set; }

        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }

    public static class ServiceConfigurationScan
    {
        /// <summary>Registers every class in the assemblies that carries [ServiceConfiguration].</summary>
        public static IServiceCollection AddServiceConfigurations(this IServiceCollection services, params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    var lifetime = configuration.Lifecycle switch
                    {
                        ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                        ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                        _ => ServiceLifetime.Transient,
                    };
                    services.Add(new ServiceDescriptor(configuration.ServiceType ?? type, type, lifetime));
                }
            }

            return services;
        }
    }
}
