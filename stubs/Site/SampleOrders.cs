/*
 * Seeds the site's orders through the platform stand-ins' own APIs: customers, shipping methods
 * (one of them collected in store), return reasons, stock, and purchase orders that reach every
 * order job: in progress and paid, unpaid, partly shipped, completed with a return, cancelled, on
 * hold, an exchange order awaiting its return, shipments that cannot be released (handoff, out of
 * stock), and enough others across dates and markets to page through.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using Mediachase.Commerce;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.InventoryService.BusinessLogic;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;

internal static class SampleOrders
{
    public static readonly Guid Standard = new("6f1c6a43-5b53-4c44-9a51-0a1f6b1c0001");
    public static readonly Guid Express = new("6f1c6a43-5b53-4c44-9a51-0a1f6b1c0002");
    public static readonly Guid Pickup = new("6f1c6a43-5b53-4c44-9a51-0a1f6b1c0003");
    private const string Warehouse = "default";

    /// <summary>Variants of the sample catalog, at the prices the orders were placed at.</summary>
    private static readonly (string Code, string Name, decimal Price)[] Items =
    [
        ("SKU-OXFORD-WHITE-M", "Oxford Shirt White M", 40m),
        ("SKU-LINEN-BEIGE-M", "Linen Shirt Beige M", 45m),
        ("SKU-TRAIL-38", "Trail Runner 38", 120m),
        ("SKU-OXFORD-BLUE-L", "Oxford Shirt Blue L", 40m),
        ("PKG-GIFT", "Gift Package", 50m),
    ];

    public static void Seed(IServiceProvider services)
    {
        var repository = services.GetRequiredService<IOrderRepository>();

        ShippingManager.SaveShipping(new ShippingMethodDto
        {
            ShippingMethod =
            [
                new() { ShippingMethodId = Standard, Name = "Standard", DisplayName = "Standard shipping", BasePrice = 5m },
                new() { ShippingMethodId = Express, Name = "Express", DisplayName = "Express delivery", BasePrice = 15m },
                new() { ShippingMethodId = Pickup, Name = "InStorePickup", DisplayName = "Pick up in store", IsHandoff = true },
            ],
        });
        ShippingManager.AddHandoffLocation("store-stockholm");
        ReturnReasonsManager.SaveReturnReasons(new ReturnReasonDictionaryDto
        {
            ReturnReasonDictionary =
            [
                new() { ReturnReasonId = 1, ReturnReasonText = "Damaged", Ordering = 1 },
                new() { ReturnReasonId = 2, ReturnReasonText = "Wrong size", Ordering = 2 },
                new() { ReturnReasonId = 3, ReturnReasonText = "Changed mind", Ordering = 3 },
            ],
        });
        var ann = Contact("Ann", "Andersson");
        var bob = Contact("Bob", "Berg");
        var carla = Contact("Carla", "Cruz");
        var dan = Contact("Dan", "Dahl");
        var eva = Contact("Eva", "Ek");
        CustomerContext.Current.SaveContact(new CustomerContact { FirstName = "admin", Email = "admin@example.com" });

        var day = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

        // PO1001: in progress and paid, with a coupon, a discount, a manual discount and a custom property.
        var po1001 = Order("PO1001", ann, "US", day.AddDays(10), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.InventoryAssigned, Standard, ("SKU-OXFORD-WHITE-M", 2m), ("SKU-TRAIL-38", 1m), ("PKG-GIFT", 1m)));
        var form = po1001.Forms.First();
        form.CouponCodes.Add("WINTER10");
        form.Promotions.Add(new PromotionInformation { Name = "Winter 10% off trainers", CouponCode = "WINTER10", SavedAmount = 12m, DiscountType = DiscountType.PercentageDiscount, RewardType = RewardType.Percentage });
        var trainers = (LineItem)form.Shipments.First().LineItems.ElementAt(1);
        ((LineItem)form.Shipments.First().LineItems.Last()).DynamicPackageCodes = ["SKU-BLOUSE-RED-S", "SKU-TRAIL-40"];
        var shirts = (LineItem)form.Shipments.First().LineItems.First();
        trainers.EntryDiscountAmount = 12m;
        shirts.ManualDiscount = new PromotionInformation { Name = "PercentageBased goodwill", Description = "Late delivery", SavedAmount = 8m };
        shirts.EntryDiscountAmount = 8m;
        form.Payments.First().Amount = po1001.GetTotal().Amount;
        po1001.Properties["GiftWrap"] = "yes";
        Note(po1001, "Customer asked for gift wrapping");
        Save(repository, po1001);

        Save(repository, Order("PO1002", bob, "US", day.AddDays(9), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.InventoryAssigned, Standard, ("SKU-LINEN-BEIGE-M", 3m))));
        Save(repository, Order("PO1003", carla, "SE", day.AddDays(8), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.InventoryAssigned, Express, ("SKU-LINEN-BEIGE-M", 1m))));

        // PO1004: partly shipped.
        Save(repository, Order("PO1004", dan, "US", day.AddDays(7), OrderStatus.PartiallyShipped,
            Ship(OrderShipmentStatus.Shipped, Standard, ("SKU-OXFORD-WHITE-M", 1m)),
            Ship(OrderShipmentStatus.InventoryAssigned, Standard, ("SKU-LINEN-BEIGE-M", 2m))));

        // PO1005: put on hold while partly shipped, with the pre-hold status recorded.
        var po1005 = Order("PO1005", eva, "US", day.AddDays(6), OrderStatus.OnHold,
            Ship(OrderShipmentStatus.Shipped, Standard, ("SKU-TRAIL-38", 1m)),
            Ship(OrderShipmentStatus.InventoryAssigned, Standard, ("SKU-LINEN-BEIGE-M", 1m)));
        po1005.Properties["MarkPreHoldStatus"] = OrderStatus.PartiallyShipped.Name;
        Save(repository, po1005);

        // PO1007: completed, one shirt of three already on its way back; PO1006 is the exchange awaiting that return.
        var po1007 = Order("PO1007", carla, "SE", day.AddDays(-20), OrderStatus.Completed,
            Ship(OrderShipmentStatus.Shipped, Standard, ("SKU-LINEN-BEIGE-M", 3m), ("SKU-OXFORD-WHITE-M", 1m)));
        Save(repository, po1007);
        var factory = services.GetRequiredService<IPurchaseOrderFactory>();
        var returnForm = factory.CreateReturnOrderForm(po1007);
        returnForm.ReturnComment = "Wrong size";
        var originalShipment = po1007.Forms.First().Shipments.First();
        var returnShipment = factory.CreateReturnShipment(originalShipment);
        returnShipment.LineItems.Add(factory.CreateReturnLineItem(originalShipment.LineItems.First(), 1m, "Wrong size"));
        returnForm.Shipments.Add(returnShipment);
        po1007.ReturnForms.Add(returnForm);
        Save(repository, po1007);
        var exchange = Order("PO1006", carla, "SE", day.AddDays(-5), OrderStatus.AwaitingExchange,
            Ship(OrderShipmentStatus.AwaitingInventory, Standard, ("SKU-OXFORD-WHITE-M", 1m)));
        exchange.ParentOrderGroupId = po1007.OrderGroupId;
        Save(repository, exchange);

        // Shipments that cannot be released: unpaid, collected in store, out of stock (a backorder was requested instead).
        Save(repository, Order("PO1008", ann, "US", day.AddDays(5), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.InventoryAssigned, Express, ("SKU-OXFORD-WHITE-M", 1m), ("SKU-LINEN-BEIGE-M", 2m))));
        Save(repository, Order("PO1009", bob, "US", day.AddDays(4), OrderStatus.InProgress, paid: false,
            shipments: Ship(OrderShipmentStatus.InventoryAssigned, Standard, ("SKU-TRAIL-38", 1m))));
        var pickup = Order("PO1010", eva, "SE", day.AddDays(3), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.InventoryAssigned, Pickup, ("SKU-LINEN-BEIGE-M", 1m)));
        pickup.Forms.First().Shipments.First().ShippingAddress!.Id = "store-stockholm";
        Save(repository, pickup);
        var backorder = Order("PO1011", dan, "US", day.AddDays(2), OrderStatus.InProgress,
            Ship(OrderShipmentStatus.AwaitingInventory, Standard, ("SKU-OXFORD-BLUE-L", 1m)));
        Save(repository, backorder);
        var backordered = (Shipment)backorder.Forms.First().Shipments.First();
        var keys = services.GetRequiredService<OperationKeySerializer>();
        backordered.AddOperationKeys(backordered.LineItems.First(),
            [keys.Serialize(InventoryRequestType.Backorder, new InventoryChange { CatalogEntryCode = "SKU-OXFORD-BLUE-L", WarehouseCode = Warehouse, BackorderRequestedChange = 1m })]);
        Save(repository, backorder);

        Save(repository, Order("PO1012", bob, "DEFAULT", day.AddDays(1), OrderStatus.Cancelled,
            Ship(OrderShipmentStatus.Cancelled, Standard, ("SKU-LINEN-BEIGE-M", 1m))));

        // Older orders across the year and the markets, to page through.
        var customers = new[] { ann, bob, carla, dan, eva };
        var markets = new[] { "US", "SE", "DEFAULT" };
        for (var i = 0; i < 24; i++)
        {
            var item = Items[i % 4];
            var shipped = i % 3 != 0;
            Save(repository, Order($"PO{1020 + i}", customers[i % 5], markets[i % 3], new DateTime(2026, 1 + i % 11, 3 + i, 9, 0, 0, DateTimeKind.Utc),
                shipped ? OrderStatus.Completed : OrderStatus.InProgress,
                Ship(shipped ? OrderShipmentStatus.Shipped : OrderShipmentStatus.InventoryAssigned, Standard, (item.Code, 1m + i % 3))));
        }
    }

    private static CustomerContact Contact(string first, string last)
    {
        var contact = new CustomerContact { FirstName = first, LastName = last, Email = $"{first.ToLowerInvariant()}@example.com" };
        CustomerContext.Current.SaveContact(contact);
        return contact;
    }

    private static Shipment Ship(OrderShipmentStatus status, Guid method, params (string Code, decimal Quantity)[] lines)
    {
        var row = ShippingManager.GetShippingMethod(method).ShippingMethod.First();
        var shipment = new Shipment
        {
            OrderShipmentStatus = status,
            ShippingMethodId = method,
            ShippingMethodName = row.Name,
            ShippingCost = row.BasePrice,
            ShippingTax = row.BasePrice * 0.1m,
            WarehouseCode = Warehouse,
        };
        foreach (var (code, quantity) in lines)
        {
            var item = Items.First(i => i.Code == code);
            shipment.LineItems.Add(new LineItem
            {
                Code = code,
                DisplayName = item.Name,
                Quantity = quantity,
                PlacedPrice = item.Price,
                TaxAmount = item.Price * quantity * 0.1m,
                IsInventoryAllocated = status != OrderShipmentStatus.AwaitingInventory,
            });
        }
        if (status == OrderShipmentStatus.Shipped)
        {
            shipment.ShipmentTrackingNumber = "TRK" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        }
        return shipment;
    }

    private static PurchaseOrder Order(string number, CustomerContact customer, string market, DateTime created, OrderStatus status,
        params Shipment[] shipments) => Order(number, customer, market, created, status, true, shipments);

    private static PurchaseOrder Order(string number, CustomerContact customer, string market, DateTime created, OrderStatus status,
        bool paid, params Shipment[] shipments)
    {
        var currency = market == "SE" ? "SEK" : "USD";
        var address = new OrderAddress
        {
            Id = "home", FirstName = customer.FirstName, LastName = customer.LastName, Line1 = "1 Main Street",
            City = market == "SE" ? "Stockholm" : "Springfield", PostalCode = "12345", CountryCode = market == "SE" ? "SWE" : "USA",
            Email = customer.Email,
        };
        var order = new PurchaseOrder
        {
            OrderNumber = number,
            CustomerId = customer.PrimaryKeyId!.Value,
            CustomerName = customer.FullName,
            CustomerEmail = customer.Email,
            MarketId = new MarketId(market),
            Currency = new Currency(currency),
            Created = created,
            OrderStatus = status,
        };
        order.Properties["SiteId"] = "site";
        var form = new OrderForm { Name = "Default" };
        foreach (var shipment in shipments)
        {
            shipment.ShippingAddress = new OrderAddress
            {
                Id = address.Id, FirstName = address.FirstName, LastName = address.LastName, Line1 = address.Line1,
                City = address.City, PostalCode = address.PostalCode, CountryCode = address.CountryCode, Email = address.Email,
            };
            form.Shipments.Add(shipment);
        }
        order.Forms.Add(form);
        form.Payments.Add(new Payment
        {
            PaymentMethodId = Guid.Parse("0b5c8e4e-0000-4000-8000-000000000001"),
            PaymentMethodName = "CreditCard",
            PaymentType = PaymentType.CreditCard,
            TransactionType = "Authorization",
            Status = paid ? "Processed" : "Pending",
            Amount = order.GetTotal().Amount,
            TransactionID = "T-" + number,
            CustomerName = customer.FullName,
            BillingAddress = address,
        });
        return order;
    }

    private static void Note(PurchaseOrder order, string detail) =>
        order.Notes.Add(new OrderNote { Title = "Customer service", Detail = detail, Type = "Custom", Created = order.Created.AddHours(1), CustomerId = order.CustomerId });

    private static void Save(IOrderRepository repository, PurchaseOrder order) => repository.Save(order);
}
