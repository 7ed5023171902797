/*
 * Unit tests for ConversationStore ordering, the ConversationFilter chips, and a JSON round trip
 * of ConversationSummaryDto with web defaults.
 */
using System.Text.Json;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;

namespace Messenger.Client.Tests;

public class ChatListTests
{
    /// <summary>
    /// Each row gets a new id and no preview text.
    /// </summary>
    private static ConversationSummaryDto Row(string title, DateTimeOffset? at, long unread = 0, string type = "Direct") =>
        new(Guid.NewGuid(), type, title, null, at, unread, null);

    [Fact]
    public void A_new_message_moves_its_chat_to_the_top_and_other_changes_keep_the_place()
    {
        var store = new ConversationStore();
        var a = Row("A", DateTimeOffset.UnixEpoch);
        var b = Row("B", DateTimeOffset.UnixEpoch);
        store.Set([a, b]);

        // A title-only change keeps B in second place.
        store.Upsert(b with { Title = "B2" });
        Assert.Equal(["A", "B2"], store.Items.Select(c => c.Title));

        // A later LastMessageAt moves B above A; the title reads "B" again because this upsert is
        // built from the original row.
        store.Upsert(b with { LastMessageAt = DateTimeOffset.UnixEpoch.AddMinutes(1) });
        Assert.Equal(["B", "A"], store.Items.Select(c => c.Title));
    }

    [Fact]
    public void The_unread_and_groups_chips_narrow_the_list()
    {
        var filter = new ConversationFilter();
        var read = Row("read", null);
        var unread = Row("unread", null, unread: 2);
        var group = Row("group", null, type: "Group");

        // Unread keeps only the row with a nonzero unread count; Groups keeps only the row of type
        // "Group".
        filter.Select(ConversationScope.Unread);
        Assert.Equal([unread], new[] { read, unread, group }.Where(filter.Matches));
        filter.Select(ConversationScope.Groups);
        Assert.Equal([group], new[] { read, unread, group }.Where(filter.Matches));
    }

    [Fact]
    public void A_summary_from_the_wire_reads_through_its_wire_constructor()
    {
        var sent = Row("Чат", DateTimeOffset.UnixEpoch, unread: 3);
        var json = JsonSerializer.Serialize(sent, JsonSerializerOptions.Web);

        // Record equality compares values, so the read-back summary equals the one sent.
        Assert.Equal(sent, JsonSerializer.Deserialize<ConversationSummaryDto>(json, JsonSerializerOptions.Web));
    }
}
