/*
 * Checks the rules the jobs rest on: layout pages with bad parameters are each refused with an
 * echo to the desk and kept out of the page menu, and flow groups and chat text parse into their
 * parts.
 */
using System.Collections.Generic;
using Xunit;

namespace WinterRemote.Tests
{
    // The rules and error paths that the jobs rest on.
    public partial class RemoteTests
    {
        [Fact]
        public void LayoutObjects_RefuseBadParameters()
        {
            Reset();
            Desk(Overview);
            List<string> replies = Desk("remote_addpage:Pad|single|keypad,0,9", "remote_addpage:Far|single|keypad,2,0",
                "remote_addpage:Picture|single|imagebutton,Stage,0", "remote_addpage:Browse|single|chatselect,2,2,Browse",
                "remote_addpage:Wide|single|chatselect,0,4,Browse", "remote_addpage:Named|single|chatcontrol,@crew,Crew",
                "remote_addpage:Plain|single|chatfixed,crew,Crew", "remote_addpage:Slot|single|chatfixed,#x,Crew");
            // Eight pages give nine replies, with an extra constructor echo between the Far and
            // Picture refusals, so the order is checked too.
            Assert.Equal(new[] { "@wm_echo: page not healthy, params Pad|single|keypad,0,9", "@wm_echo: page not healthy, params Far|single|keypad,2,0",
                "@wm_echo: LO constructor unhealthy: 2", "@wm_echo: page not healthy, params Picture|single|imagebutton,Stage,0",
                "@wm_echo: page not healthy, params Browse|single|chatselect,2,2,Browse", "@wm_echo: page not healthy, params Wide|single|chatselect,0,4,Browse",
                "@wm_echo: page not healthy, params Named|single|chatcontrol,@crew,Crew", "@wm_echo: page not healthy, params Plain|single|chatfixed,crew,Crew",
                "@wm_echo: page not healthy, params Slot|single|chatfixed,#x,Crew" }, replies);
            // The second screen line is the page menu, which still holds only Cue Buttons, so no
            // refused page was added.
            Assert.Equal("menu \"Select Page\" enabled: [0] Cue Buttons", Lines()[1]);
        }

        [Fact]
        public void FlowTokensAndChatText_AreParsed()
        {
            Assert.Equal("19:15 (8)", new Group("blue-19:15#8").BlobString);
            Assert.Equal("Empty", new Group("empty").BlobString);
            // A missing dash, a count that is not a number and a time not in hours:minutes form
            // each make the group unhealthy.
            Assert.False(new Group("blue19:15#8").Healthy);
            Assert.False(new Group("blue-19:15#eight").Healthy);
            Assert.False(new Group("blue-7pm#8").Healthy);

            // The leading alias tag is taken off, and a later > stays in the text.
            ChatChannel chat = new ChatChannel("<alias=Stage>hello > there");
            Assert.Equal("Stage", chat.Alias);
            Assert.Equal("hello > there", chat.Text);
            chat.Text = "no alias";
            Assert.Equal("no alias", chat.Text);
        }
    }
}
