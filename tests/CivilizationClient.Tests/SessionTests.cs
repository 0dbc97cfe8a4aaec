/*
 * End-to-end tests of MainForm against a live ProxyServer, each in its own ClientFixture. They
 * seed players on the server with Add, open the form, press its buttons with Dialogs answers, then
 * check labels, lists, username.txt in the fixture folder and the server's own state. Anything
 * that arrives after the form is shown is awaited with ClientFixture.Until.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CivilizationClient.Tests
{
    /// <summary>The nation list, proxy address, register, login, state panel, map and messages.</summary>
    public class SessionTests
    {
        [Fact]
        public void NationListAtStartShowsFreeHeldAndMine_AndSetPointsAtAnotherProxy()
        {
            // bob in username.txt makes the form sign in as bob when it opens, which the (我) mark
            // below relies on.
            using (var c = new ClientFixture(username: "bob"))
            {
                c.Add("ann", "华夏");
                c.Add("bob", "罗马");
                c.Open();
                // The nation list fills after Show returns, so the test waits for all three
                // entries.
                ClientFixture.Until(() => c.Items("lbNations").Length == 3);
                // Each entry is the nation, then its holder in brackets, in server order; the own
                // player is marked and a nation with no holder shows 空闲.
                Assert.Equal(new[] { "华夏 [ann]", "罗马 [bob (我)]", "埃及 [空闲]" }, c.Items("lbNations"));

                // A second server with a single nation; registering dan there shows that 设置
                // redirects the requests that follow.
                var other = ClientFixture.StartServer(1, out var otherUrl, "大秦");
                try
                {
                    c.Field<TextBox>("txtServerUrl").Text = otherUrl;
                    c.Button("设置").PerformClick();
                    c.Click("用户名注册", Dialogs.Input("dan"), Dialogs.Pick("大秦"), Dialogs.Yes);
                    Assert.Contains("注册成功", Dialogs.Seen.Last());
                    Assert.True(other.Players.ContainsKey("dan"));
                }
                finally { other.Stop(); }
            }
        }

        [Fact]
        public void RegisterTakesAFreeNation_EmptyNameDoesNothing_TakenNameAndNoFreeNationAreRefused()
        {
            using (var c = new ClientFixture())
            {
                c.Add("ann", "华夏");
                c.Open();
                // An empty name ends the flow with no further dialog and leaves no username file.
                c.Click("用户名注册", Dialogs.Input(""));
                Assert.False(File.Exists("username.txt"));

                // ann already exists on the server, so registration is refused after the nation is
                // picked.
                c.Click("用户名注册", Dialogs.Input("ann"), Dialogs.Pick("罗马"), Dialogs.Yes);
                Assert.Contains("注册失败", Dialogs.Seen.Last());

                // The pick list offers only free nations, so 华夏, held by ann, must be absent from
                // it.
                c.Click("用户名注册", Dialogs.Input("carl"), f => { Assert.DoesNotContain("华夏", Dialogs.Text(f)); return Dialogs.Pick("罗马")(f); }, Dialogs.Yes);
                Assert.Equal("carl", File.ReadAllText("username.txt"));
                Assert.Equal("国家: 罗马", c.Field<Label>("lblNation").Text);
                Assert.Contains("罗马 [carl (我)]", c.Items("lbNations"));

                // With eve on 埃及, every nation is held (华夏 ann, 罗马 carl, 埃及 eve), so no pick list
                // opens and only a message box follows.
                c.Add("eve", "埃及");
                c.Click("用户名注册", Dialogs.Input("fay"), Dialogs.Yes);
                Assert.Contains("没有空闲国家可供选择", Dialogs.Seen.Last());
            }
        }

        [Fact]
        public void LoginAndAutoLogin_ARefusedNameDeletesUsernameFile()
        {
            // ghost is not on the server, so opening the form must delete the file and leave the
            // player signed out.
            using (var c = new ClientFixture(username: "ghost"))
            {
                c.Add("bob", "罗马");
                c.Open();
                Assert.False(File.Exists("username.txt"));
                Assert.Equal("未登录", c.Field<Label>("lblPlayer").Text);

                c.Click("用户名登录", Dialogs.Input("nobody"), Dialogs.Yes);
                Assert.Contains("登录失败", Dialogs.Seen.Last());
                c.Click("用户名登录", Dialogs.Input("bob"), Dialogs.Yes);
                Assert.Equal("bob", File.ReadAllText("username.txt"));
                Assert.Equal("玩家: bob", c.Field<Label>("lblPlayer").Text);
                // Reopening reads username.txt again; the nation label shows the automatic login
                // as bob.
                c.Form.Close();

                c.Open();
                Assert.Equal("国家: 罗马", c.Field<Label>("lblNation").Text);
            }
        }

        [Fact]
        public void StatePanelFillsByRefreshTimerAndStream_MapAndMessagesShow()
        {
            using (var c = new ClientFixture(username: "bob"))
            {
                var bob = c.Add("bob", "罗马");
                c.Open();
                ClientFixture.Until(() => c.Field<PictureBox>("mapPictureBox").Image != null);
                // The map image is expected at 864 by 720 pixels.
                Assert.Equal(new Size(864, 720), c.Field<PictureBox>("mapPictureBox").Image.Size);

                // With the refresh timer stopped, a change in the troop label shows that the
                // update arrived through the stream.
                c.Field<Timer>("refreshTimer").Stop();
                lock (c.Server.Players) bob.NormalTroops = 33;
                ClientFixture.Until(() => c.Field<Label>("lblTroops").Text == "普通兵:33 精兵:0");

                lock (c.Server.Players)
                {
                    bob.Morale = 20;
                    // An operation started at time 0 lasting 20; after one server tick the panel
                    // should show 20 - 1 = 19.0 remaining.
                    bob.Operations.Add(new System.Collections.Generic.Dictionary<string, object> { ["Type"] = "collect", ["StartTime"] = 0, ["Duration"] = 20, ["Resource"] = "Wood" });
                    c.Server.Messages.Add("hello");
                }
                // One Tick moves the server clock by one hour, to 1时 of the first day.
                c.Server.Tick();
                ClientFixture.Until(() =>
                {
                    // Refresh is pressed on every poll until both the game time and the message
                    // appear.
                    c.Button("刷新").PerformClick();
                    return c.Field<Label>("lblGameTime").Text == "游戏时间: 第1年1月1日 1时" && c.Items("lbMessages").Contains("hello");
                });
                // The test never sets resources, buildings or treasury, so these values come from
                // the server side.
                Assert.Contains("木材:50", c.Field<RichTextBox>("txtResources").Text);
                Assert.Contains("建筑: WoodenHouse", c.Field<RichTextBox>("txtResources").Text);
                Assert.Contains("collect Wood 剩余 19.0点", c.Field<RichTextBox>("txtOperations").Text);
                Assert.Equal("民心:20 军心:50 威望:10 权利:10", c.Field<Label>("lblMorale").Text);
                Assert.Equal("国库：铜20 铝10 银5", c.Field<Label>("lblTreasury").Text);
                // With 民心 at 20, the chaos label is expected in red.
                Assert.Equal(Color.Red, c.Field<Label>("lblChaosStatus").ForeColor);

                // With the timer running again, a second tick reaches the label without pressing
                // refresh.
                c.Field<Timer>("refreshTimer").Start();
                c.Server.Tick();
                ClientFixture.Until(() => c.Field<Label>("lblGameTime").Text.EndsWith(" 2时"));
            }
        }
    }
}
