/*
 * Declares the numeric identifiers the client uses for resources, buildings, seasons and tools, a
 * dialog for choosing a wage paid in copper, aluminum and silver coins, and the entry point that
 * runs a MainForm. The dialog is built from the treasury's three coin counts, and each count caps
 * its spinner. After the dialog closes, the caller reads Cancelled, NoWage and the three Wage
 * properties. Cancelled starts true, so closing the window any way other than the pay or no-wage
 * buttons counts as a cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CivilizationClient
{
    #region Enums
    /// <summary>
    /// Every member has an explicit number, so values stay fixed if members are reordered. Many
    /// names also exist in BuildingType with a different number: StoneAxe is 109 here but 0 there.
    /// Converting between the two enums must therefore go by name, not by casting the value.
    /// </summary>
    public enum ResourceType
    {
        Wood = 0, Stone = 1, Clay = 2, Coal = 3, Sand = 4, Lime = 5,
        IronOre = 6, CopperOre = 7, AluminumOre = 8, SilverOre = 9,
        TungstenOre = 10, Magnetite = 11, Cryolite = 12, Monazite = 13,
        Saltpeter = 14, Sulfur = 15, Silicon = 16,
        ZincOre = 17, LeadOre = 18, Chromite = 19, MercuryOre = 20,
        NickelOre = 21, ManganeseOre = 22, Pyrolusite = 23, Diamond = 24,
        Chalcanthite = 25, Copperas = 26,
        Iron = 27, Copper = 28, Aluminum = 29, Silver = 30,
        Lead = 31, Chromium = 32, Nickel = 33, Mercury = 34,
        Tungsten = 35, Manganese = 36, Zinc = 37,
        SulfuricAcid = 38, NitricAcid = 39, Hydrogen = 40,
        Bromine = 41, Methane = 42, Bromomethane = 43,
        Toluene = 44, TNT = 45, Linen = 46,
        SpringWheat = 47, WinterWheat = 48, Cabbage = 49,
        Flour = 50, Dough = 51, Bread = 52, LinenCloth = 53,
        Glass = 54, Gunpowder = 55, ExplosivePack = 56,
        SteamEngine = 57, Motor = 58, WireSwitch = 59,
        WindWheel = 60, Tower = 61, WindGenerator = 62,
        WoodenBucket = 63, IronBucket = 64, WindSock = 65,
        Hub = 66, WindCup = 67, ThermometerScreen = 68,
        Condenser = 69, Thermometer = 70,
        Millstone = 71, FlourProduct = 72,
        ManganeseDioxide = 73, ZincManganeseBattery = 74,
        Drill = 75, Accumulator = 76, StainlessSteel = 77,
        Electrolyzer = 78, SmallWaterTank = 79, WaterTank = 80,
        LargeWaterTank = 81, Hygrometer = 82, RainGauge = 83,
        TungstenFilament = 84, Bulb = 85,
        FermentedDough = 86, BreadProduct = 87,
        WoodenBoat = 88, AdvancedWoodenBoat = 89, SteamAdvancedWoodenBoat = 90,
        MotorAdvancedWoodenBoat = 91, BatteryAdvancedWoodenBoat = 92,
        Ironclad = 93, SteamIronclad = 94, MotorIronclad = 95,
        BatteryMotorIronclad = 96, DualMotorIronclad = 97, DualMotorBatteryIronclad = 98,
        WeatherShip = 99, WeatherShipFromSteamAdvanced = 100, WeatherShipFromMotorAdvanced = 101,
        WeatherShipFromBatteryAdvanced = 102, WeatherShipFromSteamIronclad = 103,
        WeatherShipFromMotorIronclad = 104, WeatherShipFromBatteryMotorIronclad = 105,
        WeatherShipFromDualMotorIronclad = 106, WeatherShipFromDualMotorBatteryIronclad = 107,
        SolarPanel = 108,
        StoneAxe = 109,
        StonePickaxe = 110,
        IronAxe = 111,
        IronPickaxe = 112,
        Saw = 113,
        CoinCopper = 114,
        CoinAluminum = 115,
        CoinSilver = 116,
        CoinMold = 117,
        Pork = 118,
        Beef = 119,
        Milk = 120,
        Leather = 121,
        Population = 122,
        IronOxide = 123,
        Quicklime = 124,
        Charcoal = 125,
        Wolf = 126,
        WildBoar = 127,
        WildBison = 128,
        WildCat = 129,
        Rat = 130,
        Snake = 131,
        Mosquito = 132,
        Cockroach = 133,
        Fly = 134,
        Water = 135,
        Oxygen = 136,
        Seawater = 137,
        Benzene = 138,
        Meat = 139,
        Fish = 140,
        Steel = 141,
        Cannon = 142,
        Cannonball = 143
    }

    /// <summary>
    /// Covers both buildings and craftable items, numbered on its own from 0 and independent of
    /// ResourceType.
    /// </summary>
    public enum BuildingType
    {
        StoneAxe = 0, StonePickaxe = 1, IronAxe = 2, IronPickaxe = 3, Saw = 4, Drill = 5,
        WoodenBoat = 6, AdvancedWoodenBoat = 7, SteamAdvancedWoodenBoat = 8,
        MotorAdvancedWoodenBoat = 9, BatteryAdvancedWoodenBoat = 10,
        Ironclad = 11, SteamIronclad = 12, MotorIronclad = 13,
        BatteryMotorIronclad = 14, DualMotorIronclad = 15, DualMotorBatteryIronclad = 16,
        WeatherShip = 17,
        WeatherShipFromSteamAdvanced = 18, WeatherShipFromMotorAdvanced = 19,
        WeatherShipFromBatteryAdvanced = 20,
        WeatherShipFromSteamIronclad = 21, WeatherShipFromMotorIronclad = 22,
        WeatherShipFromBatteryMotorIronclad = 23,
        WeatherShipFromDualMotorIronclad = 24, WeatherShipFromDualMotorBatteryIronclad = 25,
        Kiln = 26, BlastFurnace = 27, Smelter = 28, Loom = 29,
        WoodenHouse = 30, StoneWoodHouse = 31,
        SteamEngine = 32, Motor = 33, WireSwitch = 34, WindWheel = 35, Tower = 36, WindGenerator = 37,
        Gunpowder = 38, WoodenBucket = 39, IronBucket = 40,
        LinenCloth = 41, WindSock = 42, Hub = 43, WindCup = 44,
        ThermometerScreen = 45, Condenser = 46, Glass = 47, Thermometer = 48,
        Millstone = 49, FlourProduct = 50, ExplosivePack = 51,
        SolarPanel = 52,
        ManganeseDioxide = 53, ZincManganeseBattery = 54, Accumulator = 55,
        StainlessSteel = 56, Electrolyzer = 57,
        SmallWaterTank = 58, WaterTank = 59, LargeWaterTank = 60,
        Hygrometer = 61, RainGauge = 62,
        TungstenFilament = 63, Bulb = 64,
        Bread = 65,
        Lumbermill1 = 66, Quarry1 = 67, Lumbermill2 = 68, Quarry2 = 69,
        ChemicalPlant1 = 70,
        WeatherStationWind = 71, WeatherStationTempHum = 72,
        CoinMold = 73,
        Ranch = 74,
        CharcoalKiln = 75,
        WindTurbine = 76,
        WaterWell = 77,
        Bakery = 78,
        Tannery = 79,
        Apiary = 80,
        Smokehouse = 81,
        CheeseFactory = 82,
        Sawmill = 83,
        StoneCutter = 84,
        OreWasher = 85,
        ChemicalLab = 86,
        BatteryFactory = 87,
        WireMill = 88,
        Foundry = 89,
        RollingMill = 90,
        MachineShop = 91,
        Factory = 92
    }

    /// <summary>
    /// No explicit values, so declaration order gives Spring 0, Summer 1, Autumn 2 and Winter 3.
    /// </summary>
    public enum Season { Spring, Summer, Autumn, Winter }

    /// <summary>
    /// Numbered implicitly, with None as 0, which is also the default of an unset ToolType.
    /// Inserting a member shifts every later value.
    /// </summary>
    public enum ToolType
    {
        None,
        StoneAxe, StonePickaxe, IronAxe, IronPickaxe, Saw,
        Drill,
        Hammer, Chisel, File, Wrench, Pliers, SolderingIron, Multimeter, Oscilloscope,
        WeldingMachine, Lathe, MillingMachine, CNC, ThreeDPrinter
    }
    #endregion

    // ---------- 工资选择窗口 ----------
    public class WageSelectionForm : Form
    {
        /// <summary>
        /// Each spinner's Maximum comes from the matching treasury count, so the player cannot pick
        /// more coins of a kind than are held.
        /// </summary>
        private NumericUpDown nudCopper, nudAluminum, nudSilver;
        private Button btnPay, btnNoWage, btnCancel;
        /// <summary>
        /// Copies of the constructor arguments. InitializeComponent reads them for the info label
        /// and the spinner limits.
        /// </summary>
        private int maxCopper, maxAluminum, maxSilver;

        /// <summary>
        /// Set only by the pay and no-wage handlers, so they stay 0 after a cancel.
        /// </summary>
        public int WageCopper { get; private set; }
        public int WageAluminum { get; private set; }
        public int WageSilver { get; private set; }
        public bool Cancelled { get; private set; }
        public bool NoWage { get; private set; }

        public WageSelectionForm(int maxCu, int maxAl, int maxSi)
        {
            // Stored before InitializeComponent runs, because it reads these fields when building
            // the controls.
            maxCopper = maxCu; maxAluminum = maxAl; maxSilver = maxSi;
            Cancelled = true;
            NoWage = false;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "选择工资支付";
            this.Size = new Size(350, 220);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            Label lblInfo = new Label { Text = $"当前国库：铜币 {maxCopper}  铝币 {maxAluminum}  银币 {maxSilver}", Location = new Point(10, 5), AutoSize = true, ForeColor = Color.Blue };
            Label lblCu = new Label { Text = "铜币:", Location = new Point(10, 30), AutoSize = true };
            nudCopper = new NumericUpDown { Location = new Point(60, 27), Width = 80, Minimum = 0, Maximum = maxCopper };
            Label lblAl = new Label { Text = "铝币:", Location = new Point(150, 30), AutoSize = true };
            nudAluminum = new NumericUpDown { Location = new Point(200, 27), Width = 80, Minimum = 0, Maximum = maxAluminum };
            Label lblSi = new Label { Text = "银币:", Location = new Point(10, 60), AutoSize = true };
            nudSilver = new NumericUpDown { Location = new Point(60, 57), Width = 80, Minimum = 0, Maximum = maxSilver };

            btnPay = new Button { Text = "支付工资", Location = new Point(10, 100), Size = new Size(80, 30) };
            btnPay.Click += BtnPay_Click;
            btnNoWage = new Button { Text = "不发工资", Location = new Point(100, 100), Size = new Size(80, 30) };
            btnNoWage.Click += BtnNoWage_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(190, 100), Size = new Size(80, 30) };
            btnCancel.Click += BtnCancel_Click;

            this.Controls.AddRange(new Control[] { lblInfo, lblCu, nudCopper, lblAl, nudAluminum, lblSi, nudSilver, btnPay, btnNoWage, btnCancel });
        }

        private void BtnPay_Click(object sender, EventArgs e)
        {
            // The spinners keep the default of zero decimal places, so the casts drop nothing.
            int cu = (int)nudCopper.Value;
            int al = (int)nudAluminum.Value;
            int si = (int)nudSilver.Value;
            // The minimum applies to the plain sum of coin counts, whatever their kind. For
            // example, 2 copper + 3 silver = 5 passes, while 4 copper alone fails. On failure the
            // dialog stays open and no result property changes.
            int total = cu + al + si;
            if (total < 5)
            {
                MessageBox.Show("支付的工资总额不能少于5");
                return;
            }
            // The results are written and Cancelled is cleared only after the check passes, so a
            // rejected attempt leaves the form still reading as cancelled.
            WageCopper = cu; WageAluminum = al; WageSilver = si;
            Cancelled = false; NoWage = false;
            this.Close();
        }

        private void BtnNoWage_Click(object sender, EventArgs e)
        {
            // Zeroes the amounts and sets NoWage, so the caller can tell a deliberate unpaid round
            // from a cancel, which also has zero amounts.
            WageCopper = 0; WageAluminum = 0; WageSilver = 0;
            Cancelled = false; NoWage = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Resets the flag even though it already starts true; the Wage values are left
            // untouched.
            Cancelled = true;
            this.Close();
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as the
        /// clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must be called before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks running the message loop until MainForm closes, then Main returns and the
            // process ends.
            Application.Run(new MainForm());
        }
    }
}
