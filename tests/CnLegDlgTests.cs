/*
 * Checks how CnLegDlg turns the five values under the options registry key into its radio buttons
 * and check boxes, and that a dialog made on a missing key stores the defaults. Store writes
 * values in the order of Names; Shown makes and disposes one dialog and returns seven states in a
 * fixed order.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CADnormLegende.Tests
{
    public class CnLegDlgTests
    {
        private static readonly string[] Names = { "CnBlockType", "CnBlockCount", "CnAttributes", "CnAutoScale", "CnTableLayer" };

        /// <summary>optAll, optCn, chkQty, chkAll, chkScale, optCurrent, optLayer.</summary>
        private static bool[] Shown()
        {
            using (var dlg = new CnLegDlg())
            {
                // optCn is a non-public field, so it is read by reflection; a renamed field makes
                // GetField return null and this line throw.
                var optCn = (RadioButton)typeof(CnLegDlg).GetField("optCn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
                return new[] { dlg.optAll.Checked, optCn.Checked, dlg.chkQty.Checked, dlg.chkAll.Checked,
                    dlg.chkScale.Checked, dlg.optCurrent.Checked, dlg.optLayer.Checked };
            }
        }

        private static void Store(params int[] values)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(CommandTests.OptionsKey))
                for (var i = 0; i < Names.Length; i++) key.SetValue(Names[i], values[i]);
        }

        [Fact]
        public void ShowsAndStoresTheDefaultsOnFirstUse()
        {
            Registry.CurrentUser.DeleteSubKeyTree(CommandTests.OptionsKey, false);

            Assert.Equal(new[] { true, false, true, false, true, true, false }, Shown());
            using (var key = Registry.CurrentUser.OpenSubKey(CommandTests.OptionsKey))
                Assert.Equal(new object[] { 0, 1, 0, 1, 1 }, Names.Select(n => key.GetValue(n)));
        }

        [Fact]
        public void ShowsStoredValuesAndClearsAGroupForAnUnknownValue()
        {
            Registry.CurrentUser.DeleteSubKeyTree(CommandTests.OptionsKey, false);

            Store(1, 0, 1, 0, 0);
            Assert.Equal(new[] { false, true, false, true, false, false, true }, Shown());
            // 2 belongs to neither radio group, so both buttons of the block-type and table-layer
            // groups stay clear.
            Store(2, 1, 0, 1, 2);
            Assert.Equal(new[] { false, false, true, false, true, false, false }, Shown());
        }
    }
}
