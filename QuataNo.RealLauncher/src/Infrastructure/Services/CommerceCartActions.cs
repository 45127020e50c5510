/*
 * Records describing a cart change request and the product line it targets, serialized as the JSON
 * body of a cart update.
 */
namespace QuataNo.RealLauncher.Infrastructure.Services;

public sealed record CommerceCartLine(string Id, string? Color = null, string? Size = null);

public sealed record CommerceCartAction(
    string Type,
    string RequestId,
    long Revision,
    CommerceCartLine Line,
    int Quantity);
