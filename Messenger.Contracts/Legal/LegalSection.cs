/*
 * Immutable record pairing a heading with its ordered paragraph strings.
 */
namespace Messenger.Contracts.Legal;

public sealed record LegalSection(string Heading, IReadOnlyList<string> Paragraphs);
