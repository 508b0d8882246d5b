using System.Text.RegularExpressions;

namespace MiniAgent.Tools;

/// <summary>
/// One parsed .gitignore: the ignore (deny) patterns and the '!' re-include (accept) patterns, each
/// as a merged regex plus one regex per pattern for match-length comparison.
/// </summary>
internal sealed record ParsedRules(Regex Deny, Regex[] DenyIndividual, Regex Accept, Regex[] AcceptIndividual);
