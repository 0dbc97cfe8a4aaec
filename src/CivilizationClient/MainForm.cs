/*
 * Runs the WinForms client of a multiplayer nation game that talks to one HTTP proxy: most
 * requests are JSON objects with an "action" key, POSTed by RequestProxy, and replies are parsed
 * by a shared JavaScriptSerializer into dictionaries. Login or registration sets currentUsername
 * and writes it to a local file so the next start can log in on its own. A 5-second timer and the
 * refresh button poll state through RefreshState on the thread pool. A server-sent-event loop
 * pushes state snapshots to ProcessStateUpdate, and a second loop pushes map images. Commands go
 * from action buttons through DoAction (counts, wage-day warning, confirmation text) to
 * SendAction, and worker threads touch controls only through Invoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;

namespace CivilizationClient
{
    /// <summary>
    /// Main window and all of its logic. Many handlers fetch the "state" action on their own
    /// instead of reading the labels, so they see fresh troop and resource counts. The wage branch
    /// of DoAction is an exception: it parses lblTreasury, so it depends on the last refresh.
    /// </summary>
    public class MainForm : Form
    {
		/// <summary>
		/// Null or empty means nobody is logged in. RefreshState, SSEStateLoop, DoAction,
		/// BtnTax_Click and BtnDelete_Click check it before they do anything. It is set only after
		/// the server accepts a login or registration.
		/// </summary>
		private string currentUsername;
		/// <summary>
		/// The environment variable wins over the built-in default. The "设置" button overwrites this
		/// field from txtServerUrl, and every request reads it again when it is built, so a new
		/// address takes effect on the next request or stream reconnect.
		/// </summary>
		private string serverUrl = Environment.GetEnvironmentVariable("CIVILIZATION_PROXY_URL") ?? "https://game-proxy.example/api/proxy";
        /// <summary>
        /// One instance serves all threads. The parsing code expects JSON objects as
        /// Dictionary&lt;string, object&gt; and nested arrays as ArrayList; any other shape makes
        /// the `as` casts yield null.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// A WinForms timer, so Tick is raised on the UI thread. The handler queues the network
        /// work to the thread pool so the window stays responsive.
        /// </summary>
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// A relative path, so it resolves against the process working directory. Its trimmed
        /// content is the username TryAutoLogin sends on startup. A rejected login deletes the
        /// file.
        /// </summary>
        private string usernameFile = "username.txt";
		
		// UI 控件
		private Label lblPlayer, lblNation, lblMorale, lblGameTime, lblTroops;
		/// <summary>
		/// lbNations shows "name [player]" lines built by RefreshNationList. lbMessages holds the
		/// whole message list from the server, which is replaced on each refresh.
		/// </summary>
		private ListBox lbNations, lbMessages;
		/// <summary>
		/// Show used/maximum action counts for the current round and the current time slot. They
		/// are filled from four fields of the state object and update only when MaxActionsPerRound
		/// is present.
		/// </summary>
		private Label lblActionsRound, lblActionsSlot;
		/// <summary>
		/// txtResources receives one combined text of resources, buildings and tools. txtOperations
		/// lists queued operations with their remaining time points. Both are read-only and
		/// overwritten on every state update.
		/// </summary>
		private RichTextBox txtResources, txtOperations;
		private Button btnRefresh, btnTax, btnDelete, btnShutdown, btnResume;
		/// <summary>
		/// Holds the proxy address the user is editing. It takes effect only when the Set button
		/// copies it into serverUrl, although GetBaseUrl reads this box directly.
		/// </summary>
		private TextBox txtServerUrl;
		/// <summary>
		/// Container for every game-action button. AddActionButton and the hand-built buttons place
		/// controls in it with a shared x/y cursor.
		/// </summary>
		private GroupBox grpActions;
		/// <summary>
		/// Shows the latest map image from the map stream. Zoom scaling keeps its aspect ratio
		/// inside the fixed 864x720 box.
		/// </summary>
		private PictureBox mapPictureBox;
		
		/// <summary>
		/// Set and cleared inside the queued work item. A timer tick or a refresh click that
		/// arrives while a refresh is still running queues nothing.
		/// </summary>
		private bool isRefreshing = false;
        /// <summary>
        /// Runs once, before any MainForm is created, and fills the enum-to-Chinese-name table used
        /// to render resource lists. Dictionary.Add throws on a repeated key, so each ResourceType
        /// value may appear only once here.
        /// </summary>
        static MainForm()
{
    ResourceChinese = new Dictionary<ResourceType, string>();
        ResourceChinese.Add(ResourceType.Wood, "木材");
        ResourceChinese.Add(ResourceType.Stone, "石头");
        ResourceChinese.Add(ResourceType.Clay, "粘土");
        ResourceChinese.Add(ResourceType.Coal, "煤炭");
        ResourceChinese.Add(ResourceType.Sand, "沙子");
        ResourceChinese.Add(ResourceType.Lime, "石灰");
        ResourceChinese.Add(ResourceType.IronOre, "铁矿");
        ResourceChinese.Add(ResourceType.CopperOre, "铜矿");
        ResourceChinese.Add(ResourceType.AluminumOre, "铝矿");
        ResourceChinese.Add(ResourceType.SilverOre, "银矿");
        ResourceChinese.Add(ResourceType.TungstenOre, "钨矿");
        ResourceChinese.Add(ResourceType.Magnetite, "磁铁矿");
        ResourceChinese.Add(ResourceType.Cryolite, "冰晶石");
        ResourceChinese.Add(ResourceType.Monazite, "独居石");
        ResourceChinese.Add(ResourceType.Saltpeter, "硝石");
        ResourceChinese.Add(ResourceType.Sulfur, "硫磺");
        ResourceChinese.Add(ResourceType.Silicon, "硅");
        ResourceChinese.Add(ResourceType.ZincOre, "锌矿");
        ResourceChinese.Add(ResourceType.LeadOre, "铅矿");
        ResourceChinese.Add(ResourceType.Chromite, "铬矿");
        ResourceChinese.Add(ResourceType.MercuryOre, "汞矿");
        ResourceChinese.Add(ResourceType.NickelOre, "镍矿");
        ResourceChinese.Add(ResourceType.ManganeseOre, "锰矿");
        ResourceChinese.Add(ResourceType.Pyrolusite, "软锰矿");
        ResourceChinese.Add(ResourceType.Diamond, "金刚石");
        ResourceChinese.Add(ResourceType.Chalcanthite, "胆矾");
        ResourceChinese.Add(ResourceType.Copperas, "绿矾");
        ResourceChinese.Add(ResourceType.Iron, "铁");
        ResourceChinese.Add(ResourceType.Copper, "铜");
        ResourceChinese.Add(ResourceType.Aluminum, "铝");
        ResourceChinese.Add(ResourceType.Silver, "银");
        ResourceChinese.Add(ResourceType.Lead, "铅");
        ResourceChinese.Add(ResourceType.Chromium, "铬");
        ResourceChinese.Add(ResourceType.Nickel, "镍");
        ResourceChinese.Add(ResourceType.Mercury, "汞");
        ResourceChinese.Add(ResourceType.Tungsten, "钨");
        ResourceChinese.Add(ResourceType.Manganese, "锰");
        ResourceChinese.Add(ResourceType.Zinc, "锌");
        ResourceChinese.Add(ResourceType.SulfuricAcid, "硫酸");
        ResourceChinese.Add(ResourceType.NitricAcid, "硝酸");
        ResourceChinese.Add(ResourceType.Hydrogen, "氢气");
        ResourceChinese.Add(ResourceType.Bromine, "溴");
        ResourceChinese.Add(ResourceType.Methane, "甲烷");
        ResourceChinese.Add(ResourceType.Bromomethane, "一溴甲烷");
        ResourceChinese.Add(ResourceType.Toluene, "甲苯");
        ResourceChinese.Add(ResourceType.TNT, "TNT");
        ResourceChinese.Add(ResourceType.Linen, "亚麻");
        ResourceChinese.Add(ResourceType.SpringWheat, "春小麦");
        ResourceChinese.Add(ResourceType.WinterWheat, "冬小麦");
        ResourceChinese.Add(ResourceType.Cabbage, "白菜");
        ResourceChinese.Add(ResourceType.Flour, "面粉");
        ResourceChinese.Add(ResourceType.Dough, "面团");
        ResourceChinese.Add(ResourceType.Bread, "面包");
        ResourceChinese.Add(ResourceType.LinenCloth, "麻布");
        ResourceChinese.Add(ResourceType.Glass, "玻璃");
        ResourceChinese.Add(ResourceType.Gunpowder, "黑火药");
        ResourceChinese.Add(ResourceType.ExplosivePack, "炸药包");
        ResourceChinese.Add(ResourceType.SteamEngine, "蒸汽机");
        ResourceChinese.Add(ResourceType.Motor, "电机");
        ResourceChinese.Add(ResourceType.WireSwitch, "导线开关");
        ResourceChinese.Add(ResourceType.WindWheel, "风轮");
        ResourceChinese.Add(ResourceType.Tower, "塔架");
        ResourceChinese.Add(ResourceType.WindGenerator, "风力发电机");
        ResourceChinese.Add(ResourceType.WoodenBucket, "木桶");
        ResourceChinese.Add(ResourceType.IronBucket, "铁桶");
        ResourceChinese.Add(ResourceType.WindSock, "风向袋");
        ResourceChinese.Add(ResourceType.Hub, "轮毂");
        ResourceChinese.Add(ResourceType.WindCup, "风杯");
        ResourceChinese.Add(ResourceType.ThermometerScreen, "百叶箱");
        ResourceChinese.Add(ResourceType.Condenser, "冷凝管");
        ResourceChinese.Add(ResourceType.Thermometer, "温度计");
        ResourceChinese.Add(ResourceType.Millstone, "石磨");
        ResourceChinese.Add(ResourceType.FlourProduct, "面粉产品");
        ResourceChinese.Add(ResourceType.ManganeseDioxide, "二氧化锰");
        ResourceChinese.Add(ResourceType.ZincManganeseBattery, "锌锰电池");
        ResourceChinese.Add(ResourceType.Drill, "钻头");
        ResourceChinese.Add(ResourceType.Accumulator, "蓄电池");
        ResourceChinese.Add(ResourceType.StainlessSteel, "不锈钢");
        ResourceChinese.Add(ResourceType.Electrolyzer, "电解池");
        ResourceChinese.Add(ResourceType.SmallWaterTank, "小储水罐");
        ResourceChinese.Add(ResourceType.WaterTank, "储水罐");
        ResourceChinese.Add(ResourceType.LargeWaterTank, "大储水罐");
        ResourceChinese.Add(ResourceType.Hygrometer, "湿度计");
        ResourceChinese.Add(ResourceType.RainGauge, "雨量计");
        ResourceChinese.Add(ResourceType.TungstenFilament, "钨丝");
        ResourceChinese.Add(ResourceType.Bulb, "灯泡");
        ResourceChinese.Add(ResourceType.FermentedDough, "发酵面糊");
        ResourceChinese.Add(ResourceType.BreadProduct, "面包产品");
        ResourceChinese.Add(ResourceType.WoodenBoat, "木船");
        ResourceChinese.Add(ResourceType.AdvancedWoodenBoat, "高级木船");
        ResourceChinese.Add(ResourceType.SteamAdvancedWoodenBoat, "蒸汽高级木船");
        ResourceChinese.Add(ResourceType.MotorAdvancedWoodenBoat, "电机高级木船");
        ResourceChinese.Add(ResourceType.BatteryAdvancedWoodenBoat, "蓄电池高级木船");
        ResourceChinese.Add(ResourceType.Ironclad, "铁甲舰");
        ResourceChinese.Add(ResourceType.SteamIronclad, "蒸汽铁甲舰");
        ResourceChinese.Add(ResourceType.MotorIronclad, "电机铁甲舰");
        ResourceChinese.Add(ResourceType.BatteryMotorIronclad, "蓄电池电机铁甲舰");
        ResourceChinese.Add(ResourceType.DualMotorIronclad, "双电机铁甲舰");
        ResourceChinese.Add(ResourceType.DualMotorBatteryIronclad, "双电机蓄电池铁甲舰");
        ResourceChinese.Add(ResourceType.WeatherShip, "测风船（木船）");
        ResourceChinese.Add(ResourceType.WeatherShipFromSteamAdvanced, "测风船（蒸汽高级）");
        ResourceChinese.Add(ResourceType.WeatherShipFromMotorAdvanced, "测风船（电机高级）");
        ResourceChinese.Add(ResourceType.WeatherShipFromBatteryAdvanced, "测风船（蓄电池高级）");
        ResourceChinese.Add(ResourceType.WeatherShipFromSteamIronclad, "测风船（蒸汽铁甲）");
        ResourceChinese.Add(ResourceType.WeatherShipFromMotorIronclad, "测风船（电机铁甲）");
        ResourceChinese.Add(ResourceType.WeatherShipFromBatteryMotorIronclad, "测风船（蓄电池电机铁甲）");
        ResourceChinese.Add(ResourceType.WeatherShipFromDualMotorIronclad, "测风船（双电机铁甲）");
        ResourceChinese.Add(ResourceType.WeatherShipFromDualMotorBatteryIronclad, "测风船（双电机蓄电池铁甲）");
        ResourceChinese.Add(ResourceType.SolarPanel, "太阳能板");
        ResourceChinese.Add(ResourceType.StoneAxe, "石斧");
        ResourceChinese.Add(ResourceType.StonePickaxe, "石镐");
        ResourceChinese.Add(ResourceType.IronAxe, "铁斧");
        ResourceChinese.Add(ResourceType.IronPickaxe, "铁镐");
        ResourceChinese.Add(ResourceType.Saw, "锯");
        ResourceChinese.Add(ResourceType.CoinCopper, "铜币");
        ResourceChinese.Add(ResourceType.CoinAluminum, "铝币");
        ResourceChinese.Add(ResourceType.CoinSilver, "银币");
        ResourceChinese.Add(ResourceType.CoinMold, "铸币模具");
        ResourceChinese.Add(ResourceType.Pork, "猪肉");
        ResourceChinese.Add(ResourceType.Beef, "牛肉");
        ResourceChinese.Add(ResourceType.Milk, "牛奶");
        ResourceChinese.Add(ResourceType.Leather, "皮革");
        ResourceChinese.Add(ResourceType.Population, "人口");
        ResourceChinese.Add(ResourceType.IronOxide, "氧化铁");
        ResourceChinese.Add(ResourceType.Quicklime, "生石灰");
        ResourceChinese.Add(ResourceType.Charcoal, "木炭");
        ResourceChinese.Add(ResourceType.Water, "水");
        ResourceChinese.Add(ResourceType.Oxygen, "氧气");
        ResourceChinese.Add(ResourceType.Seawater, "海水");
        ResourceChinese.Add(ResourceType.Benzene, "苯");
        ResourceChinese.Add(ResourceType.Meat, "肉");
        ResourceChinese.Add(ResourceType.Fish, "鱼");
        ResourceChinese.Add(ResourceType.Steel, "钢");
        ResourceChinese.Add(ResourceType.Cannon, "火炮");
        ResourceChinese.Add(ResourceType.Cannonball, "炮弹");
}
		
		/// <summary>
		/// Assigned only by the static constructor. RefreshState and ProcessStateUpdate read it
		/// after Enum.TryParse on a server type name. Names missing from it fall back to the raw
		/// server string.
		/// </summary>
		private static Dictionary<ResourceType, string> ResourceChinese;

		/// <summary>
		/// Order matters. Controls must exist before TryAutoLogin writes labels, and TryAutoLogin
		/// may already start both streams, in which case the later StartSSE calls hit their guards
		/// and return.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();
			// Outside the existing reason, eight leaves six connections for polling, actions and
			// dialogs. Both stream loops hold theirs open indefinitely.
			ServicePointManager.DefaultConnectionLimit = 8;   // 两个事件流各占一个连接，请求仍需空闲连接
			// 5000 ms between polls. Each poll makes two requests: state, then messages.
			refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
			// The check runs on the UI thread, but isRefreshing is set inside the worker. Two
			// ticks close together could therefore both queue work before the flag is set.
			refreshTimer.Tick += (s, e) => { if (!isRefreshing) ThreadPool.QueueUserWorkItem(_ => { isRefreshing = true; RefreshState(); RefreshMessages(); isRefreshing = false; }); };
			refreshTimer.Start();
			// Runs synchronously inside the constructor, so a slow or unreachable proxy delays the
			// window appearing by up to the 30-second request timeout.
			TryAutoLogin();
			// Deferred until the form is shown, so the list box has a window handle.
			// RefreshNationList then runs on a pool thread and marshals its update with Invoke.
			Shown += (s, e) => ThreadPool.QueueUserWorkItem(_ => RefreshNationList());
			// The map stream needs no login, so it starts right away. The state loop it pairs with
			// waits in 5-second sleeps until currentUsername is set.
			StartSSEMap();
			StartSSEState();
		}
		
		/// <summary>
		/// Auto-login from the saved username file. A server "error" reply deletes the file so the
		/// next start does not retry. Any exception, network or parsing, is swallowed and leaves
		/// the client logged out with the file kept.
		/// </summary>
		private void TryAutoLogin()
		{
			if (File.Exists(usernameFile))
			{
				string username = File.ReadAllText(usernameFile).Trim();
				if (!string.IsNullOrEmpty(username))
				{
					var data = new Dictionary<string, object>();
					data["action"] = "login";
					data["username"] = username;
					try
					{
						string resp = RequestProxy(data);
						var result = serializer.Deserialize<Dictionary<string, object>>(resp);
						// Only an explicit error key removes the saved name. A timeout lands in
						// the empty catch instead, so a temporary outage does not forget the user.
						if (result.ContainsKey("error"))
						{
							File.Delete(usernameFile);
						}
						else
						{
							currentUsername = username;
							// The `as` cast yields null if the server sends a non-string nation.
							// The label then shows just the prefix.
							string nation = result["nation"] as string;
							lblPlayer.Text = "玩家: " + currentUsername;
							lblNation.Text = "国家: " + nation;
							// These calls run on the UI thread during construction, before the
							// window handle exists. InvokeRequired is false then, so the updates
							// are applied directly.
							RefreshNationList();
							RefreshState();
							StartSSEMap();
							StartSSEState();
						}
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Builds the whole window with absolute coordinates. Action buttons are laid out by a
		/// shared x/y cursor: each button advances x by 80, and once x exceeds 550 it wraps to x=10
		/// and y+30. Each section starts with "x = 10; y += 30". Dialog-driven buttons (boats,
		/// weather ship, war, bombing, troop counts) map a chosen label to a server parameter
		/// before calling DoAction. The troop buttons fetch state first so the input range uses
		/// live counts. Controls are added to the form at the end with AddRange.
		/// </summary>
		private void InitializeComponent()
		{
			Text = "国家争霸赛 联机客户端";
			Size = new Size(1500, 1050);
			StartPosition = FormStartPosition.CenterScreen;

			int topMargin = 10;
			// 服务器地址行
			var lblUrl = new Label { Text = "代理地址:", Location = new Point(10, topMargin), AutoSize = true };
			txtServerUrl = new TextBox { Text = serverUrl, Location = new Point(80, topMargin - 3), Width = 400 };
			var btnSetUrl = new Button { Text = "设置", Location = new Point(490, topMargin - 3) };
			btnSetUrl.Click += (s, e) => serverUrl = txtServerUrl.Text;
			topMargin += 25;

			// 注册/登录按钮
			var btnUsernameRegister = new Button { Text = "用户名注册", Location = new Point(10, topMargin) };
			btnUsernameRegister.Click += BtnUsernameRegister_Click;
			this.Controls.Add(btnUsernameRegister);

			var btnUsernameLogin = new Button { Text = "用户名登录", Location = new Point(120, topMargin) };
			btnUsernameLogin.Click += BtnUsernameLogin_Click;
			this.Controls.Add(btnUsernameLogin);
			topMargin += 35;

			lblNation = new Label { Text = "国家: 无", Location = new Point(200, 65), AutoSize = true };
			this.Controls.Add(lblNation);

			lblPlayer = new Label { Text = "未登录", Location = new Point(200, 40), AutoSize = true };

			// 民心
			lblMorale = new Label { Text = "民心:0 军心:0 威望:0 权利:0", Location = new Point(1100, 55), AutoSize = true };

			// 总兵、有效战力、混乱状态
			lblTroops = new Label { Text = "普通兵:0 精兵:0", Location = new Point(1100, 75), AutoSize = true, ForeColor = Color.Black };
			lblTotalTroops = new Label { Text = "总兵:0", Location = new Point(1100, 95), AutoSize = true };
			lblEffectivePower = new Label { Text = "有效战力:0.00", Location = new Point(1100, 115), AutoSize = true };
			lblChaosStatus = new Label { Text = "状态:正常", Location = new Point(1100, 135), AutoSize = true, ForeColor = Color.Green };
			lblTreasury = new Label { Text = "国库：铜0 铝0 银0", Location = new Point(1100, 155), AutoSize = true, Font = new Font("微软雅黑", 10, FontStyle.Bold), ForeColor = Color.Black };

			lblActionsRound = new Label { Text = "本轮行动: 0/0", Location = new Point(1100, 175), AutoSize = true };
			lblActionsSlot = new Label { Text = "本时间点: 0/0", Location = new Point(1100, 195), AutoSize = true };
			this.Controls.Add(lblActionsRound);
			this.Controls.Add(lblActionsSlot);

			lblGameTime = new Label { Text = "游戏时间: 计算中...", Location = new Point(10, 65), AutoSize = true, Font = new Font("宋体", 10, FontStyle.Bold) };
			var lblList = new Label { Text = "国家列表", Location = new Point(10, 85), AutoSize = true };
			lbNations = new ListBox { Location = new Point(10, 100), Size = new Size(200, 115), ScrollAlwaysVisible = true, HorizontalScrollbar = true };
			lbNations.HorizontalScrollbar = true;

			// 资源/操作/消息面板
			var grpRes = new GroupBox { Text = "资源/建筑/工具", Location = new Point(220, 90), Size = new Size(250, 120) };
			txtResources = new RichTextBox { Location = new Point(5, 20), Size = new Size(240, 90), ReadOnly = true };
			txtResources.Font = new Font("微软雅黑", 9);
			grpRes.Controls.Add(txtResources);
			var grpOps = new GroupBox { Text = "操作队列", Location = new Point(480, 90), Size = new Size(250, 120) };
			txtOperations = new RichTextBox { Location = new Point(5, 20), Size = new Size(240, 90), ReadOnly = true };
			txtOperations.Font = new Font("微软雅黑", 9);
			grpOps.Controls.Add(txtOperations);
			var grpMsg = new GroupBox { Text = "系统消息", Location = new Point(740, 90), Size = new Size(250, 120) };
			lbMessages = new ListBox { Location = new Point(5, 20), Size = new Size(240, 90), HorizontalScrollbar = true };
			grpMsg.Controls.Add(lbMessages);

			// 按钮
			btnRefresh = new Button { Text = "刷新", Location = new Point(1000, 90) };
			btnRefresh.Click += (s, e) => {
				if (!isRefreshing)
					ThreadPool.QueueUserWorkItem(_ => {
						isRefreshing = true;
						RefreshState();
						RefreshMessages();
						isRefreshing = false;
					});
			};
			btnTax = new Button { Text = "收税", Location = new Point(1000, 120) };
			btnTax.Click += BtnTax_Click;
			btnDelete = new Button { Text = "删除行动", Location = new Point(1000, 150) };
			btnDelete.Click += BtnDelete_Click;
			btnShutdown = new Button { Text = "停工", Location = new Point(1000, 180) };
			btnShutdown.Click += (s, e) => DoAction("shutdown", "all");
			btnResume = new Button { Text = "复工", Location = new Point(1000, 210) };
			btnResume.Click += (s, e) => DoAction("resume", "all");

			// 地图
			mapPictureBox = new PictureBox { Location = new Point(10, 240), Size = new Size(864, 720), BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Green };

			// 操作面板
			grpActions = new GroupBox { Text = "操作", Location = new Point(884, 240), Size = new Size(570, 750) };

			// 采集按钮
			int x = 10, y = 20;
			AddActionButton("采木头", "collect", "Wood", ref x, ref y);
			AddActionButton("采石头", "collect", "Stone", ref x, ref y);
			AddActionButton("采粘土", "collect", "Clay", ref x, ref y);
			AddActionButton("采煤炭", "collect", "Coal", ref x, ref y);
			AddActionButton("采沙子", "collect", "Sand", ref x, ref y);
			AddActionButton("采石灰", "collect", "Lime", ref x, ref y);
			AddActionButton("采铁矿", "collect", "IronOre", ref x, ref y);
			AddActionButton("采铜矿", "collect", "CopperOre", ref x, ref y);
			AddActionButton("采铝矿", "collect", "AluminumOre", ref x, ref y);
			AddActionButton("采银矿", "collect", "SilverOre", ref x, ref y);
			AddActionButton("采钨矿", "collect", "TungstenOre", ref x, ref y);
			AddActionButton("采磁铁矿", "collect", "Magnetite", ref x, ref y);
			AddActionButton("采冰晶石", "collect", "Cryolite", ref x, ref y);
			AddActionButton("采独居石", "collect", "Monazite", ref x, ref y);
			AddActionButton("采硝石", "collect", "Saltpeter", ref x, ref y);
			AddActionButton("采硫磺", "collect", "Sulfur", ref x, ref y);
			AddActionButton("采硅", "collect", "Silicon", ref x, ref y);
			AddActionButton("采锌矿", "collect", "ZincOre", ref x, ref y);
			AddActionButton("采铅矿", "collect", "LeadOre", ref x, ref y);
			AddActionButton("采铬矿", "collect", "Chromite", ref x, ref y);
			AddActionButton("采汞矿", "collect", "MercuryOre", ref x, ref y);
			AddActionButton("采镍矿", "collect", "NickelOre", ref x, ref y);
			AddActionButton("采锰矿", "collect", "ManganeseOre", ref x, ref y);
			AddActionButton("采软锰矿", "collect", "Pyrolusite", ref x, ref y);
			AddActionButton("采金刚石", "collect", "Diamond", ref x, ref y);
			AddActionButton("采胆矾", "collect", "Chalcanthite", ref x, ref y);
			AddActionButton("采绿矾", "collect", "Copperas", ref x, ref y);
			x = 10; y += 30;
			// 冶炼按钮
			AddActionButton("炼铁", "smelt", "IronOre", ref x, ref y);
			AddActionButton("炼铜", "smelt", "CopperOre", ref x, ref y);
			AddActionButton("炼银", "smelt", "SilverOre", ref x, ref y);
			AddActionButton("炼铅", "smelt", "LeadOre", ref x, ref y);
			AddActionButton("炼铬", "smelt", "Chromite", ref x, ref y);
			AddActionButton("炼镍", "smelt", "NickelOre", ref x, ref y);
			AddActionButton("炼汞", "smelt", "MercuryOre", ref x, ref y);
			AddActionButton("炼钨", "smelt", "TungstenOre", ref x, ref y);
			AddActionButton("炼锰", "smelt", "ManganeseOre", ref x, ref y);
			AddActionButton("炼锌", "smelt", "ZincOre", ref x, ref y);
			AddActionButton("炼铝", "smelt", "AluminumOre", ref x, ref y);
			x = 10; y += 30;
			// 工具按钮
			AddActionButton("石斧", "build", "StoneAxe", ref x, ref y);
			AddActionButton("石镐", "build", "StonePickaxe", ref x, ref y);
			AddActionButton("铁斧", "build", "IronAxe", ref x, ref y);
			AddActionButton("铁镐", "build", "IronPickaxe", ref x, ref y);
			AddActionButton("锯", "build", "Saw", ref x, ref y);
			AddActionButton("钻头", "build", "Drill", ref x, ref y);
			var btnWoodBoat = new Button { Text = "木船", Location = new Point(x, y), Size = new Size(75, 25) };
			btnWoodBoat.Click += (s, ev) => DoAction("build", "WoodenBoat");
			grpActions.Controls.Add(btnWoodBoat);
			x += 80; if (x > 550) { x = 10; y += 30; }
			var btnAdvBoat = new Button { Text = "高级木船", Location = new Point(x, y), Size = new Size(75, 25) };
			btnAdvBoat.Click += (s, ev) => {
				string[] members = { "普通高级木船", "蒸汽高级木船", "电机高级木船", "蓄电池高级木船", "取消" };
				string sel = ShowSelectionDialog("选择高级木船类型", members);
				if (sel == null || sel == "取消") return;
				string param = "";
				if (sel == "普通高级木船") param = "AdvancedWoodenBoat";
				else if (sel == "蒸汽高级木船") param = "SteamAdvancedWoodenBoat";
				else if (sel == "电机高级木船") param = "MotorAdvancedWoodenBoat";
				else if (sel == "蓄电池高级木船") param = "BatteryAdvancedWoodenBoat";
				DoAction("build", param);
			};
			grpActions.Controls.Add(btnAdvBoat);
			x += 80; if (x > 550) { x = 10; y += 30; }
			var btnIronclad = new Button { Text = "铁甲舰", Location = new Point(x, y), Size = new Size(75, 25) };
			btnIronclad.Click += (s, ev) => {
				string[] members = { "蒸汽铁甲舰", "电机铁甲舰", "蓄电池电机铁甲舰", "双电机铁甲舰", "双电机蓄电池铁甲舰", "取消" };
				string sel = ShowSelectionDialog("选择铁甲舰类型", members);
				if (sel == null || sel == "取消") return;
				string param = "";
				if (sel == "蒸汽铁甲舰") param = "SteamIronclad";
				else if (sel == "电机铁甲舰") param = "MotorIronclad";
				else if (sel == "蓄电池电机铁甲舰") param = "BatteryMotorIronclad";
				else if (sel == "双电机铁甲舰") param = "DualMotorIronclad";
				else if (sel == "双电机蓄电池铁甲舰") param = "DualMotorBatteryIronclad";
				DoAction("build", param);
			};
			grpActions.Controls.Add(btnIronclad);
			x += 80; if (x > 550) { x = 10; y += 30; }
			var btnWeather = new Button { Text = "测风船", Location = new Point(x, y), Size = new Size(75, 25) };
			btnWeather.Click += (s, ev) => {
				string[] options = { "用木船", "用普通高级木船", "用蒸汽高级木船", "用电机高级木船", "用蓄电池高级木船", "用蒸汽铁甲舰", "用电机铁甲舰", "用蓄电池电机铁甲舰", "用双电机铁甲舰", "用双电机蓄电池铁甲舰", "取消" };
				string sel = ShowSelectionDialog("选择测风船母船类型", options);
				if (sel == null || sel == "取消") return;
				string param = "";
				if (sel == "用木船") param = "WeatherShip";
				else if (sel == "用普通高级木船") param = "WeatherShip";
				else if (sel == "用蒸汽高级木船") param = "WeatherShipFromSteamAdvanced";
				else if (sel == "用电机高级木船") param = "WeatherShipFromMotorAdvanced";
				else if (sel == "用蓄电池高级木船") param = "WeatherShipFromBatteryAdvanced";
				else if (sel == "用蒸汽铁甲舰") param = "WeatherShipFromSteamIronclad";
				else if (sel == "用电机铁甲舰") param = "WeatherShipFromMotorIronclad";
				else if (sel == "用蓄电池电机铁甲舰") param = "WeatherShipFromBatteryMotorIronclad";
				else if (sel == "用双电机铁甲舰") param = "WeatherShipFromDualMotorIronclad";
				else if (sel == "用双电机蓄电池铁甲舰") param = "WeatherShipFromDualMotorBatteryIronclad";
				DoAction("build", param);
			};
			grpActions.Controls.Add(btnWeather);

			x += 80; if (x > 550) { x = 10; y += 30; }
			AddActionButton("窑", "build", "Kiln", ref x, ref y);
			AddActionButton("高炉", "build", "BlastFurnace", ref x, ref y);
			AddActionButton("熔炉", "build", "Smelter", ref x, ref y);
			AddActionButton("织布机", "build", "Loom", ref x, ref y);
			AddActionButton("木房", "build", "WoodenHouse", ref x, ref y);
			AddActionButton("木石房", "build", "StoneWoodHouse", ref x, ref y);
			AddActionButton("蒸汽机", "build", "SteamEngine", ref x, ref y);
			AddActionButton("电机", "build", "Motor", ref x, ref y);
			AddActionButton("导线开关", "build", "WireSwitch", ref x, ref y);
			AddActionButton("风轮", "build", "WindWheel", ref x, ref y);
			AddActionButton("塔架", "build", "Tower", ref x, ref y);
			AddActionButton("风力发电机", "build", "WindGenerator", ref x, ref y);
			AddActionButton("黑火药", "build", "Gunpowder", ref x, ref y);
			AddActionButton("木桶", "build", "WoodenBucket", ref x, ref y);
			AddActionButton("铁桶", "build", "IronBucket", ref x, ref y);
			AddActionButton("麻布", "build", "LinenCloth", ref x, ref y);
			AddActionButton("风向袋", "build", "WindSock", ref x, ref y);
			AddActionButton("轮毂", "build", "Hub", ref x, ref y);
			AddActionButton("风杯", "build", "WindCup", ref x, ref y);
			AddActionButton("百叶箱", "build", "ThermometerScreen", ref x, ref y);
			AddActionButton("冷凝管", "build", "Condenser", ref x, ref y);
			AddActionButton("玻璃", "build", "Glass", ref x, ref y);
			AddActionButton("温度计", "build", "Thermometer", ref x, ref y);
			AddActionButton("石磨", "build", "Millstone", ref x, ref y);
			AddActionButton("面粉产品", "build", "FlourProduct", ref x, ref y);
			AddActionButton("炸药包", "build", "ExplosivePack", ref x, ref y);
			AddActionButton("太阳能板", "build", "SolarPanel", ref x, ref y);
			AddActionButton("二氧化锰", "build", "ManganeseDioxide", ref x, ref y);
			AddActionButton("锌锰电池", "build", "ZincManganeseBattery", ref x, ref y);
			AddActionButton("蓄电池", "build", "Accumulator", ref x, ref y);
			AddActionButton("不锈钢", "build", "StainlessSteel", ref x, ref y);
			AddActionButton("电解池", "build", "Electrolyzer", ref x, ref y);
			AddActionButton("小储水罐", "build", "SmallWaterTank", ref x, ref y);
			AddActionButton("储水罐", "build", "WaterTank", ref x, ref y);
			AddActionButton("大储水罐", "build", "LargeWaterTank", ref x, ref y);
			AddActionButton("湿度计", "build", "Hygrometer", ref x, ref y);
			AddActionButton("雨量计", "build", "RainGauge", ref x, ref y);
			AddActionButton("钨丝", "build", "TungstenFilament", ref x, ref y);
			AddActionButton("灯泡", "build", "Bulb", ref x, ref y);
			AddActionButton("面包", "build", "Bread", ref x, ref y);
			AddActionButton("一级伐木场", "build", "Lumbermill1", ref x, ref y);
			AddActionButton("一级采石场", "build", "Quarry1", ref x, ref y);
			AddActionButton("二级伐木场", "build", "Lumbermill2", ref x, ref y);
			AddActionButton("二级采石场", "build", "Quarry2", ref x, ref y);
			AddActionButton("一级化工厂", "build", "ChemicalPlant1", ref x, ref y);
			AddActionButton("测风气象站", "build", "WeatherStationWind", ref x, ref y);
			AddActionButton("温湿度测站", "build", "WeatherStationTempHum", ref x, ref y);
			AddActionButton("铸币模具", "build", "CoinMold", ref x, ref y);
			AddActionButton("锯木厂", "build", "Sawmill", ref x, ref y);
			AddActionButton("切石机", "build", "StoneCutter", ref x, ref y);
			AddActionButton("铸造厂", "build", "Foundry", ref x, ref y);
			AddActionButton("轧钢厂", "build", "RollingMill", ref x, ref y);

			// 化工按钮
			x = 10; y += 30;
			AddActionButton("硫酸", "chemical", "硫酸", ref x, ref y);
			AddActionButton("硝酸", "chemical", "硝酸", ref x, ref y);
			AddActionButton("氢气", "chemical", "氢气", ref x, ref y);
			AddActionButton("溴", "chemical", "溴", ref x, ref y);
			AddActionButton("甲烷", "chemical", "甲烷", ref x, ref y);
			AddActionButton("一溴甲烷", "chemical", "一溴甲烷", ref x, ref y);
			AddActionButton("甲苯", "chemical", "甲苯", ref x, ref y);
			AddActionButton("TNT", "chemical", "TNT", ref x, ref y);

			//种植
			x = 10; y += 30;
			AddActionButton("种春小麦", "plant", "SpringWheat", ref x, ref y);
			AddActionButton("种冬小麦", "plant", "WinterWheat", ref x, ref y);
			AddActionButton("种亚麻", "plant", "Linen", ref x, ref y);
			AddActionButton("种白菜", "plant", "Cabbage", ref x, ref y);

			// 加工
			x = 10; y += 30;
			AddActionButton("磨面粉", "mill", "Flour", ref x, ref y);
			AddActionButton("发酵面糊", "ferment", "", ref x, ref y);
			AddActionButton("猎野猪", "hunt", "野猪", ref x, ref y);
			AddActionButton("猎野牛", "hunt", "野牛", ref x, ref y);
			AddActionButton("驯狼", "tame", "狼", ref x, ref y);
			AddActionButton("驯野猫", "tame", "野猫", ref x, ref y);

			// 民心行动
			x = 10; y += 30;
			AddActionButton("娱乐", "morale", "娱乐", ref x, ref y);
			AddActionButton("演练", "morale", "演练", ref x, ref y);
			AddActionButton("监督", "morale", "监督", ref x, ref y);
			AddActionButton("清扫", "morale", "清扫", ref x, ref y);
			AddActionButton("团结军民", "morale", "团结军民", ref x, ref y);
			AddActionButton("阅兵仪式", "morale", "阅兵仪式", ref x, ref y);
			AddActionButton("访问民间", "morale", "访问民间", ref x, ref y);
			AddActionButton("大赦天下", "morale", "大赦天下", ref x, ref y);
			AddActionButton("取缔权臣", "morale", "取缔权臣", ref x, ref y);
			AddActionButton("开国大典", "morale", "开国大典", ref x, ref y);

			// 铸币按钮
			x = 10; y += 30;
			AddActionButton("铸铜币", "castcoin", "CoinCopper", ref x, ref y);
			AddActionButton("铸铝币", "castcoin", "CoinAluminum", ref x, ref y);
			AddActionButton("铸银币", "castcoin", "CoinSilver", ref x, ref y);

			// 备战/宣战
			var btnPrepareWar = new Button { Text = "备战", Location = new Point(x, y), Size = new Size(75, 25) };
			btnPrepareWar.Click += (s, ev) => { string[] names = GetNationList(); string sel = ShowMultiSelectDialog("选择备战国家（可多选）", names); if (!string.IsNullOrEmpty(sel)) DoAction("prepareWar", sel); };
			grpActions.Controls.Add(btnPrepareWar);
			x += 80;
			var btnDeclareWar = new Button { Text = "宣战", Location = new Point(x, y), Size = new Size(75, 25) };
			btnDeclareWar.Click += (s, ev) => { string[] names = GetNationList(); string sel = ShowMultiSelectDialog("选择宣战国家（可多选）", names); if (!string.IsNullOrEmpty(sel)) DoAction("declareWar", sel); };
			grpActions.Controls.Add(btnDeclareWar);
			x += 80;
			var btnAttackNormal = new Button { Text = "普通进攻", Location = new Point(x, y), Size = new Size(75, 25) };
			btnAttackNormal.Click += (s, ev) => { string declared = GetDeclaredNations(); if (string.IsNullOrEmpty(declared)) { MessageBox.Show("没有已宣战的国家"); return; } string sel = ShowSingleSelectDialog("选择进攻国家（只能从宣战列表）", declared.Split(',')); if (!string.IsNullOrEmpty(sel)) DoAction("attack_normal", sel); };
			grpActions.Controls.Add(btnAttackNormal);
			x += 80;

			// 制造火炮/炮弹
			x = 10; y += 30;
			AddActionButton("造火炮", "manufacture", "Cannon", ref x, ref y);
			AddActionButton("造炮弹", "manufacture", "Cannonball", ref x, ref y);

			// 轰炸
			var btnBomb = new Button { Text = "轰炸", Location = new Point(x, y), Size = new Size(75, 25) };
			btnBomb.Click += (s, ev) => { string declared = GetDeclaredNations(); if (string.IsNullOrEmpty(declared)) { MessageBox.Show("没有已宣战的国家"); return; } string sel = ShowSingleSelectDialog("选择轰炸国家（只能从宣战列表）", declared.Split(',')); if (!string.IsNullOrEmpty(sel)) { string[] options = { "炸药包 (消耗2)", "TNT (消耗2)", "取消" }; string bomb = ShowSelectionDialog("选择轰炸方式", options); if (bomb == null || bomb == "取消") return; string param = bomb.Contains("炸药包") ? "explosive" : "tnt"; DoAction("attack_bomb", sel + "|" + param); } };
			grpActions.Controls.Add(btnBomb);
			x += 80;

			// 发射火炮
			var btnCannon = new Button { Text = "发射火炮", Location = new Point(x, y), Size = new Size(75, 25) };
			btnCannon.Click += (s, ev) => { string declared = GetDeclaredNations(); if (string.IsNullOrEmpty(declared)) { MessageBox.Show("没有已宣战的国家"); return; } string sel = ShowSingleSelectDialog("选择炮击国家（只能从宣战列表）", declared.Split(',')); if (!string.IsNullOrEmpty(sel)) DoAction("fire_cannon", sel); };
			grpActions.Controls.Add(btnCannon);
			x += 80;

			// 裁兵、养精兵、撤销精兵
			var btnReduce = new Button { Text = "裁兵", Location = new Point(x, y), Size = new Size(75, 25) };
			btnReduce.Click += (s, ev) => {
				// 获取当前总兵数
				var data = new Dictionary<string, object>();
				data["action"] = "state";
				data["currentUsername"] = currentUsername;
				string resp;
				try { resp = RequestProxy(data); } catch { MessageBox.Show("无法获取状态，请重试"); return; }
				var result = serializer.Deserialize<Dictionary<string, object>>(resp);
				if (result.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }
				var state = result["State"] as Dictionary<string, object>;
				int normal = state.ContainsKey("NormalTroops") ? Convert.ToInt32(state["NormalTroops"]) : 0;
				int elite = state.ContainsKey("EliteTroops") ? Convert.ToInt32(state["EliteTroops"]) : 0;
				int total = normal + elite;
				string input = Microsoft.VisualBasic.Interaction.InputBox($"输入要裁撤的士兵数量（1-{total}）", "裁兵", "1");
				int count;
				if (int.TryParse(input, out count) && count >= 1 && count <= total)
					DoAction("reduce_troops", count.ToString());
				else
					MessageBox.Show($"请输入1到{total}之间的有效数字");
			};
			grpActions.Controls.Add(btnReduce);
			x += 80;

			var btnTrainElite = new Button { Text = "养精兵", Location = new Point(x, y), Size = new Size(75, 25) };
			btnTrainElite.Click += (s, ev) => {
				var data = new Dictionary<string, object>();
				data["action"] = "state";
				data["currentUsername"] = currentUsername;
				string resp;
				try { resp = RequestProxy(data); } catch { MessageBox.Show("无法获取状态，请重试"); return; }
				var result = serializer.Deserialize<Dictionary<string, object>>(resp);
				if (result.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }
				var state = result["State"] as Dictionary<string, object>;
				int normal = state.ContainsKey("NormalTroops") ? Convert.ToInt32(state["NormalTroops"]) : 0;
				string input = Microsoft.VisualBasic.Interaction.InputBox($"输入要训练为精兵的普通兵数量（1-{normal}）", "养精兵", "1");
				int count;
				if (int.TryParse(input, out count) && count >= 1 && count <= normal)
					DoAction("train_elite", count.ToString());
				else
					MessageBox.Show($"请输入1到{normal}之间的有效数字");
			};
			grpActions.Controls.Add(btnTrainElite);
			x += 80;

			var btnCancelElite = new Button { Text = "撤销精兵", Location = new Point(x, y), Size = new Size(75, 25) };
			btnCancelElite.Click += (s, ev) => {
				var data = new Dictionary<string, object>();
				data["action"] = "state";
				data["currentUsername"] = currentUsername;
				string resp;
				try { resp = RequestProxy(data); } catch { MessageBox.Show("无法获取状态，请重试"); return; }
				var result = serializer.Deserialize<Dictionary<string, object>>(resp);
				if (result.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }
				var state = result["State"] as Dictionary<string, object>;
				int elite = state.ContainsKey("EliteTroops") ? Convert.ToInt32(state["EliteTroops"]) : 0;
				string input = Microsoft.VisualBasic.Interaction.InputBox($"输入要降为普通兵的精兵数量（1-{elite}）", "撤销精兵", "1");
				int count;
				if (int.TryParse(input, out count) && count >= 1 && count <= elite)
					DoAction("cancel_elite", count.ToString());
				else
					MessageBox.Show($"请输入1到{elite}之间的有效数字");
			};
			grpActions.Controls.Add(btnCancelElite);
			x += 80;
			if (x > 550) { x = 10; y += 30; }

			var btnRecruit = new Button { Text = "征兵", Location = new Point(x, y), Size = new Size(75, 25) };
			btnRecruit.Click += BtnRecruit_Click;
			grpActions.Controls.Add(btnRecruit);
			x += 80;
			if (x > 550) { x = 10; y += 30; }

			// 添加所有控件
			this.Controls.AddRange(new Control[] {
				lblUrl, txtServerUrl, btnSetUrl,
				lblPlayer, lblNation, lblMorale, lblTroops, lblTotalTroops, lblEffectivePower, lblChaosStatus, lblTreasury,
				lblMorale, lblGameTime, lblList,
				lbNations, grpRes, grpOps, grpMsg,
				btnRefresh, btnTax, btnDelete, btnShutdown, btnResume,
				mapPictureBox, grpActions
			});
		}

// 获取空闲国家列表
private string[] GetFreeNationList()
{
    // Same "nations" request as RefreshNationList but without a try block, so network or parse
    // exceptions reach the caller.
    var data = new Dictionary<string, object>();
    data["action"] = "nations";
    string resp = RequestProxy(data);
    var nations = serializer.Deserialize<List<Dictionary<string, object>>>(resp);
    // A nation counts as free when its playerUsername is JSON null. Only the names are returned,
    // in server order.
    return nations.Where(n => n["playerUsername"] == null).Select(n => n["name"].ToString()).ToArray();
}

		/// <summary>
		/// Places one button at the caller's cursor and moves the cursor by ref. Example: x=490
		/// becomes 570, which exceeds 550, so the next button goes to x=10 and y+30. The lambda
		/// captures this call's actionType and param, so each button sends its own pair.
		/// </summary>
		private void AddActionButton(string text, string actionType, string param, ref int x, ref int y)
		{
			var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(75, 25) };
			btn.Click += (s, e) => DoAction(actionType, param);
			grpActions.Controls.Add(btn);
			x += 80;
			if (x > 550) { x = 10; y += 30; }
		}

		/// <summary>
		/// Synchronous JSON POST to serverUrl that returns the raw response body. It blocks the
		/// calling thread, so callers on the UI thread freeze the window while it waits.
		/// </summary>
		private string RequestProxy(Dictionary<string, object> data)
		{
			string json = serializer.Serialize(data);
			var req = (HttpWebRequest)WebRequest.Create(serverUrl);
			req.Method = "POST";
			req.ContentType = "application/json";
			// 30 seconds for getting the request stream and the response. A timeout surfaces as
			// WebException.
			req.Timeout = 30000;
			using (var stream = req.GetRequestStream())
			{
				byte[] bytes = Encoding.UTF8.GetBytes(json);
				stream.Write(bytes, 0, bytes.Length);
			}
			// GetResponse throws WebException for HTTP error status codes as well as network
			// failures. An error reply therefore never reaches the JSON parsing in callers; it
			// goes to their catch blocks.
			using (var resp = (HttpWebResponse)req.GetResponse())
			using (var sr = new StreamReader(resp.GetResponseStream()))
				return sr.ReadToEnd();
		}

private string GetBaseUrl()
{
    // 去除路径 /api/proxy，保留根地址
    string url = txtServerUrl.Text.Trim();
    if (url.EndsWith("/api/proxy")) return url.Substring(0, url.Length - "/api/proxy".Length);
    if (url.EndsWith("/api/proxy/")) return url.Substring(0, url.Length - "/api/proxy/".Length);
    return url;
}
/// <summary>
/// Same request shape as RequestProxy, including the 30-second timeout and exceptions, but it posts
/// to the given URL instead of serverUrl.
/// </summary>
private string RequestDirect(string url, Dictionary<string, object> data)
{
    string json = serializer.Serialize(data);
    var req = (HttpWebRequest)WebRequest.Create(url);
    req.Method = "POST";
    req.ContentType = "application/json";
    req.Timeout = 30000;
    using (var stream = req.GetRequestStream())
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        stream.Write(bytes, 0, bytes.Length);
    }
    using (var resp = (HttpWebResponse)req.GetResponse())
    using (var sr = new StreamReader(resp.GetResponseStream()))
        return sr.ReadToEnd();
}
/// <summary>
/// Fetches all nations on the calling thread, then builds the list on the UI thread. Errors show a
/// message box from whichever thread called.
/// </summary>
private void RefreshNationList()
{
    try
    {
        var data = new Dictionary<string, object>();
        data["action"] = "nations";
        string resp = RequestProxy(data);
        var nations = serializer.Deserialize<List<Dictionary<string, object>>>(resp);
        // The list is cleared and rebuilt wholesale, so any selection in lbNations is lost on each
        // refresh.
        Action update = () => {
                lbNations.Items.Clear();
                int maxWidth = 0;
                // Text widths are measured with the list's own font. HorizontalExtent must be set
                // by hand for the horizontal scrollbar to cover the longest line.
                using (var g = lbNations.CreateGraphics())
                {
                    foreach(var n in nations)
                    {
                        string name = n["name"] as string;
                        string player = n["playerUsername"] as string;
                        string display;
                        // A null owner marks a free nation. The current user's own nation is
                        // tagged "(我)" by comparing with currentUsername.
                        if (player == null) display = $"{name} [空闲]";
                        else if (player == currentUsername) display = $"{name} [{player} (我)]";
                        else display = $"{name} [{player}]";
                        lbNations.Items.Add(display);
                        int width = (int)g.MeasureString(display, lbNations.Font).Width;
                        if (width > maxWidth) maxWidth = width;
                    }
                }
                // Extent is the widest entry in pixels. For an empty list it stays 0.
                lbNations.HorizontalExtent = maxWidth;
            };
        // Pool threads marshal the update with Invoke and wait for it. The UI thread runs it
        // directly.
        if (lbNations.InvokeRequired) lbNations.Invoke(update); else update();
    }
    catch(Exception ex) { MessageBox.Show("刷新国家列表失败：" + ex.Message); }
}

		/// <summary>
		/// Polls the server's message list and replaces lbMessages with it. Every failure is
		/// swallowed so the timer loop goes on quietly when the proxy is down.
		/// </summary>
		private void RefreshMessages()
		{
			try
			{
				var data = new Dictionary<string, object>();
				data["action"] = "message";

				string resp = RequestProxy(data);
				// The reply must be a JSON array of strings. Any other shape throws into the empty
				// catch, leaving the old messages on screen.
				var msgs = serializer.Deserialize<List<string>>(resp);
				// 更新控件文本
				Action update = () => {
						lbMessages.Items.Clear();
						foreach (var m in msgs) lbMessages.Items.Add(m);
				// 计算水平滚动宽度
				int maxWidth = 0;
				// Same width measuring as the nation list, so long messages can be scrolled
				// sideways.
				using (var g = lbMessages.CreateGraphics())
				{
					foreach (var m in msgs)
					{
						int width = (int)g.MeasureString(m, lbMessages.Font).Width;
						if (width > maxWidth) maxWidth = width;
					}
				}
				lbMessages.HorizontalExtent = maxWidth;
				};
				if (lbMessages.InvokeRequired) lbMessages.Invoke(update); else update();
			}
			catch { }
		}

		/// <summary>
		/// Registration flow: ask for a name, let the user pick one free nation, then send
		/// "register". On success it saves the name for auto-login and starts the same refreshes
		/// and streams as a login.
		/// </summary>
		private void BtnUsernameRegister_Click(object sender, EventArgs e)
{
    string username = Microsoft.VisualBasic.Interaction.InputBox("请输入要注册的用户名", "用户名注册", "");
    if (string.IsNullOrEmpty(username)) return;

    // 获取空闲国家列表
    string[] freeNations = GetFreeNationList();
    // Stops before showing an empty picker when every nation is already taken.
    if (freeNations.Length == 0)
    {
        MessageBox.Show("没有空闲国家可供选择");
        return;
    }
    // The picker returns null when closed without a double-click, so the guard below treats that
    // as cancel.
    string chosenNation = ShowSingleSelectDialog("请选择你的国家", freeNations);
    if (string.IsNullOrEmpty(chosenNation)) return;

    try
    {
        var regData = new Dictionary<string, object>();
        regData["action"] = "register";
        regData["username"] = username;
        regData["nation"] = chosenNation;
        string resp = RequestProxy(regData);
        var result = serializer.Deserialize<Dictionary<string, object>>(resp);
        if (result.ContainsKey("error"))
        {
            MessageBox.Show("注册失败: " + result["error"]);
            return;
        }
        // Written only after the server accepts, so a rejected name is never saved for auto-login.
        File.WriteAllText(usernameFile, username);
        currentUsername = username;
        lblPlayer.Text = "玩家: " + username;
        lblNation.Text = "国家: " + chosenNation;
        RefreshNationList();
        RefreshState();
            // If the constructor already started the streams, these calls return at their guards.
            // The running state loop picks up the new currentUsername on its next 5-second check.
            StartSSEMap();
            StartSSEState();
        MessageBox.Show("注册成功！");
    }
    catch (Exception ex)
    {
        MessageBox.Show("请求失败: " + ex.Message);
    }
}

		/// <summary>
		/// Login by name alone. On success it saves the name, shows the nation from the reply and
		/// starts state refresh and streams. Server errors and request exceptions are reported in
		/// message boxes.
		/// </summary>
		private void BtnUsernameLogin_Click(object sender, EventArgs e)
{
    string username = Microsoft.VisualBasic.Interaction.InputBox("请输入用户名", "用户名登录", "");
    if (string.IsNullOrEmpty(username)) return;

    try
    {
        var loginData = new Dictionary<string, object>();
        loginData["action"] = "login";
        loginData["username"] = username;
        string resp = RequestProxy(loginData);
        var result = serializer.Deserialize<Dictionary<string, object>>(resp);
        if (result.ContainsKey("error"))
        {
            MessageBox.Show("登录失败: " + result["error"]);
            return;
        }
        File.WriteAllText(usernameFile, username);
        currentUsername = username;
        string nation = result["nation"].ToString();
        lblPlayer.Text = "玩家: " + username;
        lblNation.Text = "国家: " + nation;
        RefreshNationList();
        RefreshState();
            StartSSEMap();
            StartSSEState();
        MessageBox.Show("登录成功！");
    }
    catch (Exception ex)
    {
        MessageBox.Show("请求失败: " + ex.Message);
    }
}


		// 标签引用
		private Label lblTreasury;
		/// <summary>
		/// Declared here but created in InitializeComponent. Updated only when the state object
		/// contains TotalTroops.
		/// </summary>
		private Label lblTotalTroops;
		private Label lblEffectivePower;
		/// <summary>
		/// Its text and colour change together: red for chaotic, green for normal.
		/// </summary>
		private Label lblChaosStatus;

		/// <summary>
		/// Pulls one full state snapshot with the "state" action and writes every status control
		/// from it. On the timer it runs on a pool thread; after SendAction or a delete it runs on
		/// the UI thread. Any exception, including a missing key, aborts the rest silently, so
		/// controls after the failing field keep their old values.
		/// </summary>
		private void RefreshState()
		{
			if (string.IsNullOrEmpty(currentUsername)) return;
			try
			{
				var data = new Dictionary<string, object>();
				data["action"] = "state";
				data["currentUsername"] = currentUsername;

				string resp = RequestProxy(data);
				var result = serializer.Deserialize<Dictionary<string, object>>(resp);
				// A server error leaves every control as it was, with no message.
				if (result.ContainsKey("error")) return;

				var stateObj = result["State"] as Dictionary<string, object>;
				// GameDateTime lives beside State, not inside it, so it is read from the outer
				// result.
				if (stateObj == null) return;

				// 游戏时间
				if (result.ContainsKey("GameDateTime"))
				{
					// This label is also the input of CheckAutoWageDay, which looks for a day
					// number in it.
					string gameTime = result["GameDateTime"].ToString();
					if (lblGameTime.InvokeRequired)
						lblGameTime.Invoke(new Action(() => lblGameTime.Text = "游戏时间: " + gameTime));
					else
						lblGameTime.Text = "游戏时间: " + gameTime;
				}

				// 行动限制显示
				if (stateObj.ContainsKey("MaxActionsPerRound"))
				{
					// The four limit fields are read together and assumed present once
					// MaxActionsPerRound is.
					int maxPerRound = Convert.ToInt32(stateObj["MaxActionsPerRound"]);
					int usedRound = Convert.ToInt32(stateObj["ActionsUsedThisRound"]);
					int maxPerSlot = Convert.ToInt32(stateObj["MaxActionsPerTimeSlot"]);
					int usedSlot = Convert.ToInt32(stateObj["TimeSlotActionsUsed"]);
					Action showActions = () => { lblActionsRound.Text = $"本轮行动: {usedRound}/{maxPerRound}"; lblActionsSlot.Text = $"本时间点: {usedSlot}/{maxPerSlot}"; };
					if (lblActionsRound.InvokeRequired) lblActionsRound.Invoke(showActions); else showActions();
				}

				// 资源列表
				string resText = "";
				// Each entry is expected to hold Type and Amount. Zero and negative amounts are
				// left out of the text.
				var rs = stateObj["ResourceList"] as ArrayList;
				if (rs != null)
				{
					foreach (var o in rs)
					{
						var r = o as Dictionary<string, object>;
						string type = r["Type"] as string;
						int amount = Convert.ToInt32(r["Amount"]);
						if (amount > 0)
						{
							ResourceType resType;
							// Known enum names show their Chinese name from ResourceChinese, and
							// unknown names show as sent. Example: "IronOre" with 30 becomes
							// "铁矿:30 ".
							if (Enum.TryParse(type, out resType) && ResourceChinese.ContainsKey(resType))
								resText += $"{ResourceChinese[resType]}:{amount} ";
							else
								resText += $"{type}:{amount} ";
						}
					}
				}
				// 添加建筑列表
				if (stateObj.ContainsKey("Buildings"))
				{
					// Buildings go on a new line in the same text box. An empty array adds
					// nothing.
					var buildings = stateObj["Buildings"] as ArrayList;
					if (buildings != null && buildings.Count > 0)
					{
						resText += "\n建筑: ";
						foreach (var b in buildings)
						{
							string name = b.ToString();
							resText += name + " ";
						}
					}
				}
				// 添加工具列表
				if (stateObj.ContainsKey("Tools"))
				{
					// Tools arrive as a name-to-count object and print as "name:count" pairs.
					var tools = stateObj["Tools"] as Dictionary<string, object>;
					if (tools != null && tools.Count > 0)
					{
						resText += "\n工具: ";
						foreach (var kv in tools)
						{
							resText += $"{kv.Key}:{kv.Value} ";
						}
					}
				}
				// The whole resource text is assigned in one step, so the box never shows a
				// half-built list.
				if (txtResources.InvokeRequired)
					txtResources.Invoke(new Action(() => txtResources.Text = resText));
				else
					txtResources.Text = resText;
// 操作队列
var ops = stateObj["Operations"] as ArrayList;
// No Operations array leaves the queue box unchanged, instead of clearing it.
if (ops != null)
{
    string opsText = "";
    // Remaining time = start + duration − current. Example: start 100, duration 20, current 110
    // gives "剩余 10.0点". Overdue entries show negative values.
    double currentTimePoints = Convert.ToDouble(stateObj["CurrentTimePoints"]);
    foreach (var o in ops)
    {
        var op = o as Dictionary<string, object>;
        string type = op["Type"].ToString();
        double startTime = Convert.ToDouble(op["StartTime"]);
        double duration = Convert.ToDouble(op["Duration"]);
        double remaining = startTime + duration - currentTimePoints;
        string extra = type;
        // Only the first matching detail key is appended, checked in the order Resource, Building,
        // ActionName.
        if (op.ContainsKey("Resource")) extra += " " + op["Resource"];
        else if (op.ContainsKey("Building")) extra += " " + op["Building"];
        else if (op.ContainsKey("ActionName")) extra += " " + op["ActionName"];
        opsText += $"{extra} 剩余 {remaining:F1}点\n";
    }
    if (txtOperations.InvokeRequired)
        txtOperations.Invoke(new Action(() => txtOperations.Text = opsText));
    else
        txtOperations.Text = opsText;
}

				// 民心
				int morale = Convert.ToInt32(stateObj["Morale"]);
				// These four fields have no ContainsKey guard, so a missing one throws and ends
				// the refresh in the catch.
				int milMorale = Convert.ToInt32(stateObj["MilitaryMorale"]);
				int prestige = Convert.ToInt32(stateObj["Prestige"]);
				int power = Convert.ToInt32(stateObj["Power"]);
				string moraleText = $"民心:{morale} 军心:{milMorale} 威望:{prestige} 权利:{power}";
				if (lblMorale.InvokeRequired)
					lblMorale.Invoke(new Action(() => lblMorale.Text = moraleText));
				else
					lblMorale.Text = moraleText;

				// 分开显示普通兵和精兵
				int normalTroops = stateObj.ContainsKey("NormalTroops") ? Convert.ToInt32(stateObj["NormalTroops"]) : 0;
				// Missing troop fields count as 0 instead of failing.
				int eliteTroops = stateObj.ContainsKey("EliteTroops") ? Convert.ToInt32(stateObj["EliteTroops"]) : 0;
				string troopsText = $"普通兵:{normalTroops} 精兵:{eliteTroops}";
				if (lblTroops.InvokeRequired)
					lblTroops.Invoke(new Action(() => lblTroops.Text = troopsText));
				else
					lblTroops.Text = troopsText;

				// 国库
				int copper = stateObj.ContainsKey("CoinCopperAmount") ? Convert.ToInt32(stateObj["CoinCopperAmount"]) : 0;
				// Coin amounts default to 0 when absent. DoAction later parses this label text to
				// get the treasury.
				int aluminum = stateObj.ContainsKey("CoinAluminumAmount") ? Convert.ToInt32(stateObj["CoinAluminumAmount"]) : 0;
				int silver = stateObj.ContainsKey("CoinSilverAmount") ? Convert.ToInt32(stateObj["CoinSilverAmount"]) : 0;
				string treasuryText = $"国库：铜{copper} 铝{aluminum} 银{silver}";
				if (lblTreasury.InvokeRequired)
					lblTreasury.Invoke(new Action(() => lblTreasury.Text = treasuryText));
				else
					lblTreasury.Text = treasuryText;

				// 总兵、有效战力、混乱状态
				if (stateObj.ContainsKey("TotalTroops"))
				{
					// EffectivePower and IsChaotic are assumed present whenever TotalTroops is.
					int totalTroops = Convert.ToInt32(stateObj["TotalTroops"]);
					double effectivePower = Convert.ToDouble(stateObj["EffectivePower"]);
					bool isChaotic = Convert.ToBoolean(stateObj["IsChaotic"]);
					string totalText = "总兵:" + totalTroops;
					string powerText = "有效战力:" + effectivePower.ToString("F2");
					string chaosText = isChaotic ? "状态:混乱" : "状态:正常";
					Color chaosColor = isChaotic ? Color.Red : Color.Green;
					if (lblTotalTroops.InvokeRequired)
					{
						// The three labels are marshalled in three separate Invoke calls, one
						// after another.
						lblTotalTroops.Invoke(new Action(() => lblTotalTroops.Text = totalText));
						lblEffectivePower.Invoke(new Action(() => lblEffectivePower.Text = powerText));
						lblChaosStatus.Invoke(new Action(() => { lblChaosStatus.Text = chaosText; lblChaosStatus.ForeColor = chaosColor; }));
					}
					else
					{
						lblTotalTroops.Text = totalText;
						lblEffectivePower.Text = powerText;
						lblChaosStatus.Text = chaosText;
						lblChaosStatus.ForeColor = chaosColor;
					}
				}
			}
			catch (Exception)
			{
				// proxy 服务器未启动或网络不通时静默忽略
			}
		}
		/// <summary>
		/// Kept in a field so OnFormClosing can abort the blocked read. It is replaced on every
		/// reconnect.
		/// </summary>
		private HttpWebRequest sseMapRequest;
/// <summary>
/// The background thread flag lets the process exit without waiting for this loop.
/// </summary>
private Thread sseMapThread;
/// <summary>
/// Shared run flag for both stream loops. Both Start methods set it to true, and only OnFormClosing
/// clears it.
/// </summary>
private bool sseActive = false;

/// <summary>
/// Same purpose as sseMapRequest, for the state stream.
/// </summary>
private HttpWebRequest sseStateRequest;
private Thread sseStateThread;

/// <summary>
/// Starts the map stream once. Because it guards on sseActive, it also returns if StartSSEState has
/// already set the flag, so the order of the two Start calls matters.
/// </summary>
private void StartSSEMap()
{
    if (sseActive) return;
    sseActive = true;
    sseMapThread = new Thread(SSEMapLoop);
    sseMapThread.IsBackground = true;
    sseMapThread.Start();
}

/// <summary>
/// Holds a server-sent-event connection open and applies each "map" event as the new picture. When
/// the stream ends the outer loop reconnects at once. A WebException waits 5 seconds first, and
/// other exceptions retry immediately.
/// </summary>
private void SSEMapLoop()
{
    while (sseActive)
    {
        try
        {
            var data = new Dictionary<string, object>();
            data["action"] = "map_sse";
            string json = serializer.Serialize(data);

            sseMapRequest = (HttpWebRequest)WebRequest.Create(serverUrl);
            sseMapRequest.Method = "POST";
            sseMapRequest.ContentType = "application/json";
            // No timeout, since the response is meant to stay open indefinitely. Only a server
            // close, a network error or Abort ends the read.
            sseMapRequest.Timeout = System.Threading.Timeout.Infinite;
            sseMapRequest.KeepAlive = true;

            using (var stream = sseMapRequest.GetRequestStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var resp = (HttpWebResponse)sseMapRequest.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                string line;
                string currentEvent = null;
                string currentData = null;

                // ReadLine blocks until the next line arrives and returns null when the server
                // closes the stream.
                while ((line = reader.ReadLine()) != null)
                {
                    // "event:" is 6 characters and "data:" is 5. Trim drops the optional space
                    // after the colon. A later data line replaces an earlier one instead of being
                    // joined to it.
                    if (line.StartsWith("event:"))
                        currentEvent = line.Substring(6).Trim();
                    else if (line.StartsWith("data:"))
                        currentData = line.Substring(5).Trim();
                    else if (line == "")
                    {
                        // A blank line ends an event. Only "map" events with data are drawn; other
                        // event names are dropped.
                        if (currentEvent == "map" && !string.IsNullOrEmpty(currentData))
                        {
                            // The data is a base64-encoded image. Bad base64 throws into the
                            // generic catch, which reconnects.
                            byte[] pngBytes = Convert.FromBase64String(currentData);
                            Image img = Image.FromStream(new MemoryStream(pngBytes));   // 图像存在期间流须保持打开
                            if (mapPictureBox.InvokeRequired)
                                mapPictureBox.Invoke(new Action(() => mapPictureBox.Image = img));
                            else
                                mapPictureBox.Image = img;
                        }
                        // Reset so fields from one event never carry into the next.
                        currentEvent = null;
                        currentData = null;
                    }
                }
            }
        }
        catch (WebException)
        {
            // Backoff before reconnecting. This covers refused connections as well as the
            // WebException thrown when OnFormClosing aborts the request.
            Thread.Sleep(5000);
        }
        catch { }
    }
}


/// <summary>
/// Starts the state stream once, guarded by its thread field rather than by sseActive. It also sets
/// sseActive, which would make a later StartSSEMap call return without starting.
/// </summary>
private void StartSSEState()
{
    if (sseStateThread != null) return;   // 每个流只启动一个线程
    sseActive = true;
    sseStateThread = new Thread(SSEStateLoop);
    sseStateThread.IsBackground = true;
    sseStateThread.Start();
}

/// <summary>
/// Same event framing and reconnect rules as SSEMapLoop, but sent as a GET and handling only
/// "state" events.
/// </summary>
private void SSEStateLoop()
{
    while (sseActive)
    {
        try
        {
			// Polls every 5 seconds until a login or registration sets currentUsername. The stream
			// is then opened for that user.
			if (string.IsNullOrEmpty(currentUsername))
            {
                // 等待登录后再重试
                Thread.Sleep(5000);
                continue;
            }
            var data = new Dictionary<string, object>();
            data["action"] = "state_sse";
            string json = serializer.Serialize(data);

            // 将 currentUsername 追加到 URL
            string url = serverUrl + "?currentUsername=" + Uri.EscapeDataString(currentUsername);
            // The user is identified by the escaped query parameter on this GET. The serialized
            // action object above is not sent with it.
            sseStateRequest = (HttpWebRequest)WebRequest.Create(url);
            sseStateRequest.Method = "GET";
            sseStateRequest.Timeout = System.Threading.Timeout.Infinite;
            sseStateRequest.KeepAlive = true;

            using (var resp = (HttpWebResponse)sseStateRequest.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                string line;
                string currentEvent = null;
                string currentData = null;

                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("event:"))
                        currentEvent = line.Substring(6).Trim();
                    else if (line.StartsWith("data:"))
                        currentData = line.Substring(5).Trim();
                    else if (line == "")
                    {
                        // Each event's data is one JSON state object shaped like the "state"
                        // reply, with the snapshot under "State".
                        if (currentEvent == "state" && !string.IsNullOrEmpty(currentData))
                        {
                            var stateData = serializer.Deserialize<Dictionary<string, object>>(currentData);
                            // Runs on the stream thread, so ProcessStateUpdate marshals every
                            // control write itself.
                            ProcessStateUpdate(stateData);
                        }
                        currentEvent = null;
                        currentData = null;
                    }
                }
            }
        }
        catch (WebException)
        {
            Thread.Sleep(5000);
        }
        catch { }
    }
}

/// <summary>
/// Pushed twin of RefreshState: the same fields, defaults and formatting, without the game time
/// label. Exceptions are not caught here. A missing required key throws into SSEStateLoop's generic
/// catch, which drops the connection and reconnects.
/// </summary>
private void ProcessStateUpdate(Dictionary<string, object> data)
{
    if (data == null) return;
    // The indexer throws if "State" is absent. The null check covers only a present but non-object
    // value.
    var stateObj = data["State"] as Dictionary<string, object>;
    if (stateObj == null) return;

    // ---- 资源列表 ----
    string resText = "";
    // Resource entries render exactly as in RefreshState, through ResourceChinese with the raw
    // name as fallback.
    var rs = stateObj["ResourceList"] as ArrayList;
    if (rs != null)
    {
        foreach (var o in rs)
        {
            var r = o as Dictionary<string, object>;
            string type = r["Type"] as string;
            int amount = Convert.ToInt32(r["Amount"]);
            if (amount > 0)
            {
                ResourceType resType;
                if (Enum.TryParse(type, out resType) && ResourceChinese.ContainsKey(resType))
                    resText += $"{ResourceChinese[resType]}:{amount} ";
                else
                    resText += $"{type}:{amount} ";
            }
        }
    }

    // 行动限制
    if (stateObj.ContainsKey("MaxActionsPerRound"))
    {
        // Here the action limits are written before the resource text, unlike RefreshState. Both
        // paths end with the same labels.
        int maxPerRound = Convert.ToInt32(stateObj["MaxActionsPerRound"]);
        int usedRound = Convert.ToInt32(stateObj["ActionsUsedThisRound"]);
        int maxPerSlot = Convert.ToInt32(stateObj["MaxActionsPerTimeSlot"]);
        int usedSlot = Convert.ToInt32(stateObj["TimeSlotActionsUsed"]);
        Action showActions = () => { lblActionsRound.Text = $"本轮行动: {usedRound}/{maxPerRound}"; lblActionsSlot.Text = $"本时间点: {usedSlot}/{maxPerSlot}"; };
        if (lblActionsRound.InvokeRequired) lblActionsRound.Invoke(showActions); else showActions();
    }

    // 建筑列表
    if (stateObj.ContainsKey("Buildings"))
    {
        var buildings = stateObj["Buildings"] as ArrayList;
        if (buildings != null && buildings.Count > 0)
        {
            resText += "\n建筑: ";
            foreach (var b in buildings)
                resText += b.ToString() + " ";
        }
    }

    // 工具列表
    if (stateObj.ContainsKey("Tools"))
    {
        var tools = stateObj["Tools"] as Dictionary<string, object>;
        if (tools != null && tools.Count > 0)
        {
            resText += "\n工具: ";
            foreach (var kv in tools)
                resText += $"{kv.Key}:{kv.Value} ";
        }
    }

    if (txtResources.InvokeRequired)
        txtResources.Invoke(new Action(() => txtResources.Text = resText));
    else
        txtResources.Text = resText;

    // ---- 操作队列 ----
    var ops = stateObj["Operations"] as ArrayList;
    if (ops != null)
    {
        string opsText = "";
        double currentTimePoints = Convert.ToDouble(stateObj["CurrentTimePoints"]);
        foreach (var o in ops)
        {
            var op = o as Dictionary<string, object>;
            string type = op["Type"].ToString();
            double startTime = Convert.ToDouble(op["StartTime"]);
            double duration = Convert.ToDouble(op["Duration"]);
            // Same remaining-time formula as RefreshState: start + duration − current time points.
            double remaining = startTime + duration - currentTimePoints;
            string extra = type;
            if (op.ContainsKey("Resource")) extra += " " + op["Resource"];
            else if (op.ContainsKey("Building")) extra += " " + op["Building"];
            else if (op.ContainsKey("ActionName")) extra += " " + op["ActionName"];
            opsText += $"{extra} 剩余 {remaining:F1}点\n";
        }
        if (txtOperations.InvokeRequired)
            txtOperations.Invoke(new Action(() => txtOperations.Text = opsText));
        else
            txtOperations.Text = opsText;
    }

    // ---- 民心 ----
    int morale = Convert.ToInt32(stateObj["Morale"]);
    // These four fields are required; a missing one ends this update before troops and treasury
    // are written.
    int milMorale = Convert.ToInt32(stateObj["MilitaryMorale"]);
    int prestige = Convert.ToInt32(stateObj["Prestige"]);
    int power = Convert.ToInt32(stateObj["Power"]);
    string moraleText = $"民心:{morale} 军心:{milMorale} 威望:{prestige} 权利:{power}";
    if (lblMorale.InvokeRequired)
        lblMorale.Invoke(new Action(() => lblMorale.Text = moraleText));
    else
        lblMorale.Text = moraleText;

    // ---- 兵力 ----
    int normalTroops = stateObj.ContainsKey("NormalTroops") ? Convert.ToInt32(stateObj["NormalTroops"]) : 0;
    // Troop and coin fields default to 0 as in RefreshState.
    int eliteTroops = stateObj.ContainsKey("EliteTroops") ? Convert.ToInt32(stateObj["EliteTroops"]) : 0;
    string troopsText = $"普通兵:{normalTroops} 精兵:{eliteTroops}";
    if (lblTroops.InvokeRequired)
        lblTroops.Invoke(new Action(() => lblTroops.Text = troopsText));
    else
        lblTroops.Text = troopsText;

    // ---- 国库 ----
    int copper = stateObj.ContainsKey("CoinCopperAmount") ? Convert.ToInt32(stateObj["CoinCopperAmount"]) : 0;
    int aluminum = stateObj.ContainsKey("CoinAluminumAmount") ? Convert.ToInt32(stateObj["CoinAluminumAmount"]) : 0;
    int silver = stateObj.ContainsKey("CoinSilverAmount") ? Convert.ToInt32(stateObj["CoinSilverAmount"]) : 0;
    string treasuryText = $"国库：铜{copper} 铝{aluminum} 银{silver}";
    if (lblTreasury.InvokeRequired)
        lblTreasury.Invoke(new Action(() => lblTreasury.Text = treasuryText));
    else
        lblTreasury.Text = treasuryText;

    // ---- 总兵、有效战力、混乱状态 ----
    if (stateObj.ContainsKey("TotalTroops"))
    {
        // Chaos colour follows the flag: red when chaotic, green otherwise.
        int totalTroops = Convert.ToInt32(stateObj["TotalTroops"]);
        double effectivePower = Convert.ToDouble(stateObj["EffectivePower"]);
        bool isChaotic = Convert.ToBoolean(stateObj["IsChaotic"]);
        string totalText = "总兵:" + totalTroops;
        string powerText = "有效战力:" + effectivePower.ToString("F2");
        string chaosText = isChaotic ? "状态:混乱" : "状态:正常";
        Color chaosColor = isChaotic ? Color.Red : Color.Green;
        if (lblTotalTroops.InvokeRequired)
        {
            lblTotalTroops.Invoke(new Action(() => lblTotalTroops.Text = totalText));
            lblEffectivePower.Invoke(new Action(() => lblEffectivePower.Text = powerText));
            lblChaosStatus.Invoke(new Action(() => { lblChaosStatus.Text = chaosText; lblChaosStatus.ForeColor = chaosColor; }));
        }
        else
        {
            lblTotalTroops.Text = totalText;
            lblEffectivePower.Text = powerText;
            lblChaosStatus.Text = chaosText;
            lblChaosStatus.ForeColor = chaosColor;
        }
    }
}


/// <summary>
/// Clearing sseActive stops both loops after their current pass. Aborting the live requests
/// unblocks a thread waiting in ReadLine with a WebException. The threads are background threads,
/// so they do not keep the process alive either way.
/// </summary>
protected override void OnFormClosing(FormClosingEventArgs e)
{
    sseActive = false;
    if (sseMapRequest != null) sseMapRequest.Abort();
    if (sseStateRequest != null) sseStateRequest.Abort();
    base.OnFormClosing(e);
}

// 工资相关检查（仅用于提醒15日）
private bool CheckAutoWageDay()
{
    string gameTime = lblGameTime.Text;
    var regex = new System.Text.RegularExpressions.Regex(@"(\d+)月(\d+)日");
    var match = regex.Match(gameTime);
    if (match.Success)
    {
        int day = int.Parse(match.Groups[2].Value);
        if (day == 15)
        {
            DialogResult dr = MessageBox.Show("今天是15日，可能会触发自动工资支付！请确保国库中有足够货币，否则所有货币将被清零，民心威望大幅下降。\n\n是否继续执行操作？",
                "自动工资支付警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Only an explicit Yes continues. No or closing the box returns false and DoAction
            // stops.
            return dr == DialogResult.Yes;
        }
    }
    return true;
}

		/// <summary>
		/// Shows a modal two-tab tax dialog, collects both tabs and sends one "tax" action whose
		/// param is the JSON of both settings. It bypasses DoAction, so there is no day-15 check or
		/// confirmation text.
		/// </summary>
		private void BtnTax_Click(object sender, EventArgs e)
{
    if (string.IsNullOrEmpty(currentUsername)) { MessageBox.Show("请先注册"); return; }

    var taxForm = new Form();
    taxForm.Text = "设置税率";
    taxForm.Size = new Size(700, 600);
    taxForm.StartPosition = FormStartPosition.CenterParent;
    taxForm.FormBorderStyle = FormBorderStyle.FixedDialog;
    taxForm.MaximizeBox = false;

    TabControl tabs = new TabControl { Location = new Point(10, 10), Size = new Size(660, 500) };

    // 公司税选项卡
    TabPage corpPage = new TabPage("公司税");
    // The prefix names the controls so CollectTaxDataFromPanel can find them again on the same
    // page.
    CreateTaxSettingsPanel(corpPage, "corporate");
    tabs.TabPages.Add(corpPage);

    // 个人所得税选项卡
    TabPage indPage = new TabPage("个人所得税");
    CreateTaxSettingsPanel(indPage, "personal");
    tabs.TabPages.Add(indPage);

    Button okBtn = new Button { Text = "确定", Location = new Point(250, 520), Size = new Size(80, 30) };
    Button cancelBtn = new Button { Text = "取消", Location = new Point(340, 520), Size = new Size(80, 30) };
    // Setting DialogResult before Close is what makes ShowDialog below return OK or Cancel.
    okBtn.Click += (s, ev) => { taxForm.DialogResult = DialogResult.OK; taxForm.Close(); };
    cancelBtn.Click += (s, ev) => { taxForm.DialogResult = DialogResult.Cancel; taxForm.Close(); };

    taxForm.Controls.Add(tabs);
    taxForm.Controls.Add(okBtn);
    taxForm.Controls.Add(cancelBtn);

    if (taxForm.ShowDialog() == DialogResult.OK)
    {
        // Read after ShowDialog returns and before Dispose, while the controls still hold the
        // user's input.
        var corporateData = CollectTaxDataFromPanel(corpPage);
        var personalData = CollectTaxDataFromPanel(indPage);

        var postData = new Dictionary<string, object>();
        postData["corporate"] = corporateData;
        postData["personal"] = personalData;
        // The tax settings are serialized to a string and sent as the param value, so the server
        // receives JSON inside JSON.
        string paramJson = serializer.Serialize(postData);

        var action = new Dictionary<string, object>();
        action["action"] = "action";
        action["currentUsername"] = currentUsername;
        var actionParams = new Dictionary<string, object>();
        actionParams["type"] = "tax";
        actionParams["param"] = paramJson;
        // Tax carries no wages; all wage fields are zero, as in the zero-wage branch of DoAction.
        actionParams["wage"] = 0;
        actionParams["currency"] = "CoinCopper";
        actionParams["wageCopper"] = 0;
        actionParams["wageAluminum"] = 0;
        actionParams["wageSilver"] = 0;
        action["params"] = actionParams;

        try
        {
            string resp = RequestProxy(action);
            var result = serializer.Deserialize<Dictionary<string, object>>(resp);
            // The direct bool cast throws if "success" is not a boolean. That lands in the catch
            // below and shows as a request failure.
            if (result.ContainsKey("success") && (bool)result["success"])
                MessageBox.Show("税收设置已保存");
            else
            {
                string error = result.ContainsKey("error") ? result["error"].ToString() : "未知错误";
                MessageBox.Show("保存失败: " + error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("请求失败: " + ex.Message);
        }
    }
    // Disposed here because a form shown with ShowDialog is not disposed when it closes.
    taxForm.Dispose();
}
/// <summary>
/// Builds one tab's controls. Every control's Name starts with the prefix, and progressiveCb is
/// added first so it lands at Controls[0], which CollectTaxDataFromPanel uses to recover the
/// prefix.
/// </summary>
private void CreateTaxSettingsPanel(TabPage page, string prefix)
{
    int y = 10;
    CheckBox progressiveCb = new CheckBox { Text = "累进税率", Location = new Point(10, y), AutoSize = true };
    progressiveCb.Name = prefix + "_chkProgressive";
    y += 25;

    Label linearLabel = new Label { Text = "线性税率 (0-100%):", Location = new Point(10, y), AutoSize = true };
    NumericUpDown linearNud = new NumericUpDown
    {
        Location = new Point(150, y - 3),
        Width = 80,
        Minimum = 0,
        Maximum = 100,
        DecimalPlaces = 1,
        Increment = 1
    };
    linearNud.Name = prefix + "_nudRate";
    y += 30;

    // 对收入征税选项（公司税时禁用）
    CheckBox incomeCb = new CheckBox { Text = "对收入征税（仅个人）", Location = new Point(10, y), AutoSize = true };
    incomeCb.Name = prefix + "_chkOnIncome";
    // Starts checked. On the corporate tab it is also disabled, so corporate data always sends
    // onIncome = true.
    incomeCb.Checked = true;
    if (prefix == "corporate")
    {
        incomeCb.Enabled = false;   // 公司税不能对收入征税
    }
    y += 30;

    Label tiersLabel = new Label { Text = "累进阶梯（可任意添加删除）:", Location = new Point(10, y), AutoSize = true };
    y += 20;

    DataGridView dgv = new DataGridView();
    dgv.Location = new Point(10, y);
    dgv.Size = new Size(620, 200);
    // The grid's placeholder row for adding entries is skipped when collecting.
    dgv.AllowUserToAddRows = true;
    dgv.AllowUserToDeleteRows = true;
    dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    dgv.Columns.Add("Min", "下限");
    dgv.Columns.Add("Max", "上限");
    dgv.Columns.Add("Rate", "税率(%)");
    dgv.Columns[0].ValueType = typeof(double);
    dgv.Columns[1].ValueType = typeof(double);
    dgv.Columns[2].ValueType = typeof(double);
    dgv.Name = prefix + "_dgvBrackets";

    page.Controls.AddRange(new Control[] { progressiveCb, linearLabel, linearNud, incomeCb, tiersLabel, dgv });
}

		/// <summary>
		/// Reads one tax tab back into a dictionary, converting percentages to fractions. The
		/// prefix comes from the first control's name. Example: "corporate_chkProgressive" split on
		/// '_' gives "corporate".
		/// </summary>
		private Dictionary<string, object> CollectTaxDataFromPanel(TabPage page)
{
    var data = new Dictionary<string, object>();
    string prefix = page.Controls[0].Name.Split('_')[0];

    // Find searches nested controls. [0] assumes each name exists once on the page, which
    // CreateTaxSettingsPanel ensures.
    CheckBox progressiveCb = page.Controls.Find(prefix + "_chkProgressive", true)[0] as CheckBox;
    NumericUpDown linearNud = page.Controls.Find(prefix + "_nudRate", true)[0] as NumericUpDown;
    CheckBox incomeCb = page.Controls.Find(prefix + "_chkOnIncome", true)[0] as CheckBox;
    DataGridView dgv = page.Controls.Find(prefix + "_dgvBrackets", true)[0] as DataGridView;

    data["progressive"] = progressiveCb.Checked;
    // Percent to fraction: 12.5 in the box becomes 0.125.
    data["linearRate"] = (double)linearNud.Value / 100.0;
    data["onIncome"] = incomeCb.Checked;

    List<Dictionary<string, object>> brackets = new List<Dictionary<string, object>>();
    foreach (DataGridViewRow row in dgv.Rows)
    {
        if (row.IsNewRow) continue;
        // Rows with any empty cell are dropped silently instead of rejected. Brackets are sent in
        // grid order with no check on overlaps or min ≤ max.
        if (row.Cells[0].Value == null || row.Cells[1].Value == null || row.Cells[2].Value == null) continue;
        double min = Convert.ToDouble(row.Cells[0].Value);
        double max = Convert.ToDouble(row.Cells[1].Value);
        // Each bracket rate is also divided by 100: 20 becomes 0.2.
        double rate = Convert.ToDouble(row.Cells[2].Value) / 100.0;
        var br = new Dictionary<string, object>();
        br["min"] = min;
        br["max"] = max;
        br["rate"] = rate;
        brackets.Add(br);
    }
    data["brackets"] = brackets;
    return data;
}
 
/// <summary>
/// Central path for game actions. It requires a login, asks a count for smelting, runs the day-15
/// wage warning (except for tax, shutdown, resume), and shows GetActionDescription for a Yes/No. It
/// then sends by one of three routes: fixed zero wages for listed types, a coin-metal picker for
/// castcoin, or the wage dialog for everything else.
/// </summary>
private void DoAction(string type, string param)
{
    if (string.IsNullOrEmpty(currentUsername)) { MessageBox.Show("请先注册"); return; }

    // 批量冶炼参数处理
    if (type == "smelt")
    {
        string countStr = Interaction.InputBox($"输入要冶炼的 {param} 数量（正整数）", "批量冶炼", "1");
        int count;
        if (!int.TryParse(countStr, out count) || count < 1)
        {
            MessageBox.Show("请输入有效的正整数");
            return;
        }
        // The count travels in param after a pipe. Example: "IronOre" and 10 become "IronOre|10",
        // which GetActionDescription splits again.
        param = param + "|" + count;
    }

    // 仅对不排除的操作进行15日提醒
    if (type != "tax" && type != "shutdown" && type != "resume")
    {
        if (!CheckAutoWageDay()) return;
    }

    // 获取操作说明
    string actionDescription = GetActionDescription(type, param);

    // Anything but Yes cancels with nothing sent.
    if (MessageBox.Show(actionDescription + "\n\n确定执行此操作吗？", "操作确认",
        MessageBoxButtons.YesNo) != DialogResult.Yes) return;

    // 发送请求到代理服务器（排除工资处理）
    if (type == "prepareWar" || type == "declareWar" || type == "attack_normal" ||
        type == "attack_bomb" || type == "fire_cannon" || type == "tax" ||
        type == "shutdown" || type == "resume" || type == "manufacture" ||
        type == "reduce_troops" || type == "train_elite" || type == "cancel_elite" ||
        type == "mill" || type == "ferment" || type == "recruit")
    {
        // Types in this list carry no wage: wage totals are 0 and currency is fixed at CoinCopper.
        var action = new Dictionary<string, object>();
        action["action"] = "action";
        action["currentUsername"] = currentUsername;
        var actionParams = new Dictionary<string, object>();
        actionParams["type"] = type;
        actionParams["param"] = param;
        actionParams["wage"] = 0;
        actionParams["currency"] = "CoinCopper";
        actionParams["wageCopper"] = 0;
        actionParams["wageAluminum"] = 0;
        actionParams["wageSilver"] = 0;
        action["params"] = actionParams;
        SendAction(action);
    }
    else
    {
        // Casting coins: fetch live resources, offer only metals with at least 1 unit, then send
        // the chosen coin type as currency while param keeps the button's value.
        if (type == "castcoin")
{
    // 先获取当前国库的金属
    var stateData = new Dictionary<string, object> { ["action"] = "state", ["currentUsername"] = currentUsername };
    string respState;
    try { respState = RequestProxy(stateData); }
    catch { MessageBox.Show("无法获取状态，请重试"); return; }
    var stateResult = serializer.Deserialize<Dictionary<string, object>>(respState);
    if (stateResult.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }
    var stateObj = stateResult["State"] as Dictionary<string, object>;
    var rs = stateObj["ResourceList"] as ArrayList;
    int copper = 0, aluminum = 0, silver = 0;
    if (rs != null)
    {
        foreach (var o in rs)
        {
            var r = o as Dictionary<string, object>;
            string resourceName = r["Type"].ToString();
            int amount = Convert.ToInt32(r["Amount"]);
            // Only the last entry of each metal name counts. Example: Copper 3, Aluminum 0, Silver
            // 2 offers copper and silver coins.
            if (resourceName == "Copper") copper = amount;
            else if (resourceName == "Aluminum") aluminum = amount;
            else if (resourceName == "Silver") silver = amount;
        }
    }
    List<string> options = new List<string>();
    if (copper >= 1) options.Add("铜币");
    if (aluminum >= 1) options.Add("铝币");
    if (silver >= 1) options.Add("银币");
    if (options.Count == 0)
    {
        MessageBox.Show("没有任何金属可用于铸币（需要至少1单位铜/铝/银）");
        return;
    }
    options.Add("取消");
    string selected = ShowSelectionDialog("选择铸币金属", options.ToArray());
    // Null covers closing the picker without double-clicking.
    if (selected == "取消" || selected == null) return;

    string currencyName = "";
    if (selected == "铜币") currencyName = "CoinCopper";
    else if (selected == "铝币") currencyName = "CoinAluminum";
    else if (selected == "银币") currencyName = "CoinSilver";

    var actionData = new Dictionary<string, object>();
    actionData["action"] = "action";
    actionData["currentUsername"] = currentUsername;
    var actionParams = new Dictionary<string, object>();
    actionParams["type"] = type;
    actionParams["param"] = param;
    actionParams["wage"] = 0;
    actionParams["currency"] = currencyName;
    actionParams["wageCopper"] = 0;
    actionParams["wageAluminum"] = 0;
    actionParams["wageSilver"] = 0;
    actionData["params"] = actionParams;
    SendAction(actionData);
}
        else
        {
            // 工资处理逻辑
            // 解析国库
            int copper = 0, aluminum = 0, silver = 0;
            // Depends on the last state refresh. Before any refresh the label's initial text
            // "国库：铜0 铝0 银0" still matches, giving all zeros.
            string treasury = lblTreasury.Text;  // 格式 "国库：铜X 铝Y 银Z"
            var match = System.Text.RegularExpressions.Regex.Match(treasury, @"铜(\d+)\s+铝(\d+)\s+银(\d+)");
            if (match.Success)
            {
                copper = int.Parse(match.Groups[1].Value);
                aluminum = int.Parse(match.Groups[2].Value);
                silver = int.Parse(match.Groups[3].Value);
            }
            else
            {
                MessageBox.Show("无法解析国库数据，请刷新后重试。");
                return;
            }

            // After the dialog closes, Cancelled and the three wage amounts are read from it. The
            // using block disposes the form, but these are plain reads of its properties.
            WageSelectionForm wageForm = new WageSelectionForm(copper, aluminum, silver);
            using (wageForm) wageForm.ShowDialog(this);
            if (wageForm.Cancelled) return;

            int wageCopper = wageForm.WageCopper;
            int wageAluminum = wageForm.WageAluminum;
            int wageSilver = wageForm.WageSilver;

            // Client-side check against the parsed treasury. Any amount above its holding aborts
            // before sending.
            if (wageCopper > copper || wageAluminum > aluminum || wageSilver > silver)
            {
                MessageBox.Show("您选择的工资超出当前国库持有量。");
                return;
            }

            var data = new Dictionary<string, object>();
            data["action"] = "action";
            data["currentUsername"] = currentUsername;
            var actionParams = new Dictionary<string, object>();
            actionParams["type"] = type;
            actionParams["param"] = param;
            // Total wage is the plain sum of all three coin amounts. Example: copper 5, aluminum
            // 0, silver 10 gives wage 15, with the split also sent field by field.
            actionParams["wage"] = wageCopper + wageAluminum + wageSilver;
            actionParams["currency"] = "CoinCopper";
            actionParams["wageCopper"] = wageCopper;
            actionParams["wageAluminum"] = wageAluminum;
            actionParams["wageSilver"] = wageSilver;
            data["params"] = actionParams;
            SendAction(data);
        }
    }
}
// 根据类型和参数生成详细的操作说明
		private string GetActionDescription(string type, string param)
		{
			// Builds the confirmation text from local tables and fixed strings, not from server
			// data. Unknown types fall to a generic line.
			switch (type)
			{
				case "collect":
					int baseTime = GetBaseCollectTime(param);
					string tool = GetBestToolDescription();
					// The shown time always subtracts the largest tool bonus of 12, floored at 1,
					// whatever tools the player owns. Example: Wood base 20 shows 8.
					int time = GetReducedTime(baseTime);
					return $"采集 {param}\n" +
						  $"基础耗时：{baseTime} 时间点\n" +
						  $"可用工具：{tool}\n" +
						  $"实际耗时：{time} 时间点\n" +
								  $"产出：20单位 {param}\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "build":
					// Cost, duration and effect come from three separate tables, each with its own
					// fallback for unknown names.
					string cost = GetBuildCost(param);
					int duration = GetBuildDuration(param);
					return $"建造 {param}\n" +
						  $"所需资源：{cost}\n" +
						  $"耗时：{duration} 时间点\n" +
						  $"效果：{GetBuildEffect(param)}\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "smelt":
					string[] smeltParts = param.Split('|');
					string ore = smeltParts[0];
					// Parsing is expected to succeed because DoAction appended a validated
					// positive count. Without a pipe the count defaults to 1.
					int count = smeltParts.Length > 1 ? int.Parse(smeltParts[1]) : 1;
					// One coal and one partner material per 8 ore, rounded up. Example: 10 ore
					// gives Ceiling(1.25) = 2 of each. 16 gives 2; 17 gives 3.
					int totalCoal = (int)Math.Ceiling(count / 8.0);
					int totalPartner = (int)Math.Ceiling(count / 8.0);
					// Aluminum ore shows cryolite as its partner material; every other ore shows
					// lime.
					string partnerName = (ore == "AluminumOre") ? "冰晶石" : "石灰";
					return $"冶炼 {ore} x{count}\n" +
						  $"需要：{ore} x{count}、煤炭 x{totalCoal}、{partnerName} x{totalPartner}\n" +
						  $"耗时：固定20时间点（无论数量）\n" +
						  $"产出：{count}单位金属\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "chemical":
					return $"化工生产 {param}\n" +
						  $"需要特定原料和建筑\n" +
						  $"耗时：2-8 时间点\n" +
						  $"产出：化工产品\n" +
						  $"工资为5的倍数多少倍，就是多少倍产出，不发工资1倍产出";
				// Only the four crops have Chinese names here; any other param prints as sent.
				case "plant":
					string cropName = param;
					if (param == "SpringWheat") cropName = "春小麦";
					else if (param == "WinterWheat") cropName = "冬小麦";
					else if (param == "Linen") cropName = "亚麻";
					else if (param == "Cabbage") cropName = "白菜";
					return $"种植 {cropName}\n" +
						  $"需要：1 {cropName} 作为种子\n" +
						  $"耗时：320-880 时间点\n" +
						  $"收获：20单位 {cropName}\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "mill":
					return $"磨面粉\n" +
						  $"需要：石磨，消耗1春小麦或1冬小麦，产出1面粉\n" +
						  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "ferment":
					return $"发酵\n" +
						  $"需要：1面粉，产出10发酵面糊\n" +
						  $"耗时：12时间点\n" +
						  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "hunt":
					return $"狩猎 {param}\n" +
						  $"需要：斧头\n" +
						  $"耗时：40 时间点\n" +
						  $"获得：肉和皮革\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "tame":
					return $"驯化 {param}\n" +
						  $"需要：食物\n" +
						  $"耗时：20 时间点\n" +
						  $"获得：动物\n" +
		  $"工资总额每5点使产出倍数+1（不足5按1倍计算）。不发工资则无加成。";
				case "morale":
					return $"民心行动：{param}\n" +
						  $"耗时：4 时间点\n" +
						  $"效果：提升民心/军心/威望等";
				case "castcoin":
					return $"铸币：{param}\n" +
						  $"需要：1单位金属\n" +
						  $"耗时：1 时间点\n" +
						  $"获得：5枚硬币";
				case "manufacture":
					// Only Cannon and Cannonball have details; other manufacture params get a
					// plain line.
					if (param == "Cannon")
						return "制造火炮\n消耗：20钢\n耗时：16 时间点\n产出：1门火炮";
					else if (param == "Cannonball")
						return "制造炮弹\n消耗：1钢\n耗时：16 时间点\n产出：1枚炮弹";
					return "制造物品";
				case "recruit":
					return $"征兵 {param} 人\n" +
						  $"耗时：28 + (超过100人后每50人多4时间点)\n" +
						  $"征兵后总兵不得超过人口的四分之三";
				case "prepareWar":
					return $"备战：针对国家 {param}\n" +
						  $"耗时：8 时间点\n" +
						  $"效果：标记为备战状态";
				case "declareWar":
					return $"宣战：对 {param}\n" +
						  $"耗时：8 时间点\n" +
						  $"效果：进入战争状态（若敌方已宣战你，则无需备战）";
				case "attack_normal":
					return $"普通进攻：对 {param}\n" +
						  $"耗时：8 时间点\n" +
						  $"每轮一次\n" +
						  $"效果：赌博，看你的国家怎么样";
				case "attack_bomb":
					return $"轰炸：对 {param}\n" +
						  $"消耗：2炸药包 或 2TNT\n" +
						  $"耗时：8 时间点\n" +
						  $"每轮一次\n" +
						  $"效果：赌博，看你的国家怎么样";
				case "fire_cannon":
					return $"发射火炮：对 {param}\n" +
						  $"消耗：1炮弹、5黑火药，需要1火炮（不消耗）\n" +
						  $"耗时：8 时间点\n" +
						  $"效果：赌博，看你的国家怎么样";
				case "reduce_troops":
					return $"裁撤士兵：{param}人\n" +
						  $"先裁普通兵，再裁精兵\n" +
						  $"精兵被裁时军心威望下降";
				case "train_elite":
					return $"训练精兵：将{param}名普通兵转为精兵\n" +
						  $"精兵每天消耗1面包";
				case "cancel_elite":
					return $"撤销精兵：将{param}名精兵降为普通兵";
				case "shutdown":
					return "停工所有自动生产建筑\n效果：不再产出，不发工资";
				case "resume":
					return "复工所有自动生产建筑\n效果：恢复产出";
				// Covers any type without its own case.
				default:
					return "执行操作：" + type;
			}
		}

		// 辅助方法用于获取各种信息
		private int GetBaseCollectTime(string resource)
		{
			// Base collection times in time points, rebuilt on every call. Unknown names get 20.
			// Crop names are listed too, though the plant buttons take the "plant" case instead.
			var times = new Dictionary<string, int>
    {
        { "Wood", 20 },
        { "Stone", 20 },
        { "Clay", 16 },
        { "Coal", 20 },
        { "Sand", 16 },
        { "Lime", 20 },
        { "IronOre", 24 },
        { "CopperOre", 24 },
        { "AluminumOre", 24 },
        { "SilverOre", 24 },
        { "TungstenOre", 40 },
        { "Magnetite", 32 },
        { "Cryolite", 36 },
        { "Monazite", 36 },
        { "Saltpeter", 24 },
        { "Sulfur", 24 },
        { "Silicon", 32 },
        { "ZincOre", 24 },
        { "LeadOre", 28 },
        { "Chromite", 28 },
        { "MercuryOre", 28 },
        { "NickelOre", 28 },
        { "ManganeseOre", 24 },
        { "Pyrolusite", 32 },
        { "Diamond", 40 },
        { "Chalcanthite", 24 },
        { "Copperas", 24 },
        { "Linen", 32 },
        { "SpringWheat", 32 },
        { "WinterWheat", 32 },
        { "Cabbage", 32 }
    };
			return times.ContainsKey(resource) ? times[resource] : 20;
		}

		private string GetBestToolDescription()
		{
			// Fixed text listing the tool tiers and their reductions; it does not look at the
			// player's tools.
			return "石斧/石镐 (-4), 铁斧/铁镐 (-8), 锯/钻头 (-12)";
		}

		private int GetReducedTime(int baseTime)
		{
			// Subtracts the top reduction of 12 and never goes below 1. Example: 16 gives 4; a
			// base of 12 gives 1, not 0.
			return Math.Max(1, baseTime - 12);
		}

		private string GetBuildCost(string building)
		{
			// Display-only cost strings keyed by the server build names. Some keys have no button
			// in this form and are used only if such a name reaches here.
			var costs = new Dictionary<string, string> {
        { "StoneAxe", "木材1, 石头1" },
        { "StonePickaxe", "木材1, 石头1" },
        { "IronAxe", "木材1, 铁1" },
        { "IronPickaxe", "木材1, 铁1" },
        { "Saw", "铁5, 木材2" },
        { "Drill", "金刚石3, 铁2, 电机1" },
        { "WoodenBoat", "木材4" },
        { "AdvancedWoodenBoat", "木材7" },
        { "SteamAdvancedWoodenBoat", "木材7, 蒸汽机1" },
        { "MotorAdvancedWoodenBoat", "木材7, 电机1" },
        { "BatteryAdvancedWoodenBoat", "木材7, 蓄电池1" },
        { "Ironclad", "铁5, 木材7, 蒸汽机1" },
        { "SteamIronclad", "铁5, 木材7, 蒸汽机1" },
        { "MotorIronclad", "铁5, 木材7, 电机1" },
        { "BatteryMotorIronclad", "铁5, 木材7, 电机1, 蓄电池1, 风力发电机1" },
        { "DualMotorIronclad", "铁5, 木材7, 电机2, 风力发电机1" },
        { "DualMotorBatteryIronclad", "铁5, 木材7, 电机2, 蓄电池1, 风力发电机1" },
        { "WeatherShip", "木船1, 风杯1, 风向袋1" },
        { "WeatherShipFromSteamAdvanced", "蒸汽高级木船1, 风杯1, 风向袋1" },
        { "WeatherShipFromMotorAdvanced", "电机高级木船1, 风杯1, 风向袋1" },
        { "WeatherShipFromBatteryAdvanced", "蓄电池高级木船1, 风杯1, 风向袋1" },
        { "WeatherShipFromSteamIronclad", "蒸汽铁甲舰1, 风杯1, 风向袋1" },
        { "WeatherShipFromMotorIronclad", "电机铁甲舰1, 风杯1, 风向袋1" },
        { "WeatherShipFromBatteryMotorIronclad", "蓄电池电机铁甲舰1, 风杯1, 风向袋1" },
        { "WeatherShipFromDualMotorIronclad", "双电机铁甲舰1, 风杯1, 风向袋1" },
        { "WeatherShipFromDualMotorBatteryIronclad", "双电机蓄电池铁甲舰1, 风杯1, 风向袋1" },
        { "Kiln", "粘土5" },
        { "BlastFurnace", "粘土7" },
        { "Smelter", "石头3, 粘土2" },
        { "Loom", "木材3" },
        { "WoodenHouse", "木材4" },
        { "StoneWoodHouse", "木材1, 石头3" },
        { "SteamEngine", "铁1, 铜1, 木材1" },
        { "Motor", "铁1, 铜1, 磁铁矿1" },
        { "WireSwitch", "铜1" },
        { "WindWheel", "铁10" },
        { "Tower", "铁10" },
        { "WindGenerator", "风轮1, 导线开关1, 电机1, 塔架1" },
		{"Gunpowder", "硝石7, 煤炭2, 硫磺1"},
        { "WoodenBucket", "木材1" },
        { "IronBucket", "铁1" },
        { "LinenCloth", "亚麻3" },
		{"WindSock", "麻布2, 铁3"},
        { "Hub", "铁2" },
        { "WindCup", "铁2" },
		{"ThermometerScreen", "木材2"},
		{"Condenser", "玻璃3"},
		{"Glass", "沙子1"},
		{"Thermometer", "玻璃1, 汞1"},
		{"Millstone", "石头2"},
		{"FlourProduct", "小麦1"},
		{"ExplosivePack", "麻布1, 黑火药1"},
		{"SolarPanel", "铝5, 硅3"},
		{"ManganeseDioxide", "锰矿1"},
		{"ZincManganeseBattery", "锌1, 二氧化锰1"},
		{"Accumulator", "铅2, 铁1, 硫酸1"},
		{"StainlessSteel", "铁1, 铬1, 镍1"},
		{"Electrolyzer", "不锈钢3, 导线开关1, 电机1"},
		{"SmallWaterTank", "铁2"},
		{"WaterTank", "铁5"},
		{"LargeWaterTank", "铁8"},
		{"Hygrometer", "温度计2, 麻布1, 小储水罐1"},
		{"RainGauge", "铁3"},
		{"TungstenFilament", "钨1"},
		{"Bulb", "钨丝1, 玻璃2"},
		{"Bread", "面粉1, 发酵面糊1, 煤炭1"},
		{"Lumbermill1", "铁15"},
		{"Quarry1", "铁15"},
		{"Lumbermill2", "铁15"},
		{"Quarry2", "铁15"},
		{"ChemicalPlant1", "铁15"},
		{"WeatherStationWind", "木材10, 石头5, 铁3, 风杯1, 风向袋1"},
		{"WeatherStationTempHum", "木材10, 石头5, 铁3, 温度计1, 湿度计1"},
		{"CoinMold", "铁1"},
		{"Ranch", "木材30, 石头15"},
		{"CharcoalKiln", "粘土10"},
		{"WindTurbine", "铁20, 铜5"},
		{"WaterWell", "石头10, 木材5"},
		{"Bakery", "木材10, 石头5"},
		{"Tannery", "木材15, 铁5"},
		{"Apiary", "木材8"},
		{"Smokehouse", "木材10, 石头3"},
		{"CheeseFactory", "木材12, 铁3"},
		{"Sawmill", "铁20, 木材10"},
		{"StoneCutter", "铁15, 石头10"},
		{"OreWasher", "铁10, 木材5"},
		{"ChemicalLab", "铁20, 玻璃10"},
		{"BatteryFactory", "铁15, 铜5"},
		{"WireMill", "铁10, 铜10"},
		{"Foundry", "铁25, 粘土10"},
		{"RollingMill", "铁30, 石头10"},
		{"MachineShop", "铁40, 铜10, 电机2"},
		{"Factory", "铁100, 铜20, 电机5, 不锈钢10"}
		
		
    };
	// Unknown buildings show "未知资源" instead of failing.
	return costs.ContainsKey(building) ? costs[building] : "未知资源";
	}

		private int GetBuildDuration(string building)
		{
			var durations = new Dictionary<string, int>
    {
        { "StoneAxe", 1 },
        { "StonePickaxe", 1 },
        { "IronAxe", 2 },
        { "IronPickaxe", 2 },
        { "Saw", 2 },
        { "Drill", 2 },
        { "WoodenBoat", 8 },
        { "AdvancedWoodenBoat", 16 },
        { "SteamAdvancedWoodenBoat", 16 },
        { "MotorAdvancedWoodenBoat", 16 },
        { "BatteryAdvancedWoodenBoat", 16 },
        { "Ironclad", 24 },
        { "SteamIronclad", 24 },
        { "MotorIronclad", 24 },
        { "BatteryMotorIronclad", 24 },
        { "DualMotorIronclad", 24 },
        { "DualMotorBatteryIronclad", 24 },
        {"WeatherShip", 8},
        {"WeatherShipFromSteamAdvanced", 8},
        {"WeatherShipFromMotorAdvanced", 8},
        {"WeatherShipFromBatteryAdvanced", 8},
        {"WeatherShipFromSteamIronclad", 8},
        {"WeatherShipFromMotorIronclad", 8},
        {"WeatherShipFromBatteryMotorIronclad", 8},
        {"WeatherShipFromDualMotorIronclad", 8},
        {"WeatherShipFromDualMotorBatteryIronclad", 8},
        { "Kiln", 4 },
        { "BlastFurnace", 8 },
        { "Smelter", 4 },
        { "Loom", 2 },
        { "WoodenHouse", 4 },
        { "StoneWoodHouse", 4 },
        { "SteamEngine", 3 },
        { "Motor", 4 },
        { "WireSwitch", 2 },
        { "WindWheel", 8 },
        { "Tower", 8 },
        { "WindGenerator", 16 },
		{"Gunpowder", 1},
        { "WoodenBucket", 1 },
        { "IronBucket", 1 },
        { "LinenCloth", 3 },
		{"WindSock", 1},
        { "Hub", 1 },
        { "WindCup", 2 },
		{"ThermometerScreen", 2},
		{"Condenser", 2},
		{"Glass", 2},
		{"Thermometer", 2},
		{"Millstone", 1},
		{"FlourProduct", 1},
		{"ExplosivePack", 2},
		{"SolarPanel", 20},
		{"ManganeseDioxide", 1},
		{"ZincManganeseBattery", 1},
		{"Accumulator", 1},
		{"StainlessSteel", 4},
		{"Electrolyzer", 8},
		{"SmallWaterTank", 1},
		{"WaterTank", 1},
		{"LargeWaterTank", 1},
		{"Hygrometer", 2},
		{"RainGauge", 1},
		{"TungstenFilament", 2},
		{"Bulb", 1},
		{"Bread", 3},
		{"Lumbermill1", 4},
		{"Quarry1", 4},
		{"Lumbermill2", 4},
		{"Quarry2", 4},
		{"ChemicalPlant1", 4},
		{"WeatherStationWind", 4},
		{"WeatherStationTempHum", 4},
		{"CoinMold", 2},
		{"Ranch", 12},
		{"CharcoalKiln", 2},
		{"WindTurbine", 8},
		{"WaterWell", 4},
		{"Bakery", 6},
		{"Tannery", 8},
		{"Apiary", 2},
		{"Smokehouse", 4},
		{"CheeseFactory", 6},
		{"Sawmill", 8},
		{"StoneCutter", 8},
		{"OreWasher", 4},
		{"ChemicalLab", 10},
		{"BatteryFactory", 8},
		{"WireMill", 6},
		{"Foundry", 12},
		{"RollingMill", 12},
		{"MachineShop", 16},
		{"Factory", 24}
    };
			// Unknown names default to a duration of 1.
			return durations.ContainsKey(building) ? durations[building] : 1;
		}

		private string GetBuildEffect(string building)
		{
			// Only buildings with a notable effect are listed; the rest show "无特殊效果".
			var effects = new Dictionary<string, string>
    {
        { "WoodenHouse", "最大人口+25" },
        { "StoneWoodHouse", "最大人口+50" },
        { "Lumbermill1", "自动生产木材" },
		{"Quarry1", "自动生产石头"},
		{"Lumbermill2", "自动生产木材（双倍）"},
		{"Quarry2", "自动生产石头（双倍）"},
		{"Sawmill", "自动生产木材"},
		{"StoneCutter", "自动生产石头"},
		{"Foundry", "自动生产铁"},
		{"RollingMill", "自动生产钢"},
		{"CoinMold", "允许铸币"},
		{"SteamEngine", "解锁蒸汽动力"},
		{"Motor", "解锁电机"},
		{"WindGenerator", "发电"},
		{"SolarPanel", "太阳能发电"},
		{"Electrolyzer", "电解水制氢"},
		{"ChemicalPlant1", "基础化工"},
		{"WeatherStationWind", "测风"},
		{"WeatherStationTempHum", "测温湿度"},
		{"Ranch", "养殖动物"},
		{"CharcoalKiln", "烧木炭"},
		{"WindTurbine", "风力发电"},
		{"WaterWell", "提供水"},
		{"Bakery", "烤面包"},
		{"Tannery", "制革"},
		{"Apiary", "养蜂"},
		{"Smokehouse", "熏制"},
		{"CheeseFactory", "制奶酪"},
		{"OreWasher", "洗矿"},
		{"ChemicalLab", "化学实验室"},
		{"BatteryFactory", "电池生产"},
		{"WireMill", "拉丝"},
		{"MachineShop", "机械加工"},
		{"Factory", "大规模生产"},
		{ "Millstone", "磨面粉" },
		{"FlourProduct", "面粉产品"}
    };
			return effects.ContainsKey(building) ? effects[building] : "无特殊效果";
		}

		// 多选对话框
		private string ShowMultiSelectDialog(string title, string[] items)
		{
			// Modal checkbox list that returns the checked items joined by commas. Example: A and
			// C checked gives "A,C". Closing with the window's X returns "", which the war buttons
			// treat as cancel.
			Form form = new Form();
			form.Text = title;
			form.Size = new Size(300, 400);
			form.StartPosition = FormStartPosition.CenterParent;
			CheckedListBox clb = new CheckedListBox { Dock = DockStyle.Fill };
			foreach (var item in items) clb.Items.Add(item);
			Button okBtn = new Button { Text = "确定", Location = new Point(100, 330), Size = new Size(80, 30) };
			string result = "";
			okBtn.Click += (s, e) =>
			{
				foreach (var item in clb.CheckedItems)
				{
					result += (result == "" ? "" : ",") + item.ToString();
				}
				form.Close();
			};
			// The button is added before the docked list, so it sits above it in z-order and stays
			// visible over the filled area.
			form.Controls.Add(okBtn);
			form.Controls.Add(clb);
			// ShowDialog(this) blocks until the form closes. The closure has already written
			// result, so it can be returned after disposal.
			using (form) form.ShowDialog(this);
			return result;
		}

		// 单选对话框
		private string ShowSingleSelectDialog(string title, string[] items)
		{
			// Modal single-choice list. Only a double-click on an item confirms; closing otherwise
			// returns null.
			Form form = new Form();
			form.Text = title;
			form.Size = new Size(300, 400);
			form.StartPosition = FormStartPosition.CenterParent;
			ListBox lb = new ListBox { Dock = DockStyle.Fill };
			foreach (var item in items) lb.Items.Add(item);
			string result = null;
			// 双击列表项直接确定并关闭
			lb.DoubleClick += (s, e) =>
			{
				if (lb.SelectedItem != null)
				{
					result = lb.SelectedItem.ToString();
					form.Close();
				}
			};
			form.Controls.Add(lb);
			using (form) form.ShowDialog(this);
			return result;
		}
		/// <summary>
		/// Same double-click selection as ShowSingleSelectDialog in a smaller window. Callers add a
		/// "取消" entry and treat both it and null as cancel.
		/// </summary>
		private string ShowSelectionDialog(string title, string[] items)
{
    Form selForm = new Form();
    selForm.Text = title;
    selForm.Size = new Size(200, 300);
    selForm.StartPosition = FormStartPosition.CenterParent;
    ListBox listBox = new ListBox { Dock = DockStyle.Fill };
    listBox.Items.AddRange(items);
    string result = null;
    listBox.DoubleClick += (s, ev) => { if (listBox.SelectedItem != null) { result = listBox.SelectedItem.ToString(); selForm.Close(); } };
    selForm.Controls.Add(listBox);
    using (selForm) selForm.ShowDialog(this);
    return result;
}

		// 从状态中获取已备战国家列表
		private string GetPreparedNations()
		{
			// Returns the prepared nations as one comma-joined string, or "" when the state lacks
			// them. Request exceptions reach the caller.
			var data = new Dictionary<string, object>();
			data["action"] = "state";
			data["currentUsername"] = currentUsername;
			string resp = RequestProxy(data);
			var result = serializer.Deserialize<Dictionary<string, object>>(resp);
			if (result.ContainsKey("State"))
			{
				var state = result["State"] as Dictionary<string, object>;
				if (state != null && state.ContainsKey("PreparedNations"))
				{
					var prepared = state["PreparedNations"] as ArrayList;
					if (prepared != null)
						return string.Join(",", prepared.ToArray());
				}
			}
			return "";
		}

		private string GetDeclaredNations()
		{
			// Like GetPreparedNations but for DeclaredNations. The attack, bomb and cannon buttons
			// split the result on commas and show a message when it is empty.
			var data = new Dictionary<string, object>();
			data["action"] = "state";
			data["currentUsername"] = currentUsername;
			string resp = RequestProxy(data);
			var result = serializer.Deserialize<Dictionary<string, object>>(resp);
			if (result.ContainsKey("State"))
			{
				var state = result["State"] as Dictionary<string, object>;
				if (state != null && state.ContainsKey("DeclaredNations"))
				{
					var declared = state["DeclaredNations"] as ArrayList;
					if (declared != null)
						return string.Join(",", declared.ToArray());
				}
			}
			return "";
		}

		// 获取所有国家名（通过代理 nations 接口）
		private string[] GetNationList()
		{
			// Every nation name, including the player's own and unowned ones; the war dialogs
			// offer all of them.
			var data = new Dictionary<string, object>();
			data["action"] = "nations";
			string resp = RequestProxy(data);
			var nations = serializer.Deserialize<List<Dictionary<string, object>>>(resp);
			List<string> names = new List<string>();
			foreach (var n in nations) names.Add(n["name"].ToString());
			return names.ToArray();
		}

		/// <summary>
		/// Posts a prepared action and refreshes state on success on the same thread, usually the
		/// UI thread from a click. Failures and errors are shown in message boxes.
		/// </summary>
		private void SendAction(Dictionary<string, object> postData)
		{
			try
			{
				string resp = RequestProxy(postData);
				var result = serializer.Deserialize<Dictionary<string, object>>(resp);
				// A reply without "success": true is treated as failure and shows its error text,
				// or "未知错误" if there is none.
				if (result.ContainsKey("success") && (bool)result["success"])
				{
					RefreshState();
				}
				else
				{
					string error = result.ContainsKey("error") ? result["error"].ToString() : "未知错误";
					MessageBox.Show($"操作失败: {error}");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("请求失败: " + ex.Message);
			}
		}

		/// <summary>
		/// Lets the user delete a queued operation that starts at the current time point. It sends
		/// that operation's position in the server's Operations array as the index.
		/// </summary>
		private void BtnDelete_Click(object sender, EventArgs e)
{
    if (string.IsNullOrEmpty(currentUsername)) { MessageBox.Show("请先注册"); return; }

    // 获取当前状态中的操作列表
    var data = new Dictionary<string, object>();
    data["action"] = "state";
    data["currentUsername"] = currentUsername;
    string resp;
    try { resp = RequestProxy(data); }
    catch (Exception ex) { MessageBox.Show("无法获取状态: " + ex.Message); return; }
    var result = serializer.Deserialize<Dictionary<string, object>>(resp);
    if (result.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }

    var state = result["State"] as Dictionary<string, object>;
    // Assumes State, CurrentTimePoints and Operations exist once no error key is present.
    double currentTime = Convert.ToDouble(state["CurrentTimePoints"]);
    var ops = state["Operations"] as ArrayList;

    List<Dictionary<string, object>> operations = new List<Dictionary<string, object>>();
    if (ops != null)
    {
        foreach (var o in ops)
        {
            operations.Add(o as Dictionary<string, object>);
        }
    }

                // 筛选可删除的操作（开始时间等于当前时间的操作）
                List<int> deletableIndices = new List<int>();
    // Tolerance of 0.001 for floating values. Example: current 120 makes start 120.0004 deletable,
    // but not 120.01.
    for (int i = 0; i < operations.Count; i++)
    {
        double startTime = Convert.ToDouble(operations[i]["StartTime"]);
        // 允许浮点误差，使用差值小于一个极小数
        if (Math.Abs(startTime - currentTime) < 0.001)
        {
            deletableIndices.Add(i);
        }
    }

    if (deletableIndices.Count == 0)
    {
        MessageBox.Show("没有可以删除的行动（只有开始时间等于当前时间点的行动才能删除）");
        return;
    }

    // 显示选择窗口
    Form selectForm = new Form();
    selectForm.Text = "选择要删除的行动";
    selectForm.Size = new Size(400, 300);
    selectForm.StartPosition = FormStartPosition.CenterParent;
    ListBox listBox = new ListBox { Dock = DockStyle.Fill };
    foreach (int idx in deletableIndices)
    {
        var op = operations[idx];
        string type = op["Type"].ToString();
        string extra = type;
        // Checks more detail keys than the queue display (CropType, ChemicalRecipe), first match
        // wins.
        if (op.ContainsKey("Resource")) extra += " " + op["Resource"];
        else if (op.ContainsKey("Building")) extra += " " + op["Building"];
        else if (op.ContainsKey("CropType")) extra += " " + op["CropType"];
        else if (op.ContainsKey("ChemicalRecipe")) extra += " " + op["ChemicalRecipe"];
        else if (op.ContainsKey("ActionName")) extra += " " + op["ActionName"];
                    listBox.Items.Add(extra);
    }

    // Selecting an item asks for confirmation right away; there is no separate OK button.
    listBox.SelectedIndexChanged += (s, ev) =>
    {
        if (listBox.SelectedItem != null)
        {
            // Maps the list row back to the server array position. Example: deletable indices [2,
            // 5]; picking the second row sends index 5.
            int selectedIndex = deletableIndices[listBox.SelectedIndex];
            if (MessageBox.Show("确定删除该行动吗？", "确认", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var deleteData = new Dictionary<string, object>();
                deleteData["action"] = "delete";
                deleteData["currentUsername"] = currentUsername;
                var paramDict = new Dictionary<string, object>();
                paramDict["index"] = selectedIndex;
                deleteData["params"] = paramDict;
                try
                {
                    string deleteResp = RequestProxy(deleteData);
                    var deleteResult = serializer.Deserialize<Dictionary<string, object>>(deleteResp);
                    if (deleteResult.ContainsKey("success") && (bool)deleteResult["success"])
                    {
                        MessageBox.Show("删除成功");
                        RefreshState();
                    }
                    else
                    {
                        string error = deleteResult.ContainsKey("error") ? deleteResult["error"].ToString() : "未知错误";
                        MessageBox.Show("删除失败: " + error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("请求失败: " + ex.Message);
                }
                // Closes only after Yes. Answering No keeps the dialog open for another choice.
                selectForm.Close();
            }
        }
    };

    selectForm.Controls.Add(listBox);
    using (selectForm) selectForm.ShowDialog(this);
}
/// <summary>
/// Shows the population-based cap as a hint, then sends a "recruit" action through DoAction. Only a
/// positive count is required here; the cap itself is not enforced before sending.
/// </summary>
private void BtnRecruit_Click(object sender, EventArgs e)
{
    // 获取当前人口和兵力，用于提示
    var data = new Dictionary<string, object>();
    data["action"] = "state";
    data["currentUsername"] = currentUsername;
    string resp;
    try { resp = RequestProxy(data); }
    catch { MessageBox.Show("无法获取状态，请重试"); return; }
    var result = serializer.Deserialize<Dictionary<string, object>>(resp);
    if (result.ContainsKey("error")) { MessageBox.Show("状态获取失败"); return; }
    var state = result["State"] as Dictionary<string, object>;
    int pop = Convert.ToInt32(state["Population"]);
    int normal = state.ContainsKey("NormalTroops") ? Convert.ToInt32(state["NormalTroops"]) : 0;
    int elite = state.ContainsKey("EliteTroops") ? Convert.ToInt32(state["EliteTroops"]) : 0;
    // Cap is three quarters of population, truncated. Example: population 101 gives (int)75.75 =
    // 75; with 40 troops the prompt offers 35.
    int maxMil = (int)(pop * 0.75);
    int totalMil = normal + elite;
    string input = Interaction.InputBox(
        $"当前人口 {pop}，总兵 {totalMil}，最多可征 {maxMil - totalMil} 人\n输入征兵数量:", "征兵", "1");
    int count;
    if (int.TryParse(input, out count) && count > 0)
        DoAction("recruit", count.ToString());
    else
        MessageBox.Show("请输入有效的正整数");
}

    }
}
