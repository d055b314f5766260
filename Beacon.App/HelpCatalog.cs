/*
 * Immutable records hold help content: sections group question-and-answer topics, and each search
 * result flattens one topic alongside its section.
 */
using System.Collections.Generic;

namespace Beacon.App
{
    public sealed record HelpTopic(string Question, string Answer);

    public sealed record HelpSection(string Title, string Summary, IReadOnlyList<HelpTopic> Topics);

    public sealed record HelpSearchResult(string Section, string Question, string Answer);
}
