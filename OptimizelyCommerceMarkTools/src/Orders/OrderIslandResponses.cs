/*
 * Builds a single-island error response for order actions, with the title in a hidden key field
 * and the message in a visible field.
 */
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Builds the "form" island (an Opal widget rendered in the chat) shown when an order action fails: an
/// <see cref="IslandResponse"/> of type "error" with a hidden "key" title field and a visible "message" field.
/// </summary>
internal static class OrderIslandResponses
{
    /// <summary>
    /// Both arguments go into the fields exactly as given. Unlike the cancel confirmation island,
    /// which leaves Type unset, this one sets Type to "error". Its hidden key field follows the
    /// same title convention as that island.
    /// </summary>
    public static IslandResponse Error(string title, string message)
    {
        return new IslandResponse
        {
            Type = "error",
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        Fields =
                        [
                            new IslandField
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = title,
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "message",
                                Label = "Error",
                                Type = "string",
                                Value = message
                            }
                        ]
                    }
                ]
            }
        };
    }
}
