/*
 * Gives a roadmap screen two fixed lists of feature cards and a command that lets the view react
 * when the user asks to suggest an idea. The view model only raises an event for that request and
 * leaves the response to whoever subscribes.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

/// <summary>
/// Being a record, two items with the same four values compare equal; Status repeats the list the
/// item belongs to.
/// </summary>
public sealed record RoadmapItem(string Icon, string Title, string Description, string Status);

public sealed partial class RoadmapViewModel : ObservableObject
{
    /// <summary>
    /// Carries no arguments, and with no subscriber the request is silently dropped because of the
    /// null-conditional invoke.
    /// </summary>
    public event Action? SuggestIdeaRequested;

    /// <summary>
    /// The toolkit generates a public SuggestIdeaCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private void SuggestIdea() => SuggestIdeaRequested?.Invoke();

    /// <summary>
    /// Get-only and built once per instance, so the list never changes and raises no change
    /// notifications.
    /// </summary>
    public IReadOnlyList<RoadmapItem> InDevelopment { get; } =
    [
        new RoadmapItem(
            "⚡",
            "Live Actions",
            "Make WelriTia react to what's happening in your LIVE.",
            "In development"),

        new RoadmapItem(
            "🧠",
            "Smarter Memory",
            "Remember more of what matters while cutting out the noise.",
            "In development"),

        new RoadmapItem(
            "🎬",
            "Stream Recaps",
            "Finish a LIVE with the people, conversations and moments worth coming back to.",
            "In development"),

        new RoadmapItem(
            "🎯",
            "Stream Goals",
            "Set goals your community can work toward together while you're LIVE.",
            "In development")
    ];

    /// <summary>
    /// Same pattern as InDevelopment, with every Status set to "Exploring".
    /// </summary>
    public IReadOnlyList<RoadmapItem> Exploring { get; } =
    [
        new RoadmapItem(
            "🎮",
            "Interactive LIVE",
            "Turn your LIVE into something your viewers can actually interact with.",
            "Exploring"),

        new RoadmapItem(
            "🖥",
            "WelriTia Overlays",
            "Bring WelriTia moments directly onto your stream.",
            "Exploring"),

        new RoadmapItem(
            "🏆",
            "Community Achievements",
            "Give your community milestones and achievements they can earn.",
            "Exploring"),

        new RoadmapItem(
            "🧩",
            "Creator Extensions",
            "Connect WelriTia with more of the tools that power your stream.",
            "Exploring")
    ];
}
