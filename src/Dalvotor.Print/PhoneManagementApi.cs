/*
 * Positional records describing linked phones and a paged list of them.
 */
namespace Dalvotor.Print;

internal sealed record LinkedPhone(string Id, string Name, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt);

internal sealed record PhoneListResponse(LinkedPhone[] Phones, int Total, int Offset, int Limit);
