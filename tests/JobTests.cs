using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    [Fact]
    public void LicenceKeyIsStoredAndReadBack()
    {
        LicenseService.SaveKey("  ABCD-1234  ");
        Assert.Equal("ABCD-1234", LicenseService.LoadKey());
    }

    [Fact]
    public void MainWindowOpens()
    {
        Ui.Run(async () =>
        {
            MusicApp app = Ui.OpenMain();
            await Ui.Until(() => Ui.Seen.Count > 0, 20, "fallback notice");
            Assert.Contains("vista de respaldo", Ui.Seen[0]);
            app.Close();
        });
    }
}
