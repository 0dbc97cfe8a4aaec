/*
 * Checks WageSelectionForm's outcomes directly, without MainForm: a pay below five is refused
 * through a message box, 不发工资 zeroes the wage, and closing the window leaves it cancelled.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CivilizationClient.Tests
{
    public class WageSelectionFormTests
    {
        static NumericUpDown[] Amounts(Form f) => Dialogs.All(f).OfType<NumericUpDown>().ToArray();

        [Fact]
        public void PayUnderFiveIsRefusedNoWageZeroesAndTitleBarCloseCancels()
        {
            var form = new WageSelectionForm(10, 10, 10);
            form.Show();
            var amounts = Amounts(form);
            // 2 + 1 + 1 = 4, one below the minimum of five; the refused form keeps Cancelled set
            // and its wages at zero.
            amounts[0].Value = 2; amounts[1].Value = 1; amounts[2].Value = 1;
            Dialogs.Run(() => Dialogs.Click("支付工资")(form), Dialogs.Yes);
            Assert.Contains("支付的工资总额不能少于5", Dialogs.Seen[0]);
            Assert.True(form.Cancelled);
            Assert.Equal(0, form.WageCopper + form.WageAluminum + form.WageSilver);

            // Raising silver gives 2 + 1 + 2 = 5, which is accepted with no message box, so no Run
            // is needed.
            amounts[2].Value = 2;
            Dialogs.Click("支付工资")(form);
            Assert.False(form.Cancelled);
            Assert.Equal((2, 1, 2), (form.WageCopper, form.WageAluminum, form.WageSilver));

            form = new WageSelectionForm(10, 10, 10);
            form.Show();
            // An entered copper amount is discarded once no wage is chosen.
            Amounts(form)[0].Value = 7;
            Dialogs.Click("不发工资")(form);
            Assert.True(form.NoWage);
            Assert.False(form.Cancelled);
            Assert.Equal(0, form.WageCopper);

            form = new WageSelectionForm(10, 10, 10);
            form.Show();
            form.Close();
            Assert.True(form.Cancelled);
        }
    }
}
