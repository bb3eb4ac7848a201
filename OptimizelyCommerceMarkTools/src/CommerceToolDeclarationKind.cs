/*
 * Three declaration kinds, with Undeclared as the zero default.
 */
namespace Optimizely.Commerce.Mark.Tools;

internal enum CommerceToolDeclarationKind
{
    Undeclared = 0,
    Gated = 1,
    Exempt = 2,
}
