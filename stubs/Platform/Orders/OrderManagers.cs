/*
 * Stand-in for the platform's static order managers and customer contacts
 * (Mediachase.Commerce.Orders.Managers, .Dto, Mediachase.Commerce.Customers): shipping methods
 * (some of them handoff, i.e. collected in store) and handoff locations, the return reasons
 * dictionary, and the customer contacts, all held in memory and filled by the site at start.
 */
using System.Collections.Concurrent;
using Mediachase.Commerce.Orders.Dto;

namespace Mediachase.Commerce.Orders.Dto
{
    public class ShippingMethodDto
    {
        public List<ShippingMethodRow> ShippingMethod { get; set; } = new();

        public class ShippingMethodRow
        {
            public Guid ShippingMethodId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string? DisplayName { get; set; }
            public decimal BasePrice { get; set; }
            public bool IsActive { get; set; } = true;

            /// <summary>Collected by the customer at a handoff location instead of being shipped.</summary>
            public bool IsHandoff { get; set; }
        }
    }

    public class ReturnReasonDictionaryDto
    {
        public List<ReturnReasonDictionaryRow> ReturnReasonDictionary { get; set; } = new();

        public class ReturnReasonDictionaryRow
        {
            public int ReturnReasonId { get; set; }
            public string ReturnReasonText { get; set; } = string.Empty;
            public int Ordering { get; set; }
            public bool Visible { get; set; } = true;
        }
    }
}

namespace Mediachase.Commerce.Orders.Managers
{
    public static class ShippingManager
    {
        private static readonly ConcurrentDictionary<Guid, ShippingMethodDto.ShippingMethodRow> Methods = new();
        private static readonly ConcurrentDictionary<string, bool> HandoffLocations = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The method with this id as a one-row table; an empty table when there is none.</summary>
        public static ShippingMethodDto GetShippingMethod(Guid shippingMethodId) => new()
        {
            ShippingMethod = Methods.TryGetValue(shippingMethodId, out var row) ? [row] : [],
        };

        /// <summary>Adds or replaces the methods in the table, by id.</summary>
        public static void SaveShipping(ShippingMethodDto dto)
        {
            foreach (var row in dto.ShippingMethod)
            {
                Methods[row.ShippingMethodId] = row;
            }
        }

        public static bool IsHandoffShippingMethod(string shippingMethodName) =>
            Methods.Values.Any(m => m.IsHandoff && string.Equals(m.Name, shippingMethodName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Whether the order address with this id is a store's handoff location.</summary>
        public static bool AddressIsHandoffLocation(string addressId) => HandoffLocations.ContainsKey(addressId);

        public static void AddHandoffLocation(string addressId) => HandoffLocations[addressId] = true;
    }

    public static class ReturnReasonsManager
    {
        private static List<ReturnReasonDictionaryDto.ReturnReasonDictionaryRow> _reasons = new();

        /// <summary>The reasons in their configured order; hidden ones only when asked for.</summary>
        public static ReturnReasonDictionaryDto GetReturnReasonsDto(bool returnInactive) => new()
        {
            ReturnReasonDictionary = _reasons.Where(r => returnInactive || r.Visible).OrderBy(r => r.Ordering).ToList(),
        };

        /// <summary>Replaces the dictionary with the given one.</summary>
        public static void SaveReturnReasons(ReturnReasonDictionaryDto dto) => _reasons = dto.ReturnReasonDictionary.ToList();
    }
}

namespace Mediachase.Commerce.Customers
{
    public class CustomerContact
    {
        public Guid? PrimaryKeyId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? FullName => string.Join(' ', new[] { FirstName, LastName }.Where(n => !string.IsNullOrWhiteSpace(n)));
    }

    public class CustomerContext
    {
        private readonly ConcurrentDictionary<Guid, CustomerContact> _contacts = new();

        public static CustomerContext Current { get; } = new();

        /// <summary>Contacts whose name or email contains the pattern, ignoring case.</summary>
        public IEnumerable<CustomerContact> GetContactsByPattern(string pattern) =>
            _contacts.Values.Where(c => new[] { c.FirstName, c.LastName, c.FullName, c.Email }
                .Any(text => text?.Contains(pattern ?? string.Empty, StringComparison.OrdinalIgnoreCase) == true));

        /// <summary>Adds or replaces a contact by its key, handing out a key when it has none.</summary>
        public void SaveContact(CustomerContact contact)
        {
            contact.PrimaryKeyId ??= Guid.NewGuid();
            _contacts[contact.PrimaryKeyId.Value] = contact;
        }
    }
}
