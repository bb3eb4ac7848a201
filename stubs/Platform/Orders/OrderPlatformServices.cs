/*
 * Stand-in: registers the platform's order services as the commerce site would; called from
 * AddCommercePlatform.
 */
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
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
        services.AddSingleton<IOrderFormCalculator, OrderFormCalculator>();
        services.AddSingleton<IShippingCalculator, ShippingCalculator>();
        services.AddSingleton<OperationKeySerializer>();
        services.AddSingleton<EPiServer.Commerce.Catalog.ThumbnailUrlResolver>();
        return services;
    }
}
