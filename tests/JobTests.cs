#region Using directives

using System.Drawing;
using System.Windows.Forms;
using KTCommon;
using WarehouseServer;
using Xunit;

#endregion

namespace Shipment.Tests
{
    public class JobTests
    {
        [Fact]
        public void NoServerTurnsTheWindowRed()
        {
            Settings.Server = "127.0.0.1";
            Settings.Port = Listener.FreePort();
            using (Ui ui = new Ui())
            {
                ui.Answer("Ошибка соединение с сервером!");
                Assert.Equal(Color.Red, ui.On(() => ui.Form.BackColor));
            }
        }
    }
}
