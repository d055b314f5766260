/*
 * Checks that TikFinityEventParser turns JSON frames into ChatEvent values, returns null for
 * frames it cannot use and recognises the stream end. Also checks that TikFinityEventDeduplicator
 * drops replays by event id or, when there is no id, by repeated text within a short window.
 */
using System.Text;
using Beacon.Core;
using Beacon.Integrations.TikTok;

namespace Beacon.Tests;

public class TikFinityParserTests
{
    /// <summary>
    /// Encodes the JSON as UTF-8; the byte array converts implicitly to ReadOnlyMemory&lt;byte&gt;.
    /// </summary>
    private static ReadOnlyMemory<byte> Frame(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void ChatGiftAndJoinFramesBecomeChatEvents()
    {
        // userId is a bare JSON number above 2^53, so reading it as a double would lose digits,
        // yet the exact digits must come back as the StableViewerId string; createTime arrives as
        // a string of milliseconds.
        var chat = TikFinityEventParser.Parse(Frame("""
            {"event":"chat","data":{"userId":7123456789012345678,"uniqueId":"sarah_k","nickname":"Sarah","comment":"hi again!","msgId":"m1","createTime":"1700000000000","profilePictureUrl":"https://p/a.jpg"}}
            """))!;
        Assert.Equal(ChatEventType.Chat, chat.Type);
        Assert.Equal("7123456789012345678", chat.StableViewerId);
        Assert.Equal("sarah_k", chat.Username);
        Assert.Equal("Sarah", chat.DisplayName);
        Assert.Equal("hi again!", chat.Message);
        Assert.Equal("m1", chat.EventId);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), chat.OccurredAt);

        // Gift frames nest the user under user and carry no nickname, so DisplayName comes from
        // uniqueId, and the numeric giftId becomes the string "5655".
        var gift = TikFinityEventParser.Parse(Frame("""
            {"event":"gift","data":{"user":{"userId":"42","uniqueId":"tom"},"giftId":5655,"repeatCount":3,"repeatEnd":true,"giftDetails":{"giftName":"Rose","diamondCount":1,"giftType":1}}}
            """))!;
        Assert.Equal(ChatEventType.Gift, gift.Type);
        Assert.Equal("42", gift.StableViewerId);
        Assert.Equal("tom", gift.DisplayName);
        Assert.Null(gift.Message);
        Assert.Equal("5655", gift.Metadata!.GiftId);
        Assert.Equal("Rose", gift.Metadata.GiftName);
        Assert.Equal(1, gift.Metadata.DiamondCount);
        Assert.Equal(3, gift.Metadata.RepeatCount);
        Assert.True(gift.Metadata.RepeatEnd);

        // The Member event maps to JoinGalaxy, while RawEventType keeps the name as received.
        var join = TikFinityEventParser.Parse(Frame("""{"event":"Member","data":{"userId":"9","uniqueId":"newbie"}}"""))!;
        Assert.Equal(ChatEventType.JoinGalaxy, join.Type);
        Assert.Equal("Member", join.RawEventType);
        Assert.Equal(ChatEventType.Follow, TikFinityEventParser.Parse(Frame("""{"event":"follow","data":{"userId":"9"}}"""))!.Type);
    }

    [Fact]
    public void UnknownOrMalformedFramesGiveNothing()
    {
        // An unknown event, and a known one whose data is not an object, both give null.
        Assert.Null(TikFinityEventParser.Parse(Frame("""{"event":"roomUser","data":{}}""")));
        Assert.Null(TikFinityEventParser.Parse(Frame("""{"event":"chat","data":"text"}""")));
        // ThrowsAny also accepts subclasses of JsonException; Parse lets broken JSON fail rather
        // than returning null.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => TikFinityEventParser.Parse(Frame("{not json")));
    }

    [Fact]
    public void StreamEndEventIsRecognised()
    {
        Assert.True(TikFinityEventParser.IsStreamEnd(Frame("""{"event":"streamEnd","data":{}}""")));
        Assert.False(TikFinityEventParser.IsStreamEnd(Frame("""{"event":"chat","data":{}}""")));
    }
}

public class TikFinityDeduplicatorTests
{
    /// <summary>
    /// Every event comes from the same viewer, so only id, text and time vary.
    /// </summary>
    private static ChatEvent Chat(string? id, string message, DateTimeOffset at)
        => new("1", "sarah", "Sarah", ChatEventType.Chat, message, at, id);

    [Fact]
    public void ReplayedEventsAreDropped()
    {
        var deduplicator = new TikFinityEventDeduplicator();
        var at = DateTimeOffset.FromUnixTimeMilliseconds(10_000);

        Assert.True(deduplicator.TryAccept(Chat("m1", "hello", at)));
        // A repeated id is dropped 30 seconds later even with different text.
        Assert.False(deduplicator.TryAccept(Chat("m1", "hello again", at.AddSeconds(30))));

        Assert.True(deduplicator.TryAccept(Chat(null, "no id", at)));
        // Without an id, the same text is dropped 1,999 ms later but accepted again at 2 seconds,
        // and different text at the same moment is accepted.
        Assert.False(deduplicator.TryAccept(Chat(null, "no id", at.AddMilliseconds(1_999))));
        Assert.True(deduplicator.TryAccept(Chat(null, "no id", at.AddSeconds(2))));
        Assert.True(deduplicator.TryAccept(Chat(null, "other text", at)));
    }
}
