/*
 * Turns one spoken transcript into a single HandsFreeCommandOutcome by trying fixed command
 * patterns in order and returning at the first match. Spoken number words are rewritten to digits
 * first. Then a memory-save command, navigation phrases, cue dismissal, conversation ideas and
 * "open <person>" are checked. Anything left goes to the ask query service, whose community or
 * memory results are cut to five entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics; using System.Text.RegularExpressions; using Beacon.Core;
namespace Beacon.App;
public sealed partial class HandsFreeCommandRouter : ObservableObject {
    private IBeaconRepository repository;
    private AskWelriTiaQueryService ask;
    private ConversationRescueService rescue;
    private CreatorCueService cues;
    public HandsFreeCommandRouter(IBeaconRepository repository,AskWelriTiaQueryService ask,ConversationRescueService rescue,CreatorCueService cues){this.repository=repository;this.ask=ask;this.rescue=rescue;this.cues=cues;}
    public async Task<HandsFreeCommandOutcome> RouteAsync(Guid creatorId,string transcript,double confidence,CancellationToken ct=default){
        // The lower-cased copy serves only the exact phrase checks, while regexes and the fallback
        // query get the original casing.
        var text=NormalizeSpokenNumbers(transcript.Trim()); var norm=text.ToLowerInvariant();
        var write=MemoryCommand().Match(text);
        // The 0.75 confidence floor guards only memory writes. Nothing is saved here; the caller
        // gets a PendingMemory to review, e.g. "save memory for Sam: likes tea" yields person
        // "Sam" and text "likes tea".
        if(write.Success){if(confidence<.75)return Fail("I’m not confident enough to prepare that memory. Try again clearly.");var person=await FindPersonAsync(creatorId,write.Groups["person"].Value,ct);if(person is null)return Fail("I couldn’t identify exactly one person named "+write.Groups["person"].Value.Trim()+".");return new(HandsFreeOutcomeKind.PendingMemory,$"Save a memory for {Name(person)}?","Review the recognized text before saving.",ViewerId:person.Id,MemoryText:write.Groups["memory"].Value.Trim());}
        // These fixed phrases must come before the OpenPerson regex, which would otherwise read
        // "open community" as a person named "community".
        if(norm is "open community" or "show community")return Navigate("Community","Open Community");
        if(norm.Contains("conversation rescue")&&(norm.StartsWith("open")||norm.StartsWith("show")))return Navigate("ConversationRescue","Open Conversation Rescue");
        if(norm.Contains("live coach")&&(norm.StartsWith("open")||norm.StartsWith("show")))return Navigate("LiveCoach","Open Live Coach");
        if(norm.Contains("current goal")||norm is "open goals" or "show goals")return Navigate("Goals","Show my current goal");
        // DismissCue is returned even when there is no current cue, so the command never fails.
        if(norm is "dismiss cue" or "dismiss this cue"){var cue=cues.Current;if(cue is not null)cues.Dismiss(cue.Id,true);return new(HandsFreeOutcomeKind.DismissCue,"Cue dismissed.");}
        if(norm.Contains("conversation idea")||norm.Contains("something to talk about")){var idea=await rescue.NextAsync(ct);return idea is null?Fail("Add an idea or enable a Conversation Rescue category first."):new(HandsFreeOutcomeKind.ConversationIdea,idea.Text,idea.SourceLabel);}
        var open=OpenPerson().Match(text);
        if(open.Success){var person=await FindPersonAsync(creatorId,open.Groups["person"].Value,ct);return person is null?Fail("I couldn’t identify exactly one matching person."):new(HandsFreeOutcomeKind.Navigate,"Open "+Name(person),Destination:"Person",ViewerId:person.Id);}
        var result=await ask.QueryAsync(creatorId,text,ct:ct);
        // With 8 people, the first 5 are shown and the evidence gains "Showing 5 of 8 people".
        // With no people, metrics become "key: value" lines, and failing that the plain summary is
        // used.
        if(result.Community is{} community){var people=community.People.Take(5).ToArray();var summary=people.Length>0?string.Join("\n\n",people.Select(x=>x.DisplayName+"\n"+x.Evidence)):community.Metrics.Count>0?string.Join("\n",community.Metrics.Select(x=>x.Key+": "+x.Value)):community.Summary;var evidence=community.People.Count<=people.Length?community.Evidence:$"{community.Evidence}. Showing {people.Length} of {community.People.Count} people";return new(HandsFreeOutcomeKind.Answer,summary,evidence);}
        var memories=result.Memories.Take(5).ToArray(); if(memories.Length==0)return new(HandsFreeOutcomeKind.Answer,"I don’t have that saved.");
        // 3 matches give "3 saved matches."; 7 give "Showing 5 of 7 saved matches..." with a
        // pointer to the full view.
        var response=string.Join("\n\n",memories.Select(x=>x.DisplayName+"\n"+x.MemoryText));var shown=result.Memories.Count<=memories.Length?$"{result.Memories.Count} saved {(result.Memories.Count==1?"match":"matches")}.":$"Showing {memories.Length} of {result.Memories.Count} saved matches. Open Ask WelriTia to see the rest.";return new(HandsFreeOutcomeKind.Answer,response,shown);
    }
    /// <summary>
    /// A viewer matches when any non-blank username, display name, nickname or identity name equals
    /// the input, ignoring case, surrounding spaces and a leading @. Zero or several matches return
    /// null, so ambiguous names fail rather than guess.
    /// </summary>
    private async Task<ViewerProfile?> FindPersonAsync(Guid creatorId,string input,CancellationToken ct){var wanted=input.Trim().TrimStart('@');var viewers=(await repository.GetViewersAsync(creatorId,null,ct)).Where(v=>new[]{v.Username,v.DisplayName,v.Nickname}.Concat(v.Identities.SelectMany(i=>new[]{i.Username,i.DisplayName})).Where(x=>!string.IsNullOrWhiteSpace(x)).Any(x=>x.Trim().TrimStart('@').Equals(wanted,StringComparison.OrdinalIgnoreCase))).ToArray();return viewers.Length==1?viewers[0]:null;}
    private static string Name(ViewerProfile viewer)=>string.IsNullOrWhiteSpace(viewer.Nickname)?viewer.DisplayName:viewer.Nickname;
    /// <summary>
    /// The word at index i becomes i+1, only when followed by "live(s)" or "stream(s)": "three
    /// streams" becomes "3 streams". The whitespace lookahead keeps "seven" from matching inside
    /// "seventeen".
    /// </summary>
    private static string NormalizeSpokenNumbers(string text){var words=new[]{"one","two","three","four","five","six","seven","eight","nine","ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen","twenty"};for(var i=0;i<words.Length;i++)text=Regex.Replace(text,$@"\b{words[i]}(?=\s+(?:lives?|streams?)\b)",(i+1).ToString(),RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);return text;}
    private static HandsFreeCommandOutcome Navigate(string destination,string answer)=>new(HandsFreeOutcomeKind.Navigate,answer,Destination:destination);
    private static HandsFreeCommandOutcome Fail(string answer)=>new(HandsFreeOutcomeKind.Failure,answer);
    /// <summary>
    /// The person part runs up to the first colon (1–100 characters), and the memory takes 1–500
    /// characters to the end.
    /// </summary>
    [GeneratedRegex(@"^save (?:a )?memory for (?<person>[^:]{1,100}):\s*(?<memory>.{1,500})$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)]private static partial Regex MemoryCommand();
    /// <summary>
    /// Names allow letters, digits, underscore, dot, space and hyphen with an optional leading @.
    /// </summary>
    [GeneratedRegex(@"^(?:open|show)\s+(?<person>@?[\p{L}\p{N}_. -]{2,100})$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)]private static partial Regex OpenPerson();
}
