/*
 * Stand-in: registers the platform's order services (orders, inventory, applications) as the
 * commerce site would; called from AddCommercePlatform.
 */
using EPiServer.Applications;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.InventoryService.BusinessLogic;

namespace Microsoft.Extensions.DependencyInjection;

public static class OrderPlatformServiceCollectionExtensions
{
    public static IServiceCollection AddCommerceOrders(this IServiceCollection services)
    {
        services.AddSingleton<OrderRepositoryStandIn>();
        services.AddSingleton<IOrderRepository>(sp => sp.GetRequiredService<OrderRepositoryStandIn>());
        services.AddSingleton<IOrderSearchAsyncService, OrderSearchServiceStandIn>();
        services.AddSingleton<IOrderGroupFactory, OrderGroupFactory>();
        services.AddSingleton<IPurchaseOrderFactory, PurchaseOrderFactory>();
        services.AddSingleton<IPurchaseOrderProcessor, PurchaseOrderProcessor>();
        services.AddSingleton<IShipmentProcessor, ShipmentProcessor>();
        services.AddSingleton<IReturnOrderService, ReturnOrderService>();
        services.AddSingleton<InventoryServiceStandIn>();
        services.AddSingleton<IInventoryService>(sp => sp.GetRequiredService<InventoryServiceStandIn>());
        services.AddSingleton<OperationKeySerializer>();
        services.AddSingleton<ApplicationResolverStandIn>();
        services.AddSingleton<IApplicationResolver>(sp => sp.GetRequiredService<ApplicationResolverStandIn>());
        return services;
    }
}
