/*
 * Keeps three separate feedback drafts, one per tab, checks the length of the text and sends it
 * through IFeedbackSender with the chosen area and priority. Changing tabs saves the current draft
 * and restores the other tab's draft. Editing the text or changing tabs clears the status and the
 * Sent state. IsSending and IsSent together decide whether Send is enabled and what its label
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class FeedbackViewModel : ObservableObject
{
    private IFeedbackSender sender;
    public FeedbackViewModel(IFeedbackSender sender)
    {
        this.sender = sender;
        Areas = new[] { "General", "Home", "Live Room", "Companion", "Live Coach", "Community", "People", "Ask WelriTia", "Calendar", "Settings" };
        Priorities = new[] { "Nice to have", "Important", "Blocking my stream" };
    }
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _isSent;
    [ObservableProperty] private string _selectedArea = "General";
    [ObservableProperty] private string _selectedPriority = "Nice to have";
    /// <summary>
    /// Holds one draft per tab, so SelectedTabIndex has to stay within 0–2. The same index also
    /// picks the category sent in SendAsync.
    /// </summary>
    private readonly string[] _drafts = { "", "", "" };

    public IReadOnlyList<string> Areas { get; }
    public IReadOnlyList<string> Priorities { get; }
    public bool CanEdit => !IsSending;
    public string SendLabel => IsSending ? "Sending…" : IsSent ? "Sent" : "Send feedback";
    public string Prompt => SelectedTabIndex switch
    {
        1 => "What went wrong? Tell us what you were doing, what you expected, and what happened instead.",
        2 => "What’s a frustrating part of streaming? Tell us about a problem you run into or a tool you wish existed, even if it’s outside WelriTia.",
        _ => "I wish WelriTia… Tell us what would make it more useful for your streams."
    };
    /// <summary>
    /// Send stays disabled after a successful send until the message is edited or the tab changes,
    /// since either one resets IsSent.
    /// </summary>
    private bool CanSend() => !IsSending && !IsSent;

    /// <summary>
    /// Runs before SelectedTabIndex changes, so the text is stored under the tab being left.
    /// </summary>
    partial void OnSelectedTabIndexChanging(int value) => _drafts[SelectedTabIndex] = Message;
    partial void OnSelectedTabIndexChanged(int value)
    {
        // Prompt is a computed property and is not notified by the generator, so it is raised here
        // by hand.
        Message = _drafts[value]; Status = ""; IsError = false; IsSent = false; OnPropertyChanged(nameof(Prompt));
    }
    /// <summary>
    /// Setting IsSent to false here also re-enables Send through OnIsSentChanged.
    /// </summary>
    partial void OnMessageChanged(string value) { IsSent = false; IsError = false; Status = ""; }
    partial void OnIsSendingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(SendLabel)); SendCommand.NotifyCanExecuteChanged();
    }
    partial void OnIsSentChanged(bool value) { OnPropertyChanged(nameof(SendLabel)); SendCommand.NotifyCanExecuteChanged(); }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Repeats the CanExecute check because the command can still be executed directly while it
        // is disabled.
        if (!CanSend()) return;
        var text = Message.Trim();
        IsError = false;
        // The limits apply to the trimmed text, so "  too short  " counts as 9 characters and is
        // rejected.
        if (text.Length < 10 || text.Length > 5000)
        {
            IsError = true; Status = "Please enter between 10 and 5,000 characters so we have enough detail."; return;
        }
        IsSending = true; Status = "";
        try
        {
            var detail = $"Area: {SelectedArea}\nPriority: {SelectedPriority}\n\n{text}";
            // The tab index picks the category: 0 sends "wish", 1 sends "bug" and 2 sends "idea".
            await sender.SendAsync(new[] { "wish", "bug", "idea" }[SelectedTabIndex], detail, WelriTiaProduct.Version);
            // IsSent is set last because clearing Message triggers OnMessageChanged, which would
            // reset IsSent to false.
            Message = ""; _drafts[SelectedTabIndex] = ""; IsSent = true;
            Status = "Feedback sent. Thank you for helping improve WelriTia.";
        }
        catch (InvalidOperationException ex) { IsError = true; Status = ex.Message; }
        catch (Exception) { IsError = true; Status = "We couldn’t confirm delivery. Your draft is still here. Check your connection and try again, or email help@welritia.example."; }
        finally { IsSending = false; }
    }
}
