/*
 * Holds one order note; every field is nullable, so a note may lack a title, detail, type or
 * creation time.
 */
using System;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderNoteModel
{
    public string? Title { get; set; }

    public string? Detail { get; set; }

    public string? Type { get; set; }

    public DateTime? Created { get; set; }

    /// <summary>Customer ID of the note author</summary>
    public string? CustomerId { get; set; }

    /// <summary>Associated line item ID if attached to a line item</summary>
    public int? LineItemId { get; set; }
}
