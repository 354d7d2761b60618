/*
 * Models a help topic split into sections, and flattens all of its text into one string for
 * searching.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrinoNex.Models;

public sealed class HelpTopic
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public IReadOnlyList<HelpSection> Sections { get; init; } = Array.Empty<HelpSection>();

    /// <summary>
    /// Joins with single spaces the title, the summary and, for each section in order, its heading,
    /// its warning (empty when null), its paragraphs and its bullets; empty pieces still add
    /// separators.
    /// </summary>
    public string SearchText => string.Join(
        " ",
        new[] { Title, Summary }
            .Concat(Sections.SelectMany(s => new[] { s.Heading, s.Warning ?? "" }
                .Concat(s.Paragraphs)
                .Concat(s.Bullets))));
}

public sealed class HelpSection
{
    public string Heading { get; init; } = "";
    public IReadOnlyList<string> Paragraphs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
    public string? Warning { get; init; }
}
