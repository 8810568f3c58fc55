/*
 * Drives a handheld shipment screen that talks to a server over a socket client and takes input
 * from a Symbol barcode scanner or the keyboard. The constructor wires the client events and
 * connects, and a successful connect sends the login. Each scan or Enter press becomes a request:
 * a task request while no task is loaded, otherwise a product-code request carrying the chosen
 * product, its quantity and both slots. Every reply arrives in client_OnResponseReceived, which
 * dispatches on the response's method to a Receive* handler that updates currentTask,
 * currentOffering, FromSlot/ToSlot and the controls. Scanning is stopped whenever a request goes
 * out and is re-armed only by particular reply handlers, dialogs or F11.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using KTCommon;
using KTCommon.Old;
using Symbol.Barcode2;
using KTCommon.Windows;

#endregion

namespace Shipment
{
    /// <summary>
    /// The form holds all workflow state itself and opens child dialogs (task list, product
    /// preview, barcode editor, product choice), whose events feed back into the same send/receive
    /// methods.
    /// </summary>
    public class ShipmentForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer container released in Dispose; the socket client and scanner are torn down
        /// separately in ShipmentForm_Closing.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.StatusBar statusBar;
        private System.Windows.Forms.TextBox textBoxInvoiceNumber;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelInvoiceNumber;
        private System.Windows.Forms.Label labelOffering;
        private System.Windows.Forms.Label labelQuantity;
        private System.Windows.Forms.TextBox textBoxQuantity;
        private System.Windows.Forms.Label labelBarcode;
        private System.Windows.Forms.TextBox textBoxCode;
        private System.Windows.Forms.Label labelAccount;
        private System.Windows.Forms.Label labelQuantifier;
        private System.Windows.Forms.TextBox textBoxQuantifier;
        private System.Windows.Forms.Label labelInvoiceSlot;
        private System.Windows.Forms.Label labelInvoiceSlotTitle;
        private System.Windows.Forms.Label labelTotalQuantity;
        private System.Windows.Forms.TextBox textBoxTotalQuantity;

        /// <summary>
        /// Created by InitializeSocketClient, closed and set to null when the form actually closes.
        /// </summary>
        private Client client;
        /// <summary>
        /// Created in InitializeBarcode during Load and set to null by TerminateScaner; most
        /// handlers call it directly, and only client_OnRequestSent checks it for null first.
        /// </summary>
        private API ScanAPI;
        /// <summary>
        /// The two handler delegates are kept in fields so the very same instances can be detached
        /// in TerminateScaner.
        /// </summary>
        private Barcode2.OnScanHandler ScanNotifyHandler;
        private Barcode2.OnStatusHandler StatusNotifyHandler;
        /// <summary>
        /// Set when the user saves a barcode chosen in the barcode editor;
        /// ReceiveSaveOfferingBarcodes then sends that barcode as a product code and clears the
        /// flag.
        /// </summary>
        private bool isSelectedBarcode;
        /// <summary>
        /// While null, scanned text is treated as a task number; once set, scanned text is treated
        /// as a product code for this task.
        /// </summary>
        private Task currentTask;
        /// <summary>
        /// The product currently being counted; when null, SendOfferingCodeWithAdd skips the
        /// quantity check and sends no Offerings, and F3 is allowed while F5 is not.
        /// </summary>
        private Offering currentOffering;
        /// <summary>
        /// Child windows stay referenced while open so later page replies update them instead of
        /// opening a second dialog; each is set back to null when it goes away.
        /// </summary>
        private ViewOfferings viewOfferingsWindow;
        private TaskList taskListWindow;
        private EditBarcodesWindow editBarcodesWindow;
        /// <summary>
        /// Captured in the constructor so client_OnStatusChanged can restore the normal colour
        /// after painting the form red on disconnect.
        /// </summary>
        private System.Drawing.Color backColor;

        /// <summary>
        /// Raised by the FromSlot setter; the only subscriber copies the code into
        /// labelInvoiceSlot.
        /// </summary>
        private delegate void DFromSlotChanged(string code);
        private event DFromSlotChanged OnFromSlotChanged;
        /// <summary>
        /// The setter always stores the value but raises OnFromSlotChanged only for a non-empty
        /// string, so assigning "" or null updates the field silently.
        /// </summary>
        public string FromSlot
        {
            get { return _fromSlot; }
            set 
            { 
                _fromSlot = value;
                if (!string.IsNullOrEmpty(_fromSlot) && OnFromSlotChanged != null)
                {
                    OnFromSlotChanged(_fromSlot);
                }
            }
        } 

        /// <summary>
        /// Raised by the ToSlot setter; its handler is what unlocks product entry.
        /// </summary>
        private delegate void DToSlotChanged(string code);
        private event DToSlotChanged OnToSlotChanged; 
        /// <summary>
        /// As with FromSlot, only a non-empty value raises the event; setting ToSlot is the step
        /// that enables textBoxCode and textBoxQuantity and re-arms the scanner.
        /// </summary>
        public string ToSlot
        {
            get { return _toSlot; }
            set 
            { 
                _toSlot = value;
                if (!string.IsNullOrEmpty(_toSlot) && OnToSlotChanged != null)
                {
                    OnToSlotChanged(_toSlot);
                }
            }
        } 

        /// <summary>
        /// One-based page sent as request.Count for the task list and the product preview; it is
        /// shared by both lists and reset to 1 on task selection, shipping and closing the preview.
        /// </summary>
        private int currentPageNumber = 1;
        /// <summary>
        /// Login dialogs still allowed; GetCredentials decrements it before each dialog, and at 0
        /// the form closes, with ShipmentForm_Closing skipping its exit prompt in that case.
        /// </summary>
        private int attempts = 3;
        private string _fromSlot = "";
        private string _toSlot = "";

        /// <summary>
        /// Order matters: controls must exist before BackColor is read, and the client's events and
        /// the slot events must be wired before Connect, because a successful connect immediately
        /// triggers SendCredentials.
        /// </summary>
        public ShipmentForm()
        {
            InitializeComponent();
            backColor = this.BackColor;

            InitializeSocketClient();
            
            OnFromSlotChanged += new DFromSlotChanged(ShipmentForm_OnFromSlotChanged);
            OnToSlotChanged += new DToSlotChanged(ShipmentForm_OnToSlotChanged);

            Connect();
        }

        /// <summary>
        /// Disposes only designer components; scanner and socket cleanup happen in
        /// ShipmentForm_Closing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout. textBoxCode and textBoxQuantity start disabled until a destination slot
        /// arrives. textBoxQuantifier's TextChanged is bound to textBoxQuantity_TextChanged, so
        /// editing either field recomputes the total. The form and most text boxes share
        /// control_KeyDown.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusBar = new System.Windows.Forms.StatusBar();
            this.textBoxInvoiceNumber = new System.Windows.Forms.TextBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelInvoiceNumber = new System.Windows.Forms.Label();
            this.labelOffering = new System.Windows.Forms.Label();
            this.labelQuantity = new System.Windows.Forms.Label();
            this.textBoxQuantity = new System.Windows.Forms.TextBox();
            this.labelBarcode = new System.Windows.Forms.Label();
            this.textBoxCode = new System.Windows.Forms.TextBox();
            this.labelAccount = new System.Windows.Forms.Label();
            this.labelQuantifier = new System.Windows.Forms.Label();
            this.textBoxQuantifier = new System.Windows.Forms.TextBox();
            this.labelInvoiceSlot = new System.Windows.Forms.Label();
            this.labelInvoiceSlotTitle = new System.Windows.Forms.Label();
            this.labelTotalQuantity = new System.Windows.Forms.Label();
            this.textBoxTotalQuantity = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 431);
            this.statusBar.Name = "statusBar";
            this.statusBar.Size = new System.Drawing.Size(638, 24);
            // 
            // textBoxInvoiceNumber
            // 
            this.textBoxInvoiceNumber.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxInvoiceNumber.Location = new System.Drawing.Point(3, 41);
            this.textBoxInvoiceNumber.Name = "textBoxInvoiceNumber";
            this.textBoxInvoiceNumber.Size = new System.Drawing.Size(85, 23);
            this.textBoxInvoiceNumber.TabIndex = 1;
            this.textBoxInvoiceNumber.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // labelDescription
            // 
            this.labelDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDescription.BackColor = System.Drawing.SystemColors.Info;
            this.labelDescription.Location = new System.Drawing.Point(0, 176);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(635, 255);
            // 
            // labelInvoiceNumber
            // 
            this.labelInvoiceNumber.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelInvoiceNumber.Location = new System.Drawing.Point(3, 19);
            this.labelInvoiceNumber.Name = "labelInvoiceNumber";
            this.labelInvoiceNumber.Size = new System.Drawing.Size(86, 19);
            this.labelInvoiceNumber.Text = "Счёт";
            // 
            // labelOffering
            // 
            this.labelOffering.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelOffering.BackColor = System.Drawing.SystemColors.ControlLight;
            this.labelOffering.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.labelOffering.ForeColor = System.Drawing.Color.Maroon;
            this.labelOffering.Location = new System.Drawing.Point(0, 136);
            this.labelOffering.Name = "labelOffering";
            this.labelOffering.Size = new System.Drawing.Size(635, 40);
            // 
            // labelQuantity
            // 
            this.labelQuantity.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelQuantity.Location = new System.Drawing.Point(95, 87);
            this.labelQuantity.Name = "labelQuantity";
            this.labelQuantity.Size = new System.Drawing.Size(79, 19);
            this.labelQuantity.Text = "Компл.";
            // 
            // textBoxQuantity
            // 
            this.textBoxQuantity.Enabled = false;
            this.textBoxQuantity.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxQuantity.Location = new System.Drawing.Point(95, 109);
            this.textBoxQuantity.Name = "textBoxQuantity";
            this.textBoxQuantity.Size = new System.Drawing.Size(79, 23);
            this.textBoxQuantity.TabIndex = 11;
            this.textBoxQuantity.Text = "1";
            this.textBoxQuantity.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxQuantity_Validating);
            this.textBoxQuantity.TextChanged += new System.EventHandler(this.textBoxQuantity_TextChanged);
            this.textBoxQuantity.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // labelBarcode
            // 
            this.labelBarcode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelBarcode.Location = new System.Drawing.Point(3, 67);
            this.labelBarcode.Name = "labelBarcode";
            this.labelBarcode.Size = new System.Drawing.Size(85, 19);
            this.labelBarcode.Text = "Штрих-код продукта";
            // 
            // textBoxCode
            // 
            this.textBoxCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxCode.Enabled = false;
            this.textBoxCode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxCode.Location = new System.Drawing.Point(94, 64);
            this.textBoxCode.Name = "textBoxCode";
            this.textBoxCode.Size = new System.Drawing.Size(541, 23);
            this.textBoxCode.TabIndex = 10;
            this.textBoxCode.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // labelAccount
            // 
            this.labelAccount.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelAccount.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.labelAccount.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelAccount.ForeColor = System.Drawing.Color.Maroon;
            this.labelAccount.Location = new System.Drawing.Point(6, 2);
            this.labelAccount.Name = "labelAccount";
            this.labelAccount.Size = new System.Drawing.Size(629, 17);
            // 
            // labelQuantifier
            // 
            this.labelQuantifier.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelQuantifier.Location = new System.Drawing.Point(3, 87);
            this.labelQuantifier.Name = "labelQuantifier";
            this.labelQuantifier.Size = new System.Drawing.Size(85, 19);
            this.labelQuantifier.Text = "Количество";
            // 
            // textBoxQuantifier
            // 
            this.textBoxQuantifier.Enabled = false;
            this.textBoxQuantifier.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.textBoxQuantifier.Location = new System.Drawing.Point(3, 109);
            this.textBoxQuantifier.Name = "textBoxQuantifier";
            this.textBoxQuantifier.Size = new System.Drawing.Size(83, 23);
            this.textBoxQuantifier.TabIndex = 29;
            this.textBoxQuantifier.Text = "1";
            this.textBoxQuantifier.TextChanged += new System.EventHandler(this.textBoxQuantity_TextChanged);
            // 
            // labelInvoiceSlot
            // 
            this.labelInvoiceSlot.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelInvoiceSlot.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.labelInvoiceSlot.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelInvoiceSlot.Location = new System.Drawing.Point(95, 41);
            this.labelInvoiceSlot.Name = "labelInvoiceSlot";
            this.labelInvoiceSlot.Size = new System.Drawing.Size(540, 20);
            // 
            // labelInvoiceSlotTitle
            // 
            this.labelInvoiceSlotTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelInvoiceSlotTitle.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelInvoiceSlotTitle.Location = new System.Drawing.Point(95, 19);
            this.labelInvoiceSlotTitle.Name = "labelInvoiceSlotTitle";
            this.labelInvoiceSlotTitle.Size = new System.Drawing.Size(540, 19);
            this.labelInvoiceSlotTitle.Text = "Ячейка счета";
            // 
            // labelTotalQuantity
            // 
            this.labelTotalQuantity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTotalQuantity.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelTotalQuantity.Location = new System.Drawing.Point(180, 87);
            this.labelTotalQuantity.Name = "labelTotalQuantity";
            this.labelTotalQuantity.Size = new System.Drawing.Size(453, 16);
            this.labelTotalQuantity.Text = "Всего";
            // 
            // textBoxTotalQuantity
            // 
            this.textBoxTotalQuantity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxTotalQuantity.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.textBoxTotalQuantity.Location = new System.Drawing.Point(180, 109);
            this.textBoxTotalQuantity.Name = "textBoxTotalQuantity";
            this.textBoxTotalQuantity.Size = new System.Drawing.Size(455, 24);
            this.textBoxTotalQuantity.TabIndex = 38;
            this.textBoxTotalQuantity.Text = "1";
            this.textBoxTotalQuantity.TextChanged += new System.EventHandler(this.textBoxTotalQuantity_TextChanged);
            this.textBoxTotalQuantity.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            // 
            // ShipmentForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.labelTotalQuantity);
            this.Controls.Add(this.textBoxTotalQuantity);
            this.Controls.Add(this.labelInvoiceSlotTitle);
            this.Controls.Add(this.labelInvoiceSlot);
            this.Controls.Add(this.labelQuantifier);
            this.Controls.Add(this.textBoxQuantifier);
            this.Controls.Add(this.labelAccount);
            this.Controls.Add(this.labelQuantity);
            this.Controls.Add(this.textBoxQuantity);
            this.Controls.Add(this.labelBarcode);
            this.Controls.Add(this.textBoxCode);
            this.Controls.Add(this.labelOffering);
            this.Controls.Add(this.labelInvoiceNumber);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.textBoxInvoiceNumber);
            this.Controls.Add(this.statusBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ShipmentForm";
            this.Text = "Отгрузка по счету :: 0";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ShipmentForm_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.control_KeyDown);
            this.Load += new System.EventHandler(this.ShipmentForm_Load);
            this.ResumeLayout(false);
        }
        #endregion

        #region Control event handlers
        /// <summary>
        /// Runs once ToSlot receives a non-empty code, which here comes from ReceiveBothSlots or
        /// ReceiveToSlot. It shows the slot, unlocks product entry, moves focus to the code box and
        /// re-arms scanning so the next scan is read as a product.
        /// </summary>
        private void ShipmentForm_OnToSlotChanged(string code)
        {
            Utils.SetControlText(labelDescription, code);
            Utils.EnableControl(textBoxCode, true);
            Utils.EnableControl(textBoxQuantity, true);           
            Utils.SetFocus(textBoxCode);
            ScanAPI.StartScan(false);
        }

        /// <summary>
        /// Only mirrors the source slot into labelInvoiceSlot; it does not change which inputs are
        /// enabled.
        /// </summary>
        private void ShipmentForm_OnFromSlotChanged(string code)
        {
            Utils.SetControlText(labelInvoiceSlot, code);
        }
        #endregion

        /// <summary>
        /// Called from ShipmentForm_Load. If InitBarcode returns false, only a message is shown: no
        /// handlers are attached and ScanAPI keeps the uninitialised object. Exceptions end up in a
        /// message box.
        /// </summary>
        private void InitializeBarcode()
        {
            try
            {
                ScanAPI = new API();

                if (!ScanAPI.InitBarcode())
                {
                    MessageBox.Show("Barcode is not initiated!!!");
                }
                else
                {
                    ScanNotifyHandler = new Barcode2.OnScanHandler(OnScanNotify);
                    ScanAPI.AttachScanNotify(ScanNotifyHandler);

                    StatusNotifyHandler = new Barcode2.OnStatusHandler(OnStatusNotify);
                    ScanAPI.AttachStatusNotify(StatusNotifyHandler);

                    // This arms a read that Load cancels right after returning, so scanning really
                    // begins only after a successful login reply.
                    ScanAPI.StartScan(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка в:\n InitializeBarcode \n" + ex.Message);
            }
        }

        /// <summary>
        /// Only the first entry of the collection is used. Every outcome re-arms the scanner except
        /// a cancelled read and unlisted results, so a StopScan issued elsewhere keeps the scanner
        /// idle until some later StartScan.
        /// </summary>
        private void OnScanNotify(ScanDataCollection scanDataCollection)
        {
            ScanData scanData = scanDataCollection.GetFirst;

            switch (scanData.Result)
            {
                // A device failure is handled by a full stop and restart rather than a plain
                // re-arm.
                case Results.E_SCN_DEVICEFAILURE:
                    ScanAPI.StopScan();
                    ScanAPI.StartScan(false);
                    break;
                case Results.E_SCN_READCANCELLED:
                    break;
                case Results.E_SCN_READTIMEOUT:
                    ScanAPI.StartScan(false);
                    break;
                // The data is handled first, which usually sends a request whose OnRequestSent
                // stops scanning again, so the re-arm here may be cancelled straight away.
                case Results.SUCCESS:
                    HandleData(scanData);
                    ScanAPI.StartScan(false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Status changes are received but none of them triggers any action.
        /// </summary>
        private void OnStatusNotify(StatusData statusData)
        {
            switch (statusData.State)
            {
                case States.SCAN_DISABLED:
                    break;
                case States.SCAN_ENABLED:
                    break;
                case States.SCANNER_IDLE:
                    break;
            }
        }

        /// <summary>
        /// Routes one successful scan. While disconnected the scan is dropped with a warning beep.
        /// Exceptions are written into labelDescription rather than escaping to the scanner
        /// callback.
        /// </summary>
        private void HandleData(ScanData scanData)
        {
            try
            {
                if (client.Status == ClientStatus.Disconnect)
                {
                    Utils.Beep(BeepType.Exclamation);
                    return;
                }


                // The presence of a task decides how the text is read: with no task it is
                // requested as a task number, otherwise it is sent as a product code.
                if (currentTask == null)
                {
                    SendGetTaskRequest(scanData.Text);
                }
                else
                {
                    SendOfferingCodeWithAdd(scanData.Text);
                }
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, ex.Message);
            }
        }

        #region Socket client
        /// <summary>
        /// Must run before Connect so the connect, response and status events are already
        /// subscribed when the first callbacks fire.
        /// </summary>
        private void InitializeSocketClient()
        {
            client = new Client();
            client.OnConnect += new Client.OnConnectEventHandler(client_OnConnect);
            client.OnSend += new Client.OnSendEventHandler(client_OnSend);
            client.OnRequestSent += new Client.OnRequestSentEventHandler(client_OnRequestSent);
            client.OnResponseReceived += new Client.OnResponseReceivedEvendHandler(client_OnResponseReceived);
            client.OnDisconnect += new Client.OnDisconnectEventHandler(client_OnDisconnect);
            client.OnError += new Client.OnErrorEventHandler(client_OnError);
            client.OnConnectError += new Client.OnConnectErrorEventHandler(client_OnConnectError);
            client.OnStatusChanged += new Client.OnStatusChangedEventHandler(client_OnStatusChanged);
        }

        /// <summary>
        /// Only the Disconnect state paints the form red; every other state, including unlisted
        /// ones, restores the colour saved in the constructor.
        /// </summary>
        private void client_OnStatusChanged(ClientStatus status)
        {
            switch (status)
            {
                case ClientStatus.Connect:
                    Utils.SetControlColor(this, backColor);
                    break;

                case ClientStatus.Connecting:
                    Utils.SetControlColor(this, backColor);
                    break;
    
                case ClientStatus.Disconnect:
                    Utils.SetControlColor(this, System.Drawing.Color.Red);
                    break;
    
                default:
                    Utils.SetControlColor(this, backColor);
                    break;
            }
        }

        /// <summary>
        /// Connects only when a server is configured, the client exists and it is not already
        /// connected, so a repeated call does not open a second connection.
        /// </summary>
        private void Connect()
        {
            if (!string.IsNullOrEmpty(Settings.Server) && client != null && !client.Connected)
            {
                client.Connect(Settings.Server, Settings.Port);
            }
        }

        private void client_OnConnectError(Client sender, Exception ex)
        {
            MessageBox.Show("Ошибка соединение с сервером!\nПроверте адрес сервера и порт!", "Проверка подключения");
        }

        /// <summary>
        /// Stops scanning after every request is sent, so no new scan can arrive before the reply.
        /// Which replies re-arm it is decided per operation in client_OnResponseReceived and its
        /// handlers; F11 re-arms it by hand.
        /// </summary>
        private void client_OnRequestSent(Client sender, int sent)
        {
            if (ScanAPI != null)
                ScanAPI.StopScan();
            else
                MessageBox.Show("ScanAPI is null!!!");
        }

        private void client_OnError(Client sender, SocketException ex)
        {
            Utils.SetControlText(labelDescription, ex.Message + ex.ErrorCode);
        }

        private void client_OnDisconnect(Client sender, SocketException ex)
        {

        }

        private void client_OnSend(Client sender, int sent)
        {
        }

        /// <summary>
        /// A successful connect immediately sends the login; a failed connect is reported by
        /// client_OnConnectError instead.
        /// </summary>
        private void client_OnConnect(Client sender, bool connected)
        {
            if (connected)
                SendCredentials();
        }

        /// <summary>
        /// BinaryReader.ReadString reads one length-prefixed string from the buffer, which is then
        /// deserialised from JSON into a Response. Only the three stream exceptions are caught
        /// here; any of them shows the error text and drops the reply.
        /// </summary>
        private void client_OnResponseReceived(Client sender, ReceivedBuffer e)
        {
            Response response;
            try
            {
                System.IO.BinaryReader br = new System.IO.BinaryReader(e.BufStream);

                string str = br.ReadString();

                response = KTCommon.Json.Converter.Deserialize<Response>(str);
            }
            catch (ObjectDisposedException ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n client_OnResponseReceived \n" + ex.Message);
                return;
            }
            catch (System.IO.EndOfStreamException ex)
            {
                Utils.SetControlText(labelDescription,"Ошибка в:\n client_OnResponseReceived \n" + ex.Message);
                return;
            }
            catch (System.IO.IOException ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n client_OnResponseReceived \n" + ex.Message);
                return;
            }

            try
            {
                // A generic beep for the result is played before the per-operation handling, so
                // some paths beep twice, for example a failed login beeps Error here and again
                // below.
                switch (response.Result)
                {
                    case RESULT.Success:
                        Utils.Beep(BeepType.Success);
                        break;
                    case RESULT.EmptyResponse:
                        Utils.Beep(BeepType.Exclamation);
                        break;
                    case RESULT.Error:
                        Utils.Beep(BeepType.Error);
                        break;
                }

                // Dispatches on the operation named in the reply. Replies for operations not
                // listed, and result values a handler does not list, are ignored.
                switch (response.Method)
                {
                    // Login success moves focus to the invoice number and enables scanning. An
                    // empty response opens another login dialog while attempts remain. An error
                    // shows the server message.
                    case Operation.Login:
                        switch (response.Result)
                        {
                            case RESULT.Success:
                                Utils.SetFocus(textBoxInvoiceNumber);
                                ScanAPI.StartScan(false);
                                break;

                            case RESULT.EmptyResponse:
                                Utils.Beep(BeepType.Asterisk);
                                GetCredentials();
                                break;

                            case RESULT.Error:
                                Utils.Beep(BeepType.Error);
                                Utils.SetControlText(labelDescription, response.Message);
                                break;
                        }
                        break;

                    case Operation.TaskList:
                        ReceiveTaskList(response);
                        break;

                    // GetTask, GetCustomerSlot and OfferingCodeWithAdd re-arm scanning after their
                    // handlers; the others leave it stopped unless their handlers or dialogs
                    // restart it.
                    case Operation.GetTask:
                        ReceiveGetTask(response);
                        ScanAPI.StartScan(false);
                        break;

                    case Operation.GetCustomerSlot:
                        ReceiveCustomerSlot(response);
                        ScanAPI.StartScan(false);
                        break;

                    case Operation.GetToSlot:
                        ReceiveToSlot(response);
                        break;

                    // Not re-armed here because setting ToSlot in ReceiveBothSlots already
                    // restarts scanning through ShipmentForm_OnToSlotChanged.
                    case Operation.GetInvoiceSlots:
                        ReceiveBothSlots(response);
                        break;

                    case Operation.OfferingCodeWithAdd:
                        ReceiveOfferingCodeWithAdd(response);
                        ScanAPI.StartScan(false);
                        break;

                    case Operation.Ship:
                        ReceiveShip(response);
                        break;

                    case Operation.PreviewOffering:
                        ReceivePreviewOffering(response);
                        break;

                    case Operation.OfferingBarcodes:
                        ReceiveOfferingBarcodes(response);
                        break;

                    case Operation.SaveOfferingBarcodes:
                        ReceiveSaveOfferingBarcodes(response);
                        break;

                    case Operation.PrintBarcode:
                        ReceivePrintBarcode(response);
                        break;

                    case Operation.Undefine:
                        Utils.Beep(BeepType.Error);
                        Utils.SetControlText(labelDescription, response.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        //Отправка сообщения серверу с логином и паролем
        #region Login, Credentials
        private void loginCredentialsForm_Login(string login, string password)
        {
            // Resends the login through SendCredentials, which builds the request from Settings.
            SendCredentials();
        }

        /// <summary>
        /// Each call uses up one attempt before showing the modal login dialog. With the default of
        /// 3, three dialogs can be shown; on the next empty login reply the error box appears and
        /// the form closes, with no exit prompt because attempts is 0.
        /// </summary>
        private void GetCredentials()
        {
            if (attempts > 0)
            {
                attempts--;
                CredentialsForm loginCredentialsForm = new CredentialsForm();
                loginCredentialsForm.Login += new CredentialsForm.LoginEventHandler(loginCredentialsForm_Login);
                loginCredentialsForm.ShowDialog();
            }
            else
            {
                MessageBox.Show("Неверный логин или пароль", "Ошибка авторизации!",
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                Close();
            }
        }

        /// <summary>
        /// Sends the Login operation with the user id and password from Settings. Without a user
        /// id, nothing is sent and a message is shown instead.
        /// </summary>
        private void SendCredentials()
        {
            if (string.IsNullOrEmpty(Settings.UserId))
            {
                Utils.SetControlText(labelDescription, "Не указано имя пользователя!");
                return;
            }

            try
            {
                Request request = new Request(Operation.Login, Settings.UserId, Settings.Password);
                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendCredentials \n" + ex.Message);
            }
        }
        #endregion

        #region SendOfferingCode
        /// <summary>
        /// When a product is selected, its quantity is checked before sending. Example:
        /// TotalQuantity 10 and OnSlot 4 give toShip 6; quantity 2 with quantifier 3 gives
        /// needToShip 6, which passes, while quantity 3 gives 9, which is 3 over and is rejected.
        /// The 0.0001 margin absorbs floating-point rounding.
        /// </summary>
        private void SendOfferingCodeWithAdd(string newOfferingCode)
        {
            if (currentOffering != null)
            {
                // The typed quantity is stored on the offering itself, so it travels in the
                // request; unparsable text becomes 0 and fails the check below.
                currentOffering.Quantity = Utils.StrToDouble(Utils.GetControlText(textBoxQuantity), 0);

                double toShip = currentOffering.TotalQuantity - currentOffering.OnSlot;
                // Only the first barcode's quantifier (units per scan) is used to convert scans
                // into units.
                double needToShip = currentOffering.Quantity * currentOffering.Barcodes[0].Quantifier;

                if (0 >= currentOffering.Quantity || needToShip - toShip > 0.0001)
                {
                    Utils.Beep(BeepType.Error);
                    string str = Utils.GetControlText(textBoxCode) + "\n" + Utils.GetControlText(labelOffering) + "\n" + Utils.GetControlText(textBoxQuantity) + "\n" + Utils.GetControlText(labelDescription);
                    MessageBox.Show(str, "Недопустимое количество!",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return;
                }
            }

            try
            {
                // The request carries the task, its ID, the code (empty when sent by Enter in a
                // quantity field), and the source and destination slots in that order.
                Request request = new Request(Operation.OfferingCodeWithAdd);
                request.Tasks = new Task[] { currentTask };
                request.ID = currentTask.ID;
                request.Code = newOfferingCode;
                request.Slots = new Slot[2] { new Slot(FromSlot), new Slot(ToSlot) };

                // With no product chosen the server gets only the code; with one chosen it also
                // gets the offering with its quantity.
                if (currentOffering == null)
                    request.Offerings = null;
                else
                    request.Offerings = new Offering[] { currentOffering };

                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.Beep(BeepType.Error);
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendOfferingCodeWithAdd \n" + ex.Message);
            }
        }

        /// <summary>
        /// Handles the reply to a product-code request. Any open barcode editor is closed first,
        /// with its handlers detached beforehand so editBarcodesWindow_Closed and a late save do
        /// not fire; failures while closing are ignored.
        /// </summary>
        private void ReceiveOfferingCodeWithAdd(Response response)
        {
            try
            {
                if (editBarcodesWindow != null)
                {
                    editBarcodesWindow.OnSaveOfferingBarcodes -= new EditBarcodesWindow.SaveOfferingBarcodesEventHandler(editBarcodesWindow_OnSaveOfferingBarcodes);
                    editBarcodesWindow.Closed -= new EventHandler(editBarcodesWindow_Closed);
                    Utils.CloseForm(editBarcodesWindow);
                    editBarcodesWindow = null;
                }
            }
            catch (Exception)
            {
            }

            // The selection is dropped for every result; on Success a new offering is chosen from
            // the reply just below.
            currentOffering = null;

            switch (response.Result)
            {
                // Success refreshes the task's status and shipped amount, takes the source slot
                // from Slots[0], and then chooses the product: several matches open a selection
                // dialog, one match is selected directly. At least one offering is expected in the
                // reply.
                case RESULT.Success:
                    Utils.Beep(BeepType.Success);
                    currentTask.Status = response.Tasks[0].Status;
                    currentTask.OnSlotAmount = response.Tasks[0].OnSlotAmount;
                    FromSlot = response.Slots[0].Code;
                    Utils.SetControlText(labelInvoiceSlot, response.Slots[0].Code);
                    Utils.SetControlText(statusBar, "На сумму" + " :: " + currentTask.OnSlotAmount.ToString());

                    // Scanning is stopped while the modal choice is open; offering_Selected
                    // re-arms it.
                    if (response.Offerings.Length > 1)
                    {
                        Utils.Beep(BeepType.Asterisk);
                        ScanAPI.StopScan();
                        SelectOneOffering(response.Offerings);
                    }
                    else
                        offering_Selected(response.Offerings[0]);
                    break;

                // An empty response means the code was accepted without a product to continue
                // with. The message is split on '@': the part before it goes to labelDescription
                // with the slot, and a non-empty part after it pops up, so "a@b" shows "a" and
                // then a box with "b". Inputs are reset, and a task now Complete goes straight to
                // the ship prompt.
                case RESULT.EmptyResponse:
                    {
                        Utils.Beep(BeepType.Exclamation);

                        if (response.Tasks[0] != null)
                        {
                            currentTask.Status = response.Tasks[0].Status;
                            currentTask.OnSlotAmount = response.Tasks[0].OnSlotAmount;
                            Utils.SetControlText(statusBar, "На сумму" + " :: " + currentTask.OnSlotAmount.ToString());
                        }

                        FromSlot = response.Slots[0].Code;
                        Utils.SetControlText(labelInvoiceSlot, response.Slots[0].Code);
                        string[] messageParts = response.Message.Split('@');
                        Utils.SetControlText(labelDescription, messageParts[0] + "\n" + response.Slots[0].Code);
                        if (messageParts != null && messageParts.Length > 1 && !string.IsNullOrEmpty(messageParts[1]))
                            MessageBox.Show(messageParts[1]);
                        Utils.SetControlText(textBoxCode, "");
                        Utils.SetControlText(textBoxQuantity, "1");
                        Utils.SetControlText(labelOffering, "");

                        if (TaskStatus.Complete == currentTask.Status)
                        {
                            Utils.SetControlText(labelDescription, "Задание выполнено.");
                            ScanAPI.StopScan();
                            Ship();
                        }
                    }
                    break;

                // Same handling as EmptyResponse, except the source slot is not touched and only
                // the first message part is shown in the description.
                case RESULT.BadOfferingCode:
                    {
                        Utils.Beep(BeepType.Exclamation);

                        if (response.Tasks[0] != null)
                        {
                            currentTask.Status = response.Tasks[0].Status;
                            currentTask.OnSlotAmount = response.Tasks[0].OnSlotAmount;
                            Utils.SetControlText(statusBar, "На сумму" + " :: " + currentTask.OnSlotAmount.ToString());
                        }

                        string[] messageParts = response.Message.Split('@');
                        Utils.SetControlText(labelDescription, messageParts[0]);
                        if (messageParts != null && messageParts.Length > 1 && !string.IsNullOrEmpty(messageParts[1]))
                            MessageBox.Show(messageParts[1]);
                        Utils.SetControlText(textBoxCode, "");
                        Utils.SetControlText(textBoxQuantity, "1");
                        Utils.SetControlText(labelOffering, "");

                        if (TaskStatus.Complete == currentTask.Status)
                        {
                            Utils.SetControlText(labelDescription, "Задание выполнено.");
                            ScanAPI.StopScan();
                            Ship();
                        }
                    }
                    break;

                // On Error, every product input is cleared so the next scan starts fresh.
                case RESULT.Error:
                    {
                        Utils.Beep(BeepType.Error);
                        Utils.SetControlText(textBoxCode, "");
                        Utils.SetControlText(textBoxQuantity, "1");
                        Utils.SetControlText(labelOffering, "");
                        Utils.SetControlText(labelDescription, "");                      
                    }
                    break;
            }
            
        }

        /// <summary>
        /// Modal chooser; the user's pick arrives through offering_Selected, which does the rest.
        /// </summary>
        private void SelectOneOffering(Offering[] offerings)
        {
            SelectOffering so = new SelectOffering(offerings);
            so.Selected += new SelectOffering.SelectedEventHandler(offering_Selected);
            so.ShowDialog();
        }

        /// <summary>
        /// Re-arms scanning and makes the offering current. If it is already fully scanned
        /// (TotalQuantity &lt;= OnSlot) it is rejected and cleared. Otherwise its remaining amount
        /// is shown: TotalQuantity 10 with OnSlot 4 displays 6 to ship, 4 scanned, 10 total.
        /// </summary>
        private void offering_Selected(KTCommon.Old.Offering offering)
        {
            ScanAPI.StartScan(false);
            currentOffering = offering;
            if (currentOffering.TotalQuantity <= currentOffering.OnSlot)
            {
                Utils.Beep(BeepType.Exclamation);
                MessageBox.Show("Продукт отсканирован в полном объёме!");
                Utils.SetControlText(textBoxCode, "");
                Utils.SetControlText(labelOffering, "");
                Utils.SetControlText(labelDescription, "");
                currentOffering = null;
                return;
            }
            
            Utils.Beep(BeepType.Success);
            Utils.SetControlText(textBoxCode, currentOffering.Barcodes[0].Code);
            Utils.SetControlText(labelOffering, currentOffering.Name + "  [" + currentOffering.Unit + "]");

            double toShip = currentOffering.TotalQuantity - currentOffering.OnSlot;
            Utils.SetControlText(labelDescription, "На отгрузку: " + toShip.ToString() + ";\nОтсканировано: "
                + currentOffering.OnSlot.ToString() + ";\nКоличество всего: " + currentOffering.TotalQuantity.ToString());
            // Setting the quantifier and then quantity "1" fires textBoxQuantity_TextChanged, so
            // the total box becomes 1 × quantifier.
            Utils.SetControlText(textBoxQuantifier, currentOffering.Barcodes[0].Quantifier.ToString());
            Utils.SetControlText(textBoxQuantity, "1");

            Utils.SetFocus(textBoxQuantity);
        }

        #endregion

        #region GetTask
        /// <summary>
        /// Ignored while a task is loaded, so a scan can never replace the current task.
        /// </summary>
        private void SendGetTaskRequest(string taskNumber)
        {
            if (currentTask != null)
                return;

            try
            {
                Request request = new Request(Operation.GetTask);
                Task task = new Task(TaskType.Shipment);
                task.ID = taskNumber;
                request.Tasks = new Task[1] { task };
                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendGetTaskRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Loads the task from the reply and shows its ID, total and shipped amount in the title,
        /// along with the account and number.
        /// </summary>
        private void ReceiveGetTask(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Success);
                    currentTask = response.Tasks[0];
                    currentPageNumber = 1;

                    Utils.SetControlText(this, "Задание-" + currentTask.ID + "  ::  " + currentTask.TotalAmount.ToString() + "   [" + currentTask.OnSlotAmount.ToString() + "]");
                    Utils.SetControlText(labelAccount, currentTask.Account);
                    Utils.SetControlText(textBoxInvoiceNumber, currentTask.Number);
                    Utils.SetControlText(labelInvoiceSlot, currentTask.SupplierSF);
                    taskListWindow = null;
                    // A Complete task goes straight to the ship prompt; a PartialReady task asks
                    // for its slots; other statuses get no follow-up here, so product entry stays
                    // locked until ToSlot is set.
                    switch (currentTask.Status)
                    {
                        case TaskStatus.Complete:
                            ScanAPI.StopScan();
                            Ship();
                            break;

                        case TaskStatus.PartialReady:
                            SendGetBothSlotsRequest();
                            break;
                    }
                    break;

                case RESULT.EmptyResponse:
                    MessageBox.Show("Задание не найдено!");
                    break;

                // This result is answered with a Yes/No prompt; on Yes the returned task becomes
                // current and is shipped without the amount prompt that Ship shows.
                case RESULT.BadOfferingCode:
                    if (DialogResult.Yes == MessageBox.Show("Выполнить отгрузку?", "Подтверждение...",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
                    {
                        currentTask = response.Tasks[0];
                        SendShipRequest();
                    }
                    break;

                case RESULT.Error:
                    break;
            }
        }

        /// <summary>
        /// Asks for both slots of the current task; the reply is handled by ReceiveBothSlots.
        /// </summary>
        private void SendGetBothSlotsRequest()
        {
            try
            {
                Request request = new Request(Operation.GetInvoiceSlots);
                request.ID = currentTask.ID;

                client.Send(request);
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendGetBothSlotsRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Slots[0] is the source and Slots[1] the destination. FromSlot is set first, so the
        /// source label is filled before ToSlot unlocks product entry.
        /// </summary>
        private void ReceiveBothSlots(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.SetControlText(labelInvoiceSlot, response.Slots[0].Code);
                    FromSlot = response.Slots[0].Code;
                    ToSlot = response.Slots[1].Code;
                    break;

                case RESULT.EmptyResponse:
                    Utils.SetControlText(labelDescription, response.Message);
                    break;

                case RESULT.Error:
                    Utils.SetControlText(labelDescription, response.Message);
                    break;
            }
        }

        /// <summary>
        /// Asks for the source slot only; ReceiveCustomerSlot handles the reply and re-arms
        /// scanning afterwards.
        /// </summary>
        private void SendGetCustomerSlotRequest()
        {
            try
            {
                Request request = new Request(Operation.GetCustomerSlot);
                request.ID = currentTask.ID;

                client.Send(request);
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendGetCustomerSlotRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Success only sets the source slot, so product entry stays locked until ToSlot is set
        /// separately.
        /// </summary>
        private void ReceiveCustomerSlot(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.SetControlText(labelInvoiceSlot, response.Slots[0].Code);
                    FromSlot = response.Slots[0].Code;
                    break;

                case RESULT.EmptyResponse:
                    Utils.SetControlText(labelDescription, response.Message);
                    MessageBox.Show("Ячейка не найдена!");
                    break;

                case RESULT.Error:
                    Utils.SetControlText(labelDescription, response.Message);
                    break;
            }
        }

        /// <summary>
        /// Asks for the destination slot only; the reply goes to ReceiveToSlot.
        /// </summary>
        private void SendGetToSlotRequest()
        {
            try
            {
                Request request = new Request(Operation.GetToSlot);
                request.ID = currentTask.ID;

                client.Send(request);
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendGetToSlotRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Success sets ToSlot, which unlocks product entry through ShipmentForm_OnToSlotChanged.
        /// </summary>
        private void ReceiveToSlot(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    ToSlot = response.Slots[0].Code;
                    break;

                case RESULT.EmptyResponse:
                    Utils.SetControlText(labelDescription, response.Message);
                    MessageBox.Show("Ячейка не найдена!");
                    break;

                case RESULT.Error:
                    Utils.SetControlText(labelDescription, response.Message);
                    break;
            }
        }
        #endregion

        #region Task List
        /// <summary>
        /// Only allowed when no task is loaded; asks for the page of shipment tasks given by
        /// currentPageNumber.
        /// </summary>
        private void SendGetTaskListRequest()
        {
            if (currentTask != null)
                return;

            try
            {
                Request request = new Request(Operation.TaskList);
                Task task = new Task(TaskType.Shipment);
                request.Tasks = new Task[1] { task };
                request.Count = currentPageNumber;
                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendGetTaskListRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// The first reply opens the modal task list; replies for later pages, requested from that
        /// dialog through OnPageChange, refresh it in place.
        /// </summary>
        private void ReceiveTaskList(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    if (taskListWindow == null)
                    {
                        taskListWindow = new TaskList(response.Tasks);
                        taskListWindow.Selected += new TaskList.SelectedEventHandler(task_Selected);
                        taskListWindow.OnPageChange += new TaskList.OnPageChangeEventHandler(taskListWindow_OnPageChange);
                        taskListWindow.ShowDialog();
                    }
                    else
                        Utils.UpdateTaskList(taskListWindow, response.Tasks, currentPageNumber);
                    break;

                case RESULT.EmptyResponse:
                    // An empty page steps back one page, never below 1: an empty page 3 returns to
                    // 2, and an empty page 1 stays at 1. The open list is then given an empty
                    // array.
                    if (--currentPageNumber < 1)
                        currentPageNumber = 1;
                    if (taskListWindow == null)
                        MessageBox.Show("Нет заданий для отображения");
                    else
                        Utils.UpdateTaskList(taskListWindow, new KTCommon.Old.Task[0], currentPageNumber);
                    break;
            }
        }

        private void taskListWindow_OnPageChange(int pageNumber)
        {
            currentPageNumber = pageNumber;
            SendGetTaskListRequest();
        }

        /// <summary>
        /// The task picked from the list becomes current just as in ReceiveGetTask, with the same
        /// Complete and PartialReady follow-ups. The title omits the task prefix and
        /// labelInvoiceSlot is not changed.
        /// </summary>
        private void task_Selected(KTCommon.Old.Task task)
        {
            Utils.Beep(BeepType.Success);
            currentTask = task;
            currentPageNumber = 1;

            Utils.SetControlText(this, currentTask.ID + "  ::  " + currentTask.TotalAmount.ToString() + "   [" + currentTask.OnSlotAmount.ToString() + "]");
            Utils.SetControlText(labelAccount, currentTask.Account);
            Utils.SetControlText(textBoxInvoiceNumber, currentTask.Number);
            taskListWindow = null;
            switch (currentTask.Status)
            {
                case TaskStatus.Complete:
                    ScanAPI.StopScan();
                    Ship();
                    break;

                case TaskStatus.PartialReady:
                    SendGetBothSlotsRequest();
                    break;
            }
        }
        #endregion

        #region Preview Offering List
        /// <summary>
        /// Needs a loaded task; asks for the page of the task's products given by
        /// currentPageNumber.
        /// </summary>
        private void SendPreviewOfferingsRequest()
        {
            if (currentTask == null)
            {
                Utils.SetControlText(labelDescription, "Задание не определено!!");
                return;
            }

            try
            {
                Request request = new Request(Operation.PreviewOffering);
                request.ID = currentTask.ID;
                request.Count = currentPageNumber; 
                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendPreviewOfferingsRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// As with the task list: the first reply opens the modal preview and later pages update
        /// it. Closing the preview resets the page and re-arms scanning.
        /// </summary>
        private void ReceivePreviewOffering(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Success);
                    if (viewOfferingsWindow == null)
                    {
                        viewOfferingsWindow = new ViewOfferings(currentTask.Type.ToString(), response.Offerings);
                        viewOfferingsWindow.OnExecute += new EventHandler(viewOfferingsWindow_OnExecute);
                        viewOfferingsWindow.OnPageChange += new ViewOfferings.OnPageChangeEventHandler(viewOfferingsWindow_OnPageChange);
                        viewOfferingsWindow.Closed += new EventHandler(viewOfferingsWindow_Closed);
                        viewOfferingsWindow.OnEditOfferingBarcodes += new EventHandler(viewOfferingsWindow_OnEditOfferingBarcodes);
                        viewOfferingsWindow.ShowDialog();
                    }
                    else
                        Utils.UpdateOfferingList(viewOfferingsWindow, response.Offerings, currentPageNumber);
                    break;

                case RESULT.EmptyResponse:
                    Utils.Beep(BeepType.Exclamation);

                    // An empty page steps back one, never below page 1.
                    if (--currentPageNumber < 1)
                        currentPageNumber = 1;

                    if (viewOfferingsWindow == null)
                        MessageBox.Show("Нет продуктов для отображения");
                    else
                        Utils.UpdateOfferingList(viewOfferingsWindow, new KTCommon.Old.Offering[0], currentPageNumber);
                    break;
            }
        }

        /// <summary>
        /// The preview passes the product as the sender; anything that is not an Offering becomes
        /// null, and SendEditOfferingBarcodesRequest then does nothing.
        /// </summary>
        private void viewOfferingsWindow_OnEditOfferingBarcodes(object sender, EventArgs e)
        {
            SendEditOfferingBarcodesRequest(sender as Offering);
        }

        /// <summary>
        /// The preview's execute action ships the current task directly, without the confirmation
        /// prompt that Ship shows.
        /// </summary>
        private void viewOfferingsWindow_OnExecute(object sender, EventArgs e)
        {
            SendShipRequest();
        }
        #endregion

        #region EditOfferingBarcodes/PrintBarcode
        /// <summary>
        /// Requests the barcode list for one product of the current task; null input sends nothing.
        /// </summary>
        private void SendEditOfferingBarcodesRequest(Offering offering)
        {
            if (offering == null)
                return;

            try
            {
                Request request = new Request(Operation.OfferingBarcodes);
                request.ID = currentTask.ID;
                request.Offerings = new Offering[1] { offering };

                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendEditOfferingBarcodesRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Opens the barcode editor only when none is open, so a second reply while it is open is
        /// ignored apart from the beep.
        /// </summary>
        private void ReceiveOfferingBarcodes(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Success);
                    if (editBarcodesWindow == null)
                    {
                        try
                        {
                            editBarcodesWindow = new EditBarcodesWindow(response.Offerings[0]);
                            editBarcodesWindow.Closed += new EventHandler(editBarcodesWindow_Closed);
                            editBarcodesWindow.OnSaveOfferingBarcodes += new EditBarcodesWindow.SaveOfferingBarcodesEventHandler(editBarcodesWindow_OnSaveOfferingBarcodes);
                            editBarcodesWindow.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            Utils.SetControlText(labelDescription, "Ошибка в:\n ReceiveOfferingBarcodes \n" + ex.Message);
                        }
                    }
                    break;

                case RESULT.EmptyResponse:
                    Utils.Beep(BeepType.Exclamation);
                    MessageBox.Show("Продукт не найден");
                    break;
            }
        }

        /// <summary>
        /// Lets the next barcode reply open a new editor.
        /// </summary>
        private void editBarcodesWindow_Closed(object sender, EventArgs e)
        {
            editBarcodesWindow = null;
        }

        /// <summary>
        /// The editor raises this for both printing and saving. A SelectedBarcode below 0 means no
        /// barcode was chosen; a chosen one is put into textBoxCode and flagged so that, after the
        /// save succeeds, it is sent as the scanned product code.
        /// </summary>
        private void editBarcodesWindow_OnSaveOfferingBarcodes(object sender, KTCommon.Old.OfferingsEventArgs e)
        {
            try
            {
                if (e.Print)
                {
                    SendPrintBarcodeRequest(e.Offerings[0], e.SelectedBarcode);                 
                }
                else
                {
                    if (0 <= e.SelectedBarcode)
                    {
                        Utils.SetControlText(textBoxCode, e.Offerings[0].Barcodes[e.SelectedBarcode].Code);
                        isSelectedBarcode = true;
                    }
                    SendSaveOfferingBarcodesRequest(e.Offerings[0]);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка в:\n editBarcodesWindow_OnSaveOfferingBarcodes \n" + ex.Message);
            }
        }

        /// <summary>
        /// Only the selected barcode is put on the request's offering, so the print request names
        /// exactly one barcode.
        /// </summary>
        private void SendPrintBarcodeRequest(Offering offering, int selected)
        {
            if (offering == null)
                return;

            try
            {
                Request request = new Request(Operation.PrintBarcode);
                request.ID = currentTask.ID;
                request.Offerings = new Offering[1] { offering };
                request.Offerings[0].Barcodes = new Barcode[1] { offering.Barcodes[selected] };
                client.Send(Json.Converter.Serialize(request));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка в:\n SendSaveOfferingBarcodesRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// Both outcomes show the server's message text.
        /// </summary>
        private void ReceivePrintBarcode(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Hand);
                    MessageBox.Show(response.Message);
                    break;

                case RESULT.EmptyResponse:
                    Utils.Beep(BeepType.Exclamation);
                    MessageBox.Show(response.Message);
                    break;
            }
        }

        /// <summary>
        /// When a barcode was chosen in the editor, the preview window is closed right after
        /// sending, which runs viewOfferingsWindow_Closed.
        /// </summary>
        private void SendSaveOfferingBarcodesRequest(Offering offering)
        {
            if (offering == null)
                return;

            try
            {
                Request request = new Request(Operation.SaveOfferingBarcodes);
                request.ID = currentTask.ID;
                request.Offerings = new Offering[1] { offering };

                client.Send(Json.Converter.Serialize(request));

                if (isSelectedBarcode)
                {
                    Utils.CloseForm(viewOfferingsWindow);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка в:\n SendSaveOfferingBarcodesRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// On success with a chosen barcode, the flag is cleared and the barcode is sent as a
        /// product code. Its reply, handled in ReceiveOfferingCodeWithAdd, closes the editor.
        /// </summary>
        private void ReceiveSaveOfferingBarcodes(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Hand);
                    try
                    {
                        string barcode = Utils.GetControlText(textBoxCode);
                        if (isSelectedBarcode && !string.IsNullOrEmpty(barcode))
                        {                            
                            Utils.Beep(BeepType.Success);
                            isSelectedBarcode = false;
                            SendOfferingCodeWithAdd(barcode);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Beep(BeepType.Error);
                        MessageBox.Show(ex.Message);
                    }
                    break;

                case RESULT.EmptyResponse:
                    Utils.Beep(BeepType.Exclamation);
                    Utils.SetControlText(labelDescription, response.Message);
                    break;
            }
        }

        

        /// <summary>
        /// Closing the preview resets paging, forgets the window and re-arms scanning.
        /// </summary>
        private void viewOfferingsWindow_Closed(object sender, EventArgs e)
        {
            currentPageNumber = 1;
            viewOfferingsWindow = null;
            ScanAPI.StartScan(false);
        }

        /// <summary>
        /// Paging from the preview requests the new page with the updated page number.
        /// </summary>
        private void viewOfferingsWindow_OnPageChange(int pageNumber)
        {
            currentPageNumber = pageNumber;
            SendPreviewOfferingsRequest();
        }
        #endregion

        #region Ship
        /// <summary>
        /// Always beeps, but asks for confirmation and ships only when the task is Complete, so F7
        /// on an unfinished task does nothing else.
        /// </summary>
        private void Ship()
        {
            Utils.Beep(BeepType.Asterisk);
            if (currentTask.Status == TaskStatus.Complete &&
                DialogResult.Yes == MessageBox.Show("Выполнить отгрузку?" + "\n" + "На сумму: " + currentTask.OnSlotAmount, "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
            {
                Utils.SetControlText(labelDescription, "Отгрузка...");
                SendShipRequest();
            }
        }

        /// <summary>
        /// Sends only the task ID with the Ship operation; the reply is handled by ReceiveShip.
        /// </summary>
        private void SendShipRequest()
        {
            try
            {
                Request request = new Request(Operation.Ship);
                request.ID = currentTask.ID;

                client.Send(request);
            }
            catch (Exception ex)
            {
                Utils.SetControlText(labelDescription, "Ошибка в:\n SendShipRequest \n" + ex.Message);
            }
        }

        /// <summary>
        /// On success, all product inputs are cleared and locked again and the task status is
        /// refreshed. Only the Standby status ends the task: currentTask is dropped so the next
        /// scan loads a new task. Any other status keeps it loaded.
        /// </summary>
        private void ReceiveShip(Response response)
        {
            switch (response.Result)
            {
                case RESULT.Success:
                    Utils.Beep(BeepType.Success);
                    Utils.SetControlText(labelDescription, "ОК");
                    Utils.SetControlText(textBoxInvoiceNumber, "");
                    Utils.SetControlText(textBoxCode, "");
                    Utils.SetControlText(textBoxQuantifier, "");
                    Utils.SetControlText(textBoxQuantity, "");
                    Utils.SetFocus(textBoxInvoiceNumber);
                    Utils.EnableControl(textBoxCode, false);
                    Utils.EnableControl(textBoxQuantifier, false);
                    Utils.EnableControl(textBoxQuantity, false);

                    currentPageNumber = 1;
                    currentTask.Status = response.Tasks[0].Status;

                    switch (currentTask.Status)
                    {
                        case TaskStatus.Standby:
                            MessageBox.Show("Отгружено успешно!", "Результат операции");
                            currentTask = null;
                            currentOffering = null;
                            Utils.SetFocus(textBoxInvoiceNumber);
                            ScanAPI.StartScan(false);
                            break;
                    }

                    break;

                case RESULT.EmptyResponse:
                    Utils.Beep(BeepType.Exclamation);
                    Utils.SetControlText(labelDescription, "Сервер отправил пустой ответ");
                    break;

                case RESULT.Error:
                    Utils.Beep(BeepType.Error);
                    Utils.SetControlText(labelDescription, "Ошибка оприходования!");
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Обработка нажатий клавиш на форме
        /// </summary>
        private void control_KeyDown(object sender, KeyEventArgs e)
        {
            // Shared key handler for the form and its text boxes. Enter and Escape act on
            // whichever box raised the event; the function keys act on the whole form.
            switch (e.KeyCode)
            {
                case Keys.Return:
                    {
                        if (client.Status == ClientStatus.Disconnect)
                        {
                            Utils.Beep(BeepType.Exclamation);
                            return;
                        }

                        // Enter in the invoice box requests that task; Enter in the code box sends
                        // the typed code.
                        if (textBoxInvoiceNumber == sender && !string.IsNullOrEmpty(textBoxInvoiceNumber.Text))
                        {
                            SendGetTaskRequest(textBoxInvoiceNumber.Text);
                        }

                        if (textBoxCode == sender && !string.IsNullOrEmpty(textBoxCode.Text))
                        {
                            SendOfferingCodeWithAdd(textBoxCode.Text);
                        }

                        // Enter in a quantity field resubmits the selected product with an empty
                        // code. The check is on textBoxQuantity even when the total box was
                        // pressed.
                        if ((textBoxQuantity == sender || textBoxTotalQuantity == sender) && !string.IsNullOrEmpty(textBoxQuantity.Text))
                        {
                            SendOfferingCodeWithAdd("");
                        }
                    }
                    break;

                case Keys.Escape:
                    {
                        if (client.Status == ClientStatus.Disconnect)
                        {
                            Utils.Beep(BeepType.Exclamation);
                            return;
                        }

                        // Escape in an empty box tries to close the form, which asks for
                        // confirmation in ShipmentForm_Closing; otherwise the box is cleared. In
                        // the code box this also drops the selected product.
                        if (string.IsNullOrEmpty(((TextBox)sender).Text))
                            Close();

                        ((TextBox)sender).Text = "";
                        if (textBoxCode == sender)
                        {
                            Utils.SetControlText(textBoxCode, "");
                            Utils.SetControlText(textBoxQuantity, "1");
                            Utils.SetControlText(labelOffering, "");
                            Utils.SetControlText(labelDescription, "");
                            currentOffering = null;
                        }
                    }
                    break;

                // F7 needs a loaded task and a connection; Ship then decides whether anything is
                // sent.
                case Keys.F7:
                    {
                        if (currentTask == null)
                            return;

                        if (client.Status == ClientStatus.Disconnect)
                            return;

                        Ship();
                    }
                    break;

                // F3 opens the product preview only while no product is selected.
                case Keys.F3:
                    {
                        if (client.Status == ClientStatus.Disconnect)
                            return;

                        if (currentOffering != null)
                            return;

                        SendPreviewOfferingsRequest();
                    }
                    break;

                // F4 is not blocked while disconnected; SendGetTaskListRequest itself refuses
                // while a task is loaded.
                case Keys.F4:
                    {
                        
                        SendGetTaskListRequest();                        
                    }
                    break;

                // F5 opens the barcode editor for the product currently selected.
                case Keys.F5:
                    {
                        if (client.Status == ClientStatus.Disconnect)
                            return;

                        if (currentOffering == null)
                            return;

                        SendEditOfferingBarcodesRequest(currentOffering);
                    }
                    break;

                // Manual re-arm for when no reply handler has restarted scanning.
                case Keys.F11:
                    {
                        ScanAPI.StartScan(false);
                        MessageBox.Show("Сканирование разблокировано!");
                        break;
                    }
                case Keys.F1:
                    {
                        MessageBox.Show("F1 - Справка \nF3 - Просмотр продуктов \nF4 - Выбор задания \nF7 - Отгрузка");
                    }
                    break;
            }
        }

        /// <summary>
        /// The scanner is initialised, which arms a read, and then stopped at once, so scans are
        /// accepted only after the login reply re-arms it.
        /// </summary>
        private void ShipmentForm_Load(object sender, EventArgs e)
        {
            InitializeBarcode();
            ScanAPI.StopScan();
        }

        /// <summary>
        /// With attempts above 0 the user is asked to confirm. Declining cancels the close but
        /// drops the current task and product, so Escape followed by No acts as a reset.
        /// Confirming, or reaching 0 attempts, resets the state, shuts down the scanner and closes
        /// the client.
        /// </summary>
        private void ShipmentForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (attempts != 0 && DialogResult.Yes != MessageBox.Show("Вы действительно желаете выйти?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
            {
                e.Cancel = true;
                currentTask = null;
                currentOffering = null;
                Utils.SetFocus(textBoxInvoiceNumber);
                ScanAPI.StartScan(false);
            }
            else
            {
                isSelectedBarcode = false;
                currentTask = null;
                currentOffering = null;
                viewOfferingsWindow = null;
                taskListWindow = null;
                editBarcodesWindow = null;
                attempts = 3;
                TerminateScaner();
                client.Close();
                client = null;
            }
        }

        /// <summary>
        /// Detaches the same delegate instances that were attached, then terminates the scanner;
        /// ScanAPI is unusable until InitializeBarcode runs again.
        /// </summary>
        private void TerminateScaner()
        {
            ScanAPI.DetachScanNotify(ScanNotifyHandler);
            ScanAPI.DetachStatusNotify(StatusNotifyHandler);
            ScanAPI.TerminateBarcode(); 
            ScanAPI = null;
        }

        /// <summary>
        /// Total = quantity × quantifier, with unparsable text read as 1. Quantity 2 and quantifier
        /// 6 give 12; an empty quantity with quantifier 6 gives 6.
        /// </summary>
        private void textBoxQuantity_TextChanged(object sender, EventArgs e)
        {
            textBoxTotalQuantity.Text =
                (Utils.StrToDouble(textBoxQuantity.Text, 1) * Utils.StrToDouble(textBoxQuantifier.Text, 1)).ToString();
        }

        private void textBoxQuantity_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Runs only while the user is typing in the total box and a product is selected, so
        /// programmatic updates from textBoxQuantity_TextChanged do not recurse. It converts back:
        /// total 12 with quantifier 6 sets quantity 2. The box turns red when the total exceeds the
        /// remaining amount, for example 12 when only 10 remain.
        /// </summary>
        private void textBoxTotalQuantity_TextChanged(object sender, EventArgs e)
        {
            if (!textBoxTotalQuantity.Focused || currentOffering == null)
                return;

            textBoxQuantity.Text = (Utils.StrToDouble(textBoxTotalQuantity.Text, 1) / Utils.StrToDouble(textBoxQuantifier.Text, 1)).ToString();

            double toShip = currentOffering.TotalQuantity - currentOffering.OnSlot;

            System.Drawing.Color color = Utils.StrToDouble(textBoxTotalQuantity.Text, 1) > toShip ? System.Drawing.Color.Red : System.Drawing.Color.White;
            Utils.SetControlColor(textBoxTotalQuantity, color);
        }
    }
}
