/*
 * Holds the fields posted back when a user confirms a removal; all are nullable strings, so absent
 * fields arrive as null, and nothing here parses the ContentLinks JSON.
 */
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

[Description("Request model for confirming the content removal.")]
internal class RemoveContentCallbackRequest
{
	[Description("The island title key (hidden field).")]
	public string? Key { get; set; }

	[Description("The content reference of the content to remove.")]
	public string? ContentLink { get; set; }

	[Description("The items to remove, as JSON (hidden field).")]
	public string? ContentLinks { get; set; }
}
