// A plain stand-in for the game's proxy server, so that CivilizationClient can be run and tested on this
// machine. It keeps players in memory, checks and queues what the client sends, applies the effects the
// client reads back (troops, war lists, coins, tax settings, messages) and nothing of the game's economy.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CivilizationServer
{
    public class Player
    {
        public string Username, Nation;
        public Dictionary<string, int> Resources = new Dictionary<string, int>
        {
            ["Wood"] = 50, ["Stone"] = 50, ["IronOre"] = 10, ["Copper"] = 2, ["Silver"] = 1
        };
        public List<string> Buildings = new List<string> { "WoodenHouse" };
        public Dictionary<string, int> Tools = new Dictionary<string, int> { ["StoneAxe"] = 1 };
        public List<Dictionary<string, object>> Operations = new List<Dictionary<string, object>>();
        public int Morale = 60, MilitaryMorale = 50, Prestige = 10, Power = 10;
        public int NormalTroops = 10, EliteTroops = 0, Population = 100;
        public int CoinCopper = 20, CoinAluminum = 10, CoinSilver = 5;
        public int ActionsUsedThisRound, TimeSlotActionsUsed;
        public List<string> PreparedNations = new List<string>(), DeclaredNations = new List<string>();
        public Dictionary<string, object> Tax;
    }

    public class ProxyServer
    {
        const int PointsPerDay = 24;
        static readonly Dictionary<string, int> Durations = new Dictionary<string, int>
        {
            ["collect"] = 20, ["smelt"] = 20, ["build"] = 4, ["chemical"] = 4, ["plant"] = 320, ["mill"] = 4,
            ["ferment"] = 12, ["hunt"] = 40, ["tame"] = 20, ["morale"] = 4, ["castcoin"] = 1, ["manufacture"] = 16,
            ["recruit"] = 28
        };

        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly HttpListener listener = new HttpListener();
        readonly List<string> nations;
        readonly int startDay;
        Timer clock;
        volatile bool running = true;

        public Dictionary<string, Player> Players { get; } = new Dictionary<string, Player>();
        public List<string> Messages { get; } = new List<string>();
        public int TimePoint { get; private set; }

        public ProxyServer(int port, int startDay, IEnumerable<string> nations)
        {
            this.startDay = startDay;
            this.nations = nations.Where(n => n.Trim() != "").Select(n => n.Trim()).ToList();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: CivilizationServer <port> [start day] [seconds per time point]");
                return;
            }
            var nationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nations.txt");
            var server = new ProxyServer(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 1, File.ReadAllLines(nationFile));
            server.Start(args.Length > 2 ? double.Parse(args[2]) : 30);
            Console.WriteLine($"proxy stand-in on http://127.0.0.1:{args[0]}/api/proxy");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(double secondsPerPoint)
        {
            listener.Start();
            new Thread(() =>
            {
                while (running)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    new Thread(() => Handle(context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            var period = TimeSpan.FromSeconds(secondsPerPoint);
            clock = new Timer(_ => Tick(), null, period, period);
        }

        public void Stop()
        {
            running = false;
            clock?.Dispose();
            listener.Close();
        }

        /// <summary>One time point passes: finished operations leave the queue, the slot's count restarts.</summary>
        public void Tick()
        {
            lock (Players)
            {
                TimePoint++;
                foreach (var p in Players.Values)
                {
                    foreach (var op in p.Operations.Where(o => (int)o["StartTime"] + (int)o["Duration"] <= TimePoint).ToList())
                    {
                        p.Operations.Remove(op);
                        if (op.ContainsKey("Building")) p.Buildings.Add((string)op["Building"]);
                        Messages.Add($"{p.Nation}: {op["Type"]} 完成");
                    }
                    p.TimeSlotActionsUsed = 0;
                    if (TimePoint % PointsPerDay == 0) p.ActionsUsedThisRound = 0;
                }
            }
        }

        public string GameDateTime()
        {
            int day = startDay - 1 + TimePoint / PointsPerDay;
            return $"第1年{1 + day / 30}月{1 + day % 30}日 {TimePoint % PointsPerDay}时";
        }

        void Handle(HttpListenerContext context)
        {
            try
            {
                var user = context.Request.QueryString["currentUsername"];
                if (context.Request.HttpMethod == "GET" && user != null)
                {
                    Stream(context, "state", () => { lock (Players) return Players.ContainsKey(user) ? json.Serialize(State(Players[user])) : null; });
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = json.Deserialize<Dictionary<string, object>>(body);
                if ((request["action"] as string) == "map_sse")
                {
                    string sent = null;
                    Stream(context, "map", () =>
                    {
                        string owners;
                        lock (Players) owners = string.Join(",", nations.Select(Owner));
                        if (owners == sent) return null;
                        sent = owners;
                        return Map();
                    });
                    return;
                }
                string answer;
                lock (Players) answer = json.Serialize(Answer(request));
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { try { context.Response.Abort(); } catch { } }
        }

        /// <summary>Sends an event whenever next() gives data other than the last sent; null means nothing new.</summary>
        void Stream(HttpListenerContext context, string name, Func<string> next)
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            var output = context.Response.OutputStream;
            string last = null;
            while (running)
            {
                string data = next();
                if (data != null && data != last)
                {
                    var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {data}\n\n");
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                    last = data;
                }
                Thread.Sleep(300);
            }
            context.Response.Abort();
        }

        string Owner(string nation) => Players.Values.FirstOrDefault(p => p.Nation == nation)?.Username;

        /// <summary>The nations in a grid, each coloured by whether and by whom it is held, as a base64 PNG.</summary>
        string Map()
        {
            int cols = (int)Math.Ceiling(Math.Sqrt(nations.Count)), rows = (nations.Count + cols - 1) / cols;
            using (var bitmap = new Bitmap(864, 720))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 14))
            {
                g.Clear(Color.SeaGreen);
                int w = 864 / cols, h = 720 / rows;
                for (int i = 0; i < nations.Count; i++)
                {
                    string owner;
                    lock (Players) owner = Owner(nations[i]);
                    var cell = new Rectangle(i % cols * w + 4, i / cols * h + 4, w - 8, h - 8);
                    var colour = owner == null ? Color.LightGray : Color.FromArgb(255, 120 + (owner.GetHashCode() & 0x7F), 160, 90);
                    using (var brush = new SolidBrush(colour)) g.FillRectangle(brush, cell);
                    g.DrawString(nations[i] + "\n" + (owner ?? "空闲"), font, Brushes.Black, cell.X + 8, cell.Y + 8);
                }
                using (var ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        object Error(string text) => new Dictionary<string, object> { ["error"] = text };

        static readonly Dictionary<string, object> Success = new Dictionary<string, object> { ["success"] = true };

        object Answer(Dictionary<string, object> request)
        {
            string action = request["action"] as string;
            request.TryGetValue("username", out var username);
            switch (action)
            {
                case "nations":
                    return nations.Select(n => new Dictionary<string, object> { ["name"] = n, ["playerUsername"] = Owner(n) }).ToList();
                case "message":
                    return Messages.ToList();
                case "register":
                {
                    string name = username as string, nation = request["nation"] as string;
                    if (string.IsNullOrEmpty(name)) return Error("用户名不能为空");
                    if (Players.ContainsKey(name)) return Error("用户名已被使用");
                    if (!nations.Contains(nation)) return Error("没有这个国家");
                    if (Owner(nation) != null) return Error("国家已被占用");
                    Players[name] = new Player { Username = name, Nation = nation };
                    Messages.Add($"{name} 加入了 {nation}");
                    return new Dictionary<string, object> { ["success"] = true, ["nation"] = nation };
                }
                case "login":
                    return username is string n && Players.ContainsKey(n)
                        ? new Dictionary<string, object> { ["success"] = true, ["nation"] = Players[n].Nation }
                        : Error("用户不存在");
            }
            if (!(request.TryGetValue("currentUsername", out var user) && user is string u && Players.TryGetValue(u, out var player)))
                return Error("用户不存在");
            var parameters = request.TryGetValue("params", out var ps) ? (Dictionary<string, object>)ps : new Dictionary<string, object>();
            switch (action)
            {
                case "state":
                    return State(player);
                case "delete":
                {
                    int index = Convert.ToInt32(parameters["index"]);
                    if (index < 0 || index >= player.Operations.Count) return Error("没有这个行动");
                    if ((int)player.Operations[index]["StartTime"] != TimePoint) return Error("只能删除开始于当前时间点的行动");
                    player.Operations.RemoveAt(index);
                    return Success;
                }
                case "action":
                    string error = Act(player, (string)parameters["type"], parameters["param"] as string ?? "", parameters);
                    if (error != null) return Error(error);
                    player.ActionsUsedThisRound++;
                    player.TimeSlotActionsUsed++;
                    return Success;
            }
            return Error("未知请求: " + action);
        }

        /// <summary>Checks one action, takes its wage, applies what the client reads back and queues it; returns an error or null.</summary>
        string Act(Player p, string type, string param, Dictionary<string, object> parameters)
        {
            int copper = Convert.ToInt32(parameters["wageCopper"]), aluminum = Convert.ToInt32(parameters["wageAluminum"]), silver = Convert.ToInt32(parameters["wageSilver"]);
            if (copper < 0 || aluminum < 0 || silver < 0 || copper > p.CoinCopper || aluminum > p.CoinAluminum || silver > p.CoinSilver)
                return "国库不足以支付工资";
            int.TryParse(param, out int count);
            string field = "ActionName", value = param == "" ? type : param;
            switch (type)
            {
                case "collect": field = "Resource"; break;
                case "build": field = "Building"; break;
                case "plant": field = "CropType"; break;
                case "chemical": field = "ChemicalRecipe"; break;
                case "smelt":
                    var parts = param.Split('|');
                    if (parts.Length != 2 || !int.TryParse(parts[1], out count) || count < 1) return "冶炼数量无效";
                    field = "Resource"; value = parts[0] + " x" + count;
                    break;
                case "morale":
                    p.Morale = Math.Min(100, p.Morale + 5);
                    break;
                case "castcoin":
                    string metal = parameters["currency"] as string == "CoinAluminum" ? "Aluminum" : parameters["currency"] as string == "CoinSilver" ? "Silver" : "Copper";
                    if (!p.Resources.TryGetValue(metal, out int held) || held < 1) return "没有可铸币的" + metal;
                    p.Resources[metal] = held - 1;
                    if (metal == "Copper") p.CoinCopper += 5; else if (metal == "Aluminum") p.CoinAluminum += 5; else p.CoinSilver += 5;
                    value = (string)parameters["currency"];
                    break;
                case "recruit":
                    if (count < 1 || p.NormalTroops + p.EliteTroops + count > p.Population * 3 / 4) return "征兵后总兵不得超过人口的四分之三";
                    p.NormalTroops += count;
                    break;
                case "reduce_troops":
                    if (count < 1 || count > p.NormalTroops + p.EliteTroops) return "裁兵数量超过现有士兵";
                    int fromNormal = Math.Min(count, p.NormalTroops);
                    p.NormalTroops -= fromNormal;
                    p.EliteTroops -= count - fromNormal;
                    break;
                case "train_elite":
                    if (count < 1 || count > p.NormalTroops) return "普通兵不足";
                    p.NormalTroops -= count; p.EliteTroops += count;
                    break;
                case "cancel_elite":
                    if (count < 1 || count > p.EliteTroops) return "精兵不足";
                    p.EliteTroops -= count; p.NormalTroops += count;
                    break;
                case "prepareWar":
                case "declareWar":
                    var targets = param.Split(',').Select(t => t.Trim()).ToList();
                    if (targets.Any(t => !nations.Contains(t) || t == p.Nation)) return "无效的目标国家";
                    if (type == "prepareWar") { p.PreparedNations.AddRange(targets.Except(p.PreparedNations)); break; }
                    var unprepared = targets.Where(t => !p.PreparedNations.Contains(t) && !Players.Values.Any(o => o.Nation == t && o.DeclaredNations.Contains(p.Nation)));
                    if (unprepared.Any()) return "尚未备战: " + string.Join(",", unprepared);
                    p.DeclaredNations.AddRange(targets.Except(p.DeclaredNations));
                    break;
                case "attack_normal":
                case "attack_bomb":
                case "fire_cannon":
                    if (!p.DeclaredNations.Contains(param.Split('|')[0])) return "未对该国宣战";
                    break;
                case "tax":
                    p.Tax = json.Deserialize<Dictionary<string, object>>(param);
                    Messages.Add($"{p.Nation} 调整了税收");
                    return null;
                case "shutdown":
                case "resume":
                    Messages.Add($"{p.Nation} {(type == "shutdown" ? "停工" : "复工")}");
                    return null;
            }
            p.CoinCopper -= copper; p.CoinAluminum -= aluminum; p.CoinSilver -= silver;
            p.Operations.Add(new Dictionary<string, object>
            {
                ["Type"] = type, ["StartTime"] = TimePoint, ["Duration"] = Durations.TryGetValue(type, out int d) ? d : 8, [field] = value
            });
            Messages.Add($"{p.Nation}: {type} {value}");
            return null;
        }

        public Dictionary<string, object> State(Player p)
        {
            var state = new Dictionary<string, object>
            {
                ["ResourceList"] = p.Resources.Select(r => new Dictionary<string, object> { ["Type"] = r.Key, ["Amount"] = r.Value }).ToList(),
                ["Buildings"] = p.Buildings, ["Tools"] = p.Tools, ["Operations"] = p.Operations,
                ["CurrentTimePoints"] = TimePoint, ["Morale"] = p.Morale, ["MilitaryMorale"] = p.MilitaryMorale,
                ["Prestige"] = p.Prestige, ["Power"] = p.Power, ["NormalTroops"] = p.NormalTroops, ["EliteTroops"] = p.EliteTroops,
                ["TotalTroops"] = p.NormalTroops + p.EliteTroops, ["EffectivePower"] = (p.NormalTroops + 2 * p.EliteTroops) * p.Morale / 100.0,
                ["IsChaotic"] = p.Morale < 30, ["Population"] = p.Population,
                ["CoinCopperAmount"] = p.CoinCopper, ["CoinAluminumAmount"] = p.CoinAluminum, ["CoinSilverAmount"] = p.CoinSilver,
                ["MaxActionsPerRound"] = 20, ["ActionsUsedThisRound"] = p.ActionsUsedThisRound,
                ["MaxActionsPerTimeSlot"] = 5, ["TimeSlotActionsUsed"] = p.TimeSlotActionsUsed,
                ["PreparedNations"] = p.PreparedNations, ["DeclaredNations"] = p.DeclaredNations
            };
            return new Dictionary<string, object> { ["GameDateTime"] = GameDateTime(), ["State"] = state };
        }
    }
}
