/*
 * Each test drives the real shipment window through the Ui helper against a warehouse server
 * started fresh for that test, then checks both the window's controls and the server's data. Text
 * is typed and confirmed with Return, keys are posted to controls, scans are fed to standard
 * input, and message boxes are answered by their words. Helpers Load and LoadWithSlots build up
 * the common start: a signed-in window with a task, and optionally its slots and a scanned code.
 * Settings changed inside a test override those set by StartServer, because the field initializer
 * runs first.
 */
#region Using directives

using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using KTCommon;
using WarehouseServer;
using Xunit;

#endregion

namespace Shipment.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, and the rules that the jobs rest on, through ShipmentForm
    /// against the warehouse server stand-in (a fresh one for each test).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new JobTests for every test, so each test gets its own server and data,
        /// and Settings are reset to that server's port and user before the test body runs.
        /// </summary>
        private readonly Server server = Listener.StartServer();

        /// <summary>
        /// Looks up the server's own copy of a product by task number and product name. A missing
        /// task or product gives null, so a wrong name fails the test.
        /// </summary>
        private Product Product(string number, string name)
        {
            return server.Data.Tasks.Find(t => t.Number == number).Products.Find(p => p.Name == name);
        }

        /// <summary>
        /// Signs in and loads a task by typing its number. The wait on the caption prefix confirms
        /// the task loaded; if it never appears, Begin closes the window before rethrowing.
        /// </summary>
        private static Ui Load(string number)
        {
            Ui ui = new Ui();
            return ui.Begin(delegate
            {
                ui.Type("textBoxInvoiceNumber", number);
                ui.WaitFor(() => ui.Form.Text.StartsWith("Задание-" + number), "the task " + number);
            });
        }

        /// <summary>
        /// Waits for textBoxCode to become enabled before typing, since text entered while it is
        /// still disabled would not be taken as a code.
        /// </summary>
        private static Ui LoadWithSlots(string number, string code)
        {
            Ui ui = Load(number);
            return ui.Begin(delegate
            {
                ui.WaitFor(() => ui.Find("textBoxCode").Enabled, "the slots");
                ui.Type("textBoxCode", code);
            });
        }

        [Fact]
        public void NoServerTurnsTheWindowRed()
        {
            // FreePort releases the port before returning it, so nothing listens there and the
            // connection is refused. The window is opened without waiting for sign-in, which can
            // never succeed here.
            Settings.Port = Listener.FreePort();
            using (Ui ui = new Ui(false))
            {
                ui.Answer("Ошибка соединение с сервером!");
                Assert.Equal(Color.Red, ui.On(() => ui.Form.BackColor));
            }
        }

        [Fact]
        public void SignsInAfterAWrongPasswordAndTakesAScannedTask()
        {
            // The password is wrong only for the first attempt. The dialog is then given 1234, the
            // password StartServer configures. The scan is fed only after WaitSignedIn, because
            // scanning starts only after sign-in.
            Settings.Password = "wrong";
            using (Ui ui = new Ui(false))
            {
                Form credentials = ui.Dialog("Авторизация");
                ui.On(() => ui.Find("textBoxPassword", credentials).Text = "1234");
                ui.Click(credentials, "buttonOK");
                ui.WaitSignedIn();
                ui.Scan("1003");
                ui.WaitFor(() => ui.Form.Text.StartsWith("Задание-1003"), "the scanned task");
            }
        }

        [Fact]
        public void SignInGivesUpAfterThreeAttemptsOrWithNoUser()
        {
            Settings.Password = "wrong";
            using (Ui ui = new Ui(false))
            {
                // Three OK clicks with the wrong password each reopen the dialog until the form
                // gives up and shows the error, after which the program ends.
                for (int attempt = 0; attempt < 3; attempt++)
                    ui.Click(ui.Dialog("Авторизация"), "buttonOK");
                ui.Answer("Неверный логин или пароль");
                ui.WaitClosed();
            }

            // An empty user name stops sign-in before any dialog appears and is reported in
            // labelDescription instead.
            Settings.UserId = "";
            using (Ui ui = new Ui(false))
                ui.WaitFor(() => ui.Text("labelDescription") == "Не указано имя пользователя!", "the missing user");
        }

        [Fact]
        public void LoadsATaskAndItsSlots()
        {
            using (Ui ui = Load("1002"))
            {
                // Waiting for the enabled code box makes sure the slots have arrived before the
                // labels filled from them are read.
                ui.WaitFor(() => ui.Find("textBoxCode").Enabled, "the slots");
                Assert.Equal("Задание-1002  ::  4040   [840]", ui.On(() => ui.Form.Text));
                Assert.Equal("ООО \"Лютик\"", ui.Text("labelAccount"));
                Assert.Equal("A-01-02", ui.Text("labelInvoiceSlot"));
                Assert.Equal("Z-02", ui.Text("labelDescription"));
            }
        }

        [Fact]
        public void UnknownTaskIsReportedAndCompleteTaskAsksToShip()
        {
            using (Ui ui = new Ui())
            {
                ui.Type("textBoxInvoiceNumber", "9999");
                ui.Answer("Задание не найдено!");
                ui.Type("textBoxInvoiceNumber", "1004");
                // Task 1004 is already complete, so loading it asks whether to ship. Answering No
                // must leave it unshipped on the server; this is checked after the window has
                // closed.
                ui.Answer("Выполнить отгрузку?", DialogResult.No);
            }
            Assert.False(server.Data.Tasks.Find(t => t.Number == "1004").Shipped);
        }

        [Fact]
        public void TaskListPagesStepsBackFromAnEmptyPageAndPicksATask()
        {
            using (Ui ui = new Ui())
            {
                // F4 opens the task list. By the test's data, page 1 holds three tasks and page 2
                // holds one.
                ui.Key("textBoxInvoiceNumber", Keys.F4);
                Form list = ui.Dialog("Задания :: стр. 1");
                Assert.Equal(3, ui.Rows(list, "listView"));
                ui.Key("listView", Keys.Right, list);
                ui.Dialog("Задания :: стр. 2");
                Assert.Equal(1, ui.Rows(list, "listView"));
                // Going right past the last page shows an empty list, but the caption stays on
                // page 2.
                ui.Key("listView", Keys.Right, list);
                ui.WaitFor(() => ui.Rows(list, "listView") == 0, "the empty page");
                Assert.Equal("Задания :: стр. 2", ui.On(() => list.Text));
                ui.Key("listView", Keys.Left, list);
                ui.Dialog("Задания :: стр. 1");
                // Row 1 is the second task on page 1; Return loads it as if its number had been
                // typed.
                ui.Select(list, "listView", 1);
                ui.Key("listView", Keys.Return, list);
                ui.WaitFor(() => ui.Find("textBoxCode").Enabled, "the picked task's slots");
                Assert.Equal("ООО \"Лютик\"", ui.Text("labelAccount"));
            }
        }

        [Fact]
        public void ProductCodeShowsTheProductOrLetsPickOneOfSeveral()
        {
            using (Ui ui = LoadWithSlots("1002", "4600000000134"))
            {
                ui.WaitFor(() => ui.Text("labelOffering") == "Сок яблочный 1 л  [шт]", "the product");
                // The scanned code gives 6 units in each box, and one scan counts one box. The
                // description shows 18 still to ship, 6 scanned and 24 in total.
                Assert.Equal("6", ui.Text("textBoxQuantifier"));
                Assert.Equal("6", ui.Text("textBoxTotalQuantity"));
                Assert.Equal("На отгрузку: 18;\nОтсканировано: 6;\nКоличество всего: 24", ui.Text("labelDescription"));

                ui.Key("textBoxCode", Keys.Escape);
                ui.WaitFor(() => ui.Text("labelOffering") == "", "clearing the product");
                // This code belongs to two products, so a selection dialog lists both. Row 1 picks
                // the second one.
                ui.Type("textBoxCode", "2000000000015");
                Form select = ui.Dialog("Выберите продукт");
                Assert.Equal(2, ui.Rows(select, "listView"));
                ui.Select(select, "listView", 1);
                ui.Key("listView", Keys.Return, select);
                ui.WaitFor(() => ui.Text("labelOffering") == "Сок грушевый 1 л  [шт]", "the picked product");
            }
        }

        [Fact]
        public void UnknownCodeShowsBothPartsOfTheMessageAndAFullProductIsRefused()
        {
            using (Ui ui = LoadWithSlots("1002", "123"))
            {
                ui.Answer("Штрих-код 123 не найден в задании!");
                Assert.Equal("Неизвестный код 123", ui.Text("labelDescription"));
                // This product is already scanned in full, so it is refused and no product is
                // shown.
                ui.Type("textBoxCode", "4600000000059");
                ui.Answer("Продукт отсканирован в полном объёме!");
                Assert.Equal("", ui.Text("labelOffering"));
            }
        }

        [Fact]
        public void QuantityIsCheckedConvertedAndPutOnTheSlot()
        {
            using (Ui ui = LoadWithSlots("1002", "4600000000134"))
            {
                ui.WaitFor(() => ui.Text("labelOffering") != "", "the product");
                // Four boxes of 6 make 24, more than the 18 left to ship. The total box still
                // shows 24 after the refusal, and the server's count stays at 6.
                ui.Type("textBoxQuantity", "4");
                ui.Answer("Недопустимое количество!");
                Assert.Equal("24", ui.Text("textBoxTotalQuantity"));
                ui.Type("textBoxQuantity", "0");
                ui.Answer("Недопустимое количество!");
                Assert.Equal(6, Product("1002", "Сок яблочный 1 л").OnSlot);

                // Text is set without Return, so the conversion must follow the text itself: 12
                // units over 6 per box gives 2 boxes, and 24 exceeds what is left, so the box
                // turns red.
                ui.On(() => ui.Find("textBoxTotalQuantity").Focus());
                ui.On(() => ui.Find("textBoxTotalQuantity").Text = "12");
                Assert.Equal("2", ui.Text("textBoxQuantity"));
                ui.On(() => ui.Find("textBoxTotalQuantity").Text = "24");
                Assert.Equal(Color.Red, ui.On(() => ui.Find("textBoxTotalQuantity").BackColor));

                // Three boxes of 6 add 18 to the 6 already on the slot, making 24. The status bar
                // then shows the sum.
                ui.Type("textBoxQuantity", "3");
                ui.WaitFor(() => ui.Text("statusBar") == "На сумму :: 2460", "the sum on the slot");
                Assert.Equal(24, Product("1002", "Сок яблочный 1 л").OnSlot);
            }
        }

        [Fact]
        public void LastItemCompletesTheTaskAndShipsIt()
        {
            using (Ui ui = LoadWithSlots("1003", "4600000000073"))
            {
                ui.WaitFor(() => ui.Text("labelOffering") != "", "the product");
                // One box of this product completes task 1003, so the shipping question follows at
                // once. After shipping, the task box is cleared so that the next task can be
                // typed.
                ui.Type("textBoxQuantity", "1");
                ui.Answer("Выполнить отгрузку?\nНа сумму: 1200", DialogResult.Yes);
                ui.Answer("Отгружено успешно!");
                Assert.True(server.Data.Tasks.Find(t => t.Number == "1003").Shipped);
                Assert.Equal("", ui.Text("textBoxInvoiceNumber"));
                ui.Type("textBoxInvoiceNumber", "1001");
                ui.WaitFor(() => ui.Form.Text.StartsWith("Задание-1001"), "the next task");
            }
        }

        [Fact]
        public void ProductListPagesAndShips()
        {
            using (Ui ui = Load("1002"))
            {
                // F3 opens the product list of the loaded task. F7 in the list ships the task, and
                // Escape closes the list.
                ui.Key("textBoxInvoiceNumber", Keys.F3);
                Form list = ui.Dialog("Shipment :: стр. 1");
                Assert.Equal(3, ui.Rows(list, "listView"));
                ui.Key("listView", Keys.Right, list);
                ui.Dialog("Shipment :: стр. 2");
                Assert.Equal(1, ui.Rows(list, "listView"));
                ui.Key("listView", Keys.F7, list);
                ui.Answer("Отгружено успешно!");
                Assert.True(server.Data.Tasks.Find(t => t.Number == "1002").Shipped);
                ui.Key("listView", Keys.Escape, list);
                ui.WaitFor(() => !list.Visible, "closing the list");
            }
        }

        [Fact]
        public void BarcodesAreAddedPrintedSavedAndTheChosenOneScanned()
        {
            using (Ui ui = Load("1001"))
            {
                ui.Key("textBoxInvoiceNumber", Keys.F3);
                Form list = ui.Dialog("Shipment :: стр. 1");
                // F5 opens the barcode editor, titled with the product name. Setting the code and
                // then confirming a quantifier of 12 adds a third barcode.
                ui.Key("listView", Keys.F5, list);
                Form editor = ui.Dialog("Молоко 1 л");
                ui.On(() => ui.Find("textBoxCode", editor).Text = "4600000000999");
                ui.Type("textBoxQuantifier", "12", editor);
                ui.WaitFor(() => ui.Rows(editor, "listViewBarcodes") == 3, "the added barcode");
                // Row 2 is the barcode just added. F8 prints its label, and F2 sends it to the
                // main window as a scan, which shows the 12 units per box. The server then holds 3
                // barcodes for the product.
                ui.Select(editor, "listViewBarcodes", 2);
                ui.Key("listViewBarcodes", Keys.F8, editor);
                ui.Answer("Этикетка 4600000000999 отправлена на печать");
                ui.Key("listViewBarcodes", Keys.F2, editor);
                ui.WaitFor(() => ui.Text("textBoxQuantifier") == "12", "the chosen barcode sent as a scan");
                Assert.Equal("Молоко 1 л  [шт]", ui.Text("labelOffering"));
                Assert.Equal(3, Product("1001", "Молоко 1 л").Barcodes.Length);
            }
        }

        [Fact]
        public void KeysShowHelpUnlockScanningClearABoxAndAskBeforeExit()
        {
            using (Ui ui = new Ui())
            {
                ui.Key("textBoxInvoiceNumber", Keys.F1);
                ui.Answer("F1 - Справка");
                ui.Key("textBoxInvoiceNumber", Keys.F11);
                ui.Answer("Сканирование разблокировано!");
                // An empty number typed with Return opens no message box, which Type would
                // otherwise fail on.
                ui.Type("textBoxInvoiceNumber", "");
                ui.On(() => ui.Find("textBoxInvoiceNumber").Text = "12");
                // The first Escape only clears a box that holds text. The second, on an empty box,
                // asks before exiting; answering No keeps the window open.
                ui.Key("textBoxInvoiceNumber", Keys.Escape);
                ui.WaitFor(() => ui.Text("textBoxInvoiceNumber") == "", "clearing the box");
                ui.Key("textBoxInvoiceNumber", Keys.Escape);
                ui.Answer("Вы действительно желаете выйти?", DialogResult.No);
                Assert.True(ui.On(() => ui.Form.Visible));
            }
        }

        [Fact]
        public void DroppedConnectionTurnsTheWindowRedAndEnterSendsNothing()
        {
            // A plain listener takes the form's connection, reads its login request and closes the
            // connection without answering, so the form sees the link drop.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (Ui ui = new Ui(false))
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    BinaryReader reader = new BinaryReader(peer.GetStream(), Encoding.UTF8);
                    Assert.Equal(Operation.Login, Json.Converter.Deserialize<Request>(reader.ReadString()).Method);
                }
                ui.WaitFor(() => ui.Form.BackColor == Color.Red, "the red window");
                ui.Type("textBoxInvoiceNumber", "1002");
                ui.Scan("1002");
                // An empty call on the window thread runs after the keys posted earlier, so by the
                // time it returns Enter and the scan have been handled, and the label must still
                // be empty.
                ui.On(() => 0);
                Assert.Equal("", ui.Text("labelDescription"));
            }
            listener.Stop();
        }
    }
}
