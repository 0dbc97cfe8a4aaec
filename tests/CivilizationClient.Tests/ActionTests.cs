/*
 * Drives the client's action buttons against the in-process server reachable as c.Server,
 * answering each dialog in the order it appears with the Dialogs helpers passed to Click, then
 * checks both the server's Player records and the client's labels and message boxes. Every test
 * opens its fixture through LoggedIn and disposes it with using. Any direct change to a Player
 * goes under a lock on c.Server.Players, the same object the tests lock before editing server-side
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CivilizationServer;
using Xunit;

namespace CivilizationClient.Tests
{
    /// <summary>The action buttons against the stand-in, logged in as bob of 罗马.</summary>
    public class ActionTests
    {
        /// <summary>
        /// Registers bob of 罗马 and ann of 华夏 before Open, then checks the treasury label so that
        /// each test starts from copper 20, aluminium 10, silver 5. The caller owns the returned
        /// fixture.
        /// </summary>
        static ClientFixture LoggedIn(out Player bob, int startDay = 1)
        {
            var c = new ClientFixture(startDay, "bob");
            bob = c.Add("bob", "罗马");
            c.Add("ann", "华夏");
            c.Open();
            Assert.Equal("国库：铜20 铝10 银5", c.Field<Label>("lblTreasury").Text);
            return c;
        }

        /// <summary>
        /// The newest operation the server holds for the player; Last throws on an empty list, so
        /// call it only after an action has been recorded.
        /// </summary>
        static Dictionary<string, object> LastOperation(Player p) => p.Operations.Last();

        [Fact]
        public void WageActionsPayFromTheTreasury_NoWageCancelAndOverTheTreasury()
        {
            using (var c = LoggedIn(out var bob))
            {
                // Paying 3/1/1 takes the treasury from 20/10/5 to 17/9/4, as the next assertions
                // trace.
                c.Click("采木头", Dialogs.Yes, Dialogs.Pay(3, 1, 1));
                Assert.Equal("Wood", LastOperation(bob)["Resource"]);
                Assert.Equal((17, 9, 4), (bob.CoinCopper, bob.CoinAluminum, bob.CoinSilver));
                Assert.Contains("collect Wood 剩余 20.0点", c.Field<RichTextBox>("txtOperations").Text);

                // Choosing 不发工资 still records the action. The cancelled and closed 种冬小麦 prompts
                // and the cancelled 铁甲舰 pick record nothing, so the count stays at 4: wood plus
                // three buildings.
                c.Click("高级木船", Dialogs.Pick("蒸汽高级木船"), Dialogs.Yes, Dialogs.Click("不发工资"));
                Assert.Equal("SteamAdvancedWoodenBoat", LastOperation(bob)["Building"]);
                c.Click("铁甲舰", Dialogs.Pick("双电机铁甲舰"), Dialogs.Yes, Dialogs.Click("不发工资"));
                Assert.Equal("DualMotorIronclad", LastOperation(bob)["Building"]);
                c.Click("测风船", Dialogs.Pick("用电机铁甲舰"), Dialogs.Yes, Dialogs.Click("不发工资"));
                Assert.Equal("WeatherShipFromMotorIronclad", LastOperation(bob)["Building"]);
                c.Click("种冬小麦", Dialogs.Yes, Dialogs.Click("取消"));
                c.Click("种冬小麦", Dialogs.Yes, Dialogs.Close);
                c.Click("铁甲舰", Dialogs.Pick("取消"));
                Assert.Equal(4, bob.Operations.Count);

                // A non-numeric quantity is refused with a message. The valid entry of 3 must
                // appear in the confirmation text as IronOre x3.
                c.Click("炼铁", Dialogs.Input("abc"), Dialogs.Yes);
                Assert.Contains("请输入有效的正整数", Dialogs.Seen.Last());
                c.Click("炼铁", Dialogs.Input("3"), f => { Assert.Contains("IronOre x3", Dialogs.Text(f)); return Dialogs.Yes(f); }, Dialogs.Click("不发工资"));
                Assert.Equal("IronOre x3", LastOperation(bob)["Resource"]);

                // Copper is cut to 2 while the wage dialog is open, so paying 5 fails on the
                // server. The count stays 5 (the earlier four plus iron ore).
                c.Click("娱乐", Dialogs.Yes, f => { lock (c.Server.Players) bob.CoinCopper = 2; return Dialogs.Pay(5)(f); }, Dialogs.Yes);
                Assert.Contains("操作失败: 国库不足以支付工资", Dialogs.Seen.Last());
                Assert.Equal(5, bob.Operations.Count);
            }
        }

        [Fact]
        public void ActionsWithoutWage_RecruitAndTroopPromptsAreRangeChecked()
        {
            using (var c = LoggedIn(out var bob))
            {
                // 停工 and 复工 show up only as server messages, not operations, so Flour and
                // Cannonball are the only two operations.
                c.Click("停工", Dialogs.Yes);
                c.Click("复工", Dialogs.Yes);
                Assert.Equal(new[] { "罗马 停工", "罗马 复工" }, c.Server.Messages);
                c.Click("磨面粉", Dialogs.Yes);
                c.Click("造炮弹", Dialogs.Yes);
                Assert.Equal(new[] { "Flour", "Cannonball" }, bob.Operations.Select(o => o["ActionName"]));

                // The recruit button must sit inside the action group. The prompt caps recruiting
                // at 65, so 70 fails. Recruiting 5 takes normal troops to 15.
                Assert.True(c.Field<GroupBox>("grpActions").ClientRectangle.Contains(c.Button("征兵").Bounds), "征兵 lies outside the 操作 group");
                c.Click("征兵", f => { Assert.Contains("最多可征 65 人", Dialogs.Text(f)); return Dialogs.Input("70")(f); }, Dialogs.Yes, Dialogs.Yes);
                Assert.Contains("操作失败", Dialogs.Seen.Last());
                c.Click("征兵", Dialogs.Input("5"), Dialogs.Yes);
                Assert.Equal(15, bob.NormalTroops);

                // Removing more troops than are held is refused with the range in the message: 16
                // against 15 normal troops, and 5 against 4 elite troops.
                c.Click("裁兵", Dialogs.Input("16"), Dialogs.Yes);
                Assert.Contains("请输入1到15之间的有效数字", Dialogs.Seen.Last());
                c.Click("养精兵", Dialogs.Input("4"), Dialogs.Yes);
                c.Click("撤销精兵", Dialogs.Input("5"), Dialogs.Yes);
                Assert.Contains("请输入1到4之间的有效数字", Dialogs.Seen.Last());
                c.Click("撤销精兵", Dialogs.Input("1"), Dialogs.Yes);
                c.Click("裁兵", Dialogs.Input("13"), Dialogs.Yes);
                // The server ends with 0 normal and 2 elite troops, and the troop label must come
                // to show the same counts.
                Assert.Equal((0, 2), (bob.NormalTroops, bob.EliteTroops));
                ClientFixture.Until(() => c.Field<Label>("lblTroops").Text == "普通兵:0 精兵:2");
            }
        }

        [Fact]
        public void WarPrepareDeclareThenAttackOnlyFromTheDeclaredList()
        {
            using (var c = LoggedIn(out var bob))
            {
                // Each attack is refused while no nation has been declared on.
                foreach (var attack in new[] { "普通进攻", "轰炸", "发射火炮" })
                {
                    c.Click(attack, Dialogs.Yes);
                    Assert.Contains("没有已宣战的国家", Dialogs.Seen.Last());
                }
                // Declaring before preparing is refused and records no operation.
                c.Click("宣战", Dialogs.Check("华夏"), Dialogs.Yes, Dialogs.Yes);
                Assert.Contains("尚未备战", Dialogs.Seen.Last());
                // The 确定 button has to be the control found at its own centre, so no other control
                // covers it.
                c.Click("备战", f =>
                {
                    var ok = Dialogs.All(f).OfType<Button>().First(b => b.Text == "确定");
                    Assert.Same(ok, f.GetChildAtPoint(new System.Drawing.Point(ok.Left + ok.Width / 2, ok.Top + ok.Height / 2)));
                    return Dialogs.Check("华夏", "埃及")(f);
                }, Dialogs.Yes);
                c.Click("宣战", Dialogs.Check("华夏", "埃及"), Dialogs.Yes);
                Assert.Equal(new[] { "华夏", "埃及" }, bob.DeclaredNations);

                c.Click("普通进攻", f => { Assert.Equal(new[] { "华夏", "埃及" }, Dialogs.Items(f)); return Dialogs.Pick("埃及")(f); }, Dialogs.Yes);
                c.Click("轰炸", Dialogs.Pick("华夏"), Dialogs.Pick("TNT (消耗2)"), Dialogs.Yes);
                c.Click("发射火炮", Dialogs.Pick("华夏"), Dialogs.Yes);
                // Operations in order: prepare and declare on both nations, attack 埃及, bomb 华夏
                // with TNT (target and weapon joined by |), artillery on 华夏.
                Assert.Equal(new[] { "华夏,埃及", "华夏,埃及", "埃及", "华夏|tnt", "华夏" }, bob.Operations.Select(o => o["ActionName"]));
            }
        }

        [Fact]
        public void CastCoinOffersOnlyHeldMetals()
        {
            using (var c = LoggedIn(out var bob))
            {
                // The metal list holds 铜币 and 银币 but no aluminium entry. Picking silver takes
                // CoinSilver from 5 to 10 and the Silver resource to 0.
                c.Click("铸铝币", Dialogs.Yes, f => { Assert.Equal(new[] { "铜币", "银币", "取消" }, Dialogs.Items(f)); return Dialogs.Pick("银币")(f); });
                Assert.Equal((10, 0), (bob.CoinSilver, bob.Resources["Silver"]));
                Assert.Equal("CoinSilver", LastOperation(bob)["ActionName"]);
                // With all resources cleared, casting is refused for lack of metal.
                lock (c.Server.Players) bob.Resources.Clear();
                c.Click("铸铜币", Dialogs.Yes, Dialogs.Yes);
                Assert.Contains("没有任何金属可用于铸币", Dialogs.Seen.Last());
            }
        }

        [Fact]
        public void TaxDialogSavesBothTabs()
        {
            using (var c = LoggedIn(out var bob))
            {
                // The first tab turns on progressive tax with one bracket of rate 10; the second
                // sets a linear rate of 15. Both are saved as the decimal fractions 0.1 and 0.15.
                c.Click("收税", f =>
                {
                    var pages = Dialogs.All(f).OfType<TabPage>().ToArray();
                    Dialogs.All(pages[0]).OfType<CheckBox>().First().Checked = true;
                    Dialogs.All(pages[0]).OfType<DataGridView>().First().Rows.Add(0.0, 100.0, 10.0);
                    Dialogs.All(pages[1]).OfType<NumericUpDown>().First().Value = 15;
                    return Dialogs.Click("确定")(f);
                }, Dialogs.Yes);
                Assert.Contains("税收设置已保存", Dialogs.Seen.Last());
                var corporate = (Dictionary<string, object>)bob.Tax["corporate"];
                var personal = (Dictionary<string, object>)bob.Tax["personal"];
                Assert.True((bool)corporate["progressive"]);
                var bracket = (Dictionary<string, object>)((System.Collections.ArrayList)corporate["brackets"])[0];
                Assert.Equal(0.1m, bracket["rate"]);
                Assert.Equal(0.15m, personal["linearRate"]);
                Assert.False((bool)personal["progressive"]);
            }
        }

        [Fact]
        public void DeleteListsOnlyActionsStartingNow()
        {
            using (var c = LoggedIn(out var bob))
            {
                // With no actions at all, the delete dialog reports nothing to delete.
                c.Click("删除行动", Dialogs.Yes);
                Assert.Contains("没有可以删除的行动", Dialogs.Seen.Last());
                // The tick between the two actions leaves only 驯狼 as starting now. Deleting it
                // leaves Cabbage as the single operation.
                c.Click("种白菜", Dialogs.Yes, Dialogs.Click("不发工资"));
                c.Server.Tick();
                c.Click("驯狼", Dialogs.Yes, Dialogs.Click("不发工资"));
                c.Click("删除行动", f =>
                {
                    Assert.Equal(new[] { "tame 狼" }, Dialogs.Items(f));
                    Dialogs.All(f).OfType<ListBox>().First().SelectedIndex = 0;
                    return true;
                }, Dialogs.Yes, Dialogs.Yes);
                Assert.Contains("删除成功", Dialogs.Seen.Last());
                Assert.Equal("Cabbage", bob.Operations.Single()["CropType"]);
            }
        }

        [Fact]
        public void OnTheFifteenthActionsWarnAboutTheAutomaticWage()
        {
            // Starting on day 15 puts 1月15日 in the game-time label.
            using (var c = LoggedIn(out var bob, startDay: 15))
            {
                Assert.Contains("1月15日", c.Field<Label>("lblGameTime").Text);
                // The first dialog is the automatic-wage warning. Answering No stops there and
                // records nothing, which is why Stone ends up as the only operation.
                c.Click("采石头", Dialogs.No);
                Assert.Contains("自动工资支付警告", Dialogs.Seen.Last());
                c.Click("采石头", Dialogs.Yes, Dialogs.Yes, Dialogs.Click("不发工资"));
                // 停工 pays no wage, so its dialog carries no automatic-wage warning.
                c.Click("停工", f => { Assert.DoesNotContain("自动工资", f.Text); return Dialogs.Yes(f); });
                Assert.Equal("Stone", bob.Operations.Single()["Resource"]);
            }
        }
    }
}
