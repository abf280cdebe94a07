/*
 * Immutable value that pairs a snippet's text content with its language name.
 */
namespace CNote.Core;
public sealed record GitSnippet(string Content,string Language);
