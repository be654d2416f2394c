/*
 * Drives two dialogs through their controls, found by name, and checks what each hands back. The
 * layer picker turns the chosen radio button into a tile type and a URL that TileLayer maps back
 * to the same type. The new-scheme dialog stays open until it gets a non-blank name that no scheme
 * in the settings file already has.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class DialogTests
    {
        [Fact]
        public void LayerPickerGivesTheChosenLayerUrl()
        {
            using (FormShowLayerUI form = new FormShowLayerUI())
            {
                form.Show();
                Assert.NotNull(form.Icon);
                ((RadioButton)form.Controls.Find("satelliteImageRadioButton", false)[0]).Checked = true;
                ((Button)form.Controls.Find("okButton", false)[0]).PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(TileType.GoogleSatellite, form.TileType);
                Assert.Equal(GoogleMeta.SatelliteUrl, form.LayerUrl);
                Assert.Equal(TileType.GoogleSatellite, new TileLayer(form.LayerUrl).TileType);
                // Setting TileType directly must change LayerUrl as well, not only clicking a
                // radio button.
                form.TileType = TileType.BaiduVector;
                Assert.Equal(BaiduMeta.VectorUrl, form.LayerUrl);
            }
        }

        [Fact]
        public void NewSchemeNeedsANameThatIsNotTaken()
        {
            // The settings file holds one scheme named Taken, so the lower-case attempt below
            // still collides with it.
            TestEnvironment.WriteConfig("<Scheme name=\"Taken\"/>");
            using (FormNewScheme form = new FormNewScheme())
            {
                form.Show();
                TextBox name = (TextBox)form.Controls.Find("textBoxName", false)[0];
                Button ok = (Button)form.Controls.Find("iOK", false)[0];

                // A blank name keeps the dialog open and shows no message box.
                name.Text = "  ";
                Assert.Empty(TestEnvironment.CloseMessageBoxes(ok.PerformClick));
                Assert.Equal(DialogResult.None, form.DialogResult);

                name.Text = "taken";
                Assert.Single(TestEnvironment.CloseMessageBoxes(ok.PerformClick));
                Assert.Equal(DialogResult.None, form.DialogResult);

                // Surrounding spaces are trimmed from the name that is returned.
                name.Text = " New ";
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("New", form.NewName);
                Assert.True(form.NeedCopy);
            }
        }
    }
}
