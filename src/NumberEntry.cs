/*
 * Immutable value pairing a required Value string with optional MiddleText, which is null when
 * omitted.
 */
namespace TorviRo;

public sealed record NumberEntry(
    string Value,
    string? MiddleText = null);
