/*
 * Bindable holder for the latest hands-free request, its answer and evidence, plus a capture flag
 * that callers set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Beacon.App;

public sealed partial class HandsFreeResultHub : ObservableObject
{
    [ObservableProperty]
    private string _request = string.Empty;

    [ObservableProperty]
    private string _answer = string.Empty;

    [ObservableProperty]
    private string _evidence = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? _updatedAt;

    [ObservableProperty]
    private bool _isCapturing;

    /// <summary>
    /// Each call stamps UpdatedAt with the current UTC time; evidence defaults to empty.
    /// </summary>
    public void Set(string request, string answer, string evidence = "")
    {
        Request = request;
        Answer = answer;
        Evidence = evidence;
        UpdatedAt = DateTimeOffset.UtcNow;
    }
}
