using GitignoreParserNet;

namespace MiniAgent.Tools;

/// <summary>Tests whether a single line matches.</summary>
internal delegate bool GrepLineMatcher(ReadOnlySpan<char> line);

/// <summary>
/// Records which limit, if any, cut a tool's output short.
/// </summary>
internal enum TruncationLimit
{
    None,
    Lines,
    Bytes
}
