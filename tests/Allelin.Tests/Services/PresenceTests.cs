using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Collaborators in a synced document: the page's presence message read into avatars, their summary,
// the dots on the markups they selected, and the avatar under a click.
public class PresenceTests
{
    const string Message = """
        {"type":"presence","clients":[
          {"client":"c1","name":"Ana Ruiz","colour":"#E00000","page":2,"selection":["m1","m2"]},
          {"client":"c2","name":"Bo","color":"#0000FF","idle":true,"selection":["m2"]},
          {"name":"no client"}]}
        """;

    [Fact]
    public void A_presence_message_gives_avatars_a_summary_dots_and_a_sheet_to_go_to()
    {
        using var doc = JsonDocument.Parse(Message);
        var people = Presence.Parse(doc.RootElement);

        Assert.Equal(["Ana Ruiz", "Bo"], people.Select(p => p.Name));
        Assert.Equal("Ana Ruiz, on A-103\nBo (idle)", Presence.Summary(people, p => "A-10" + (p + 1)));
        var dots = Presence.Dots(people);
        Assert.Equal("#E00000", dots["m2"].Colour);
        Assert.Equal("Ana Ruiz, Bo selected this", dots["m2"].Tooltip);
        Assert.Equal(2, Presence.GoToPage(people[0], current: 0, total: 5));
        Assert.Null(Presence.GoToPage(people[0], current: 2, total: 5));
        Assert.Equal(0, Presence.HitIndex(people, Presence.CircleLeft(0) + 9, 10, 20));
        Assert.Empty(Presence.Visible(people, show: true, pro: false));
    }
}
