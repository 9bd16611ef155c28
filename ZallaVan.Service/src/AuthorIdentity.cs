/*
 * Immutable value record pairing an author's Sid with their display name.
 */
namespace ZallaVan.Service;

public sealed record AuthorIdentity(string Sid, string DisplayName);
