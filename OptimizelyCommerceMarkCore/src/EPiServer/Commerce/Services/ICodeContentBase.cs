/*
 * Contract for content that exposes a string code to look it up by.
 */
namespace EPiServer.Commerce.Services;

internal interface ICodeContentBase
{
    string Code { get; }
}
