/*
 * A download runs in steps on the UI thread. btnOpen_Click fills in the path. btnDownload_Click
 * switches the Care into its boot loader if needed, builds the CareDfuUart, opens a new
 * SerialPortHandler and starts the transfer. Bytes the reader thread receives are wrapped in
 * received and handed to dfu, and bytes dfu asks for are written straight to the port. dfu and
 * connection are replaced on each download; finished, posted to the UI thread when dfu reports a
 * result, closes both and re-enables the button.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// The Care's firmware download: the user picks an Intel HEX file and starts it. CareDfuUart's
    /// packets go out on the Care's port and the port's bytes go back to it; its log goes to the
    /// LoggerForm and its progress to the bar. A Care in AP mode is sent to its boot loader first;
    /// one already there gets no force-boot-loader packet.
    /// </summary>
    public class CareMainForm1 : Form
    {
        private Care care;
        private string portName;
        private SerialPortHandler connection;
        private CareDfuUart dfu;
        private TextBox txtFile;
        private Button btnOpen;
        private Button btnDownload;
        private ProgressBar progressBar1;
        private Label labResult;

        public CareMainForm1(Care care, string portName)
        {
            this.care = care;
            this.portName = portName;
            InitializeComponent();
            // Runs after InitializeComponent because it finds the controls by their Name values.
            L10n.SwitchLanguage(this, L10n.CurrentLang);
        }

        private void InitializeComponent()
        {
            txtFile = new TextBox();
            btnOpen = new Button();
            btnDownload = new Button();
            progressBar1 = new ProgressBar();
            labResult = new Label();
            SuspendLayout();
            txtFile.Location = new Point(20, 20);
            txtFile.Name = "txtFile";
            txtFile.Size = new Size(300, 24);
            btnOpen.Location = new Point(330, 18);
            btnOpen.Name = "btnOpen";
            btnOpen.Size = new Size(110, 28);
            btnOpen.Click += btnOpen_Click;
            btnDownload.Location = new Point(20, 60);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new Size(110, 28);
            btnDownload.Click += btnDownload_Click;
            progressBar1.Location = new Point(20, 100);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(420, 20);
            labResult.Location = new Point(20, 130);
            labResult.Name = "labResult";
            labResult.Size = new Size(420, 40);
            ClientSize = new Size(460, 180);
            Controls.Add(txtFile);
            Controls.Add(btnOpen);
            Controls.Add(btnDownload);
            Controls.Add(progressBar1);
            Controls.Add(labResult);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "CareMainForm1";
            StartPosition = FormStartPosition.CenterScreen;
            FormClosed += CareMainForm1_FormClosed;
            ResumeLayout(false);
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Intel HEX (*.hex)|*.hex|*.*|*.*";
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                txtFile.Text = dialog.FileName;
            }
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            LoggerForm logger = UIController.getUIs()._loggerForm;
            logger.Show();
            btnDownload.Enabled = false;
            labResult.Text = "";
            progressBar1.Value = 0;
            // Read before the block below changes _careState; it also decides whether dfu sends
            // its force-boot-loader packet.
            bool inBootloader = care._careState == CareState.BOOTLOADER;
            if (!inBootloader)
            {
                care.JumpBootloader();
                // The Care restarts into its boot loader.
                Thread.Sleep(1000);
                care._careState = CareState.BOOTLOADER;
            }
            // Runs once the Care is in its boot loader and before this form opens portName with
            // its own handler.
            care.destroy();
            // The progress callbacks post to the UI thread, and each increment is capped at
            // Maximum: Value 98 plus 5 with Maximum 100 gives 100.
            dfu = new CareDfuUart(logger.log,
                max => BeginInvoke(new Action(() => progressBar1.Maximum = max)),
                inc => BeginInvoke(new Action(() => progressBar1.Value = Math.Min(progressBar1.Maximum, progressBar1.Value + inc))));
            dfu.setIsForceBootloaderPacketNeeded(!inBootloader);
            // dfu is assigned above first because the reader thread that connect starts calls
            // received, which uses dfu. The baud rate set before connect is the rate the port
            // opens with.
            connection = new SerialPortHandler(received, () => { });
            connection.BaudRate = 38400;
            connection.connect(portName);
            dfu.uartDataReqEvent += (s, message) =>
            {
                SysModUart.EventArgsUartDataReq request = (SysModUart.EventArgsUartDataReq)message.messageArgs;
                connection.writeData(request.txBytes, 0, request.txBytesLen);
            };
            dfu.downloadResultIndEvent += (s, result) => BeginInvoke(new Action(() => finished(result.downloadResult)));
            try
            {
                dfu.doDfuFirmwareDownload(txtFile.Text);
            }
            catch (Exception ex)
            {
                connection.close();
                btnDownload.Enabled = true;
                UIController.getUIs().showMessage(this, ex.Message, L10n.getL10nStr("ProductionName"));
            }
        }

        private void received(byte[] data, bool error)
        {
            SysMods.SysMessage indication = new SysMods.SysMessage();
            SysModUart.EventArgsUartDataInd bytes = new SysModUart.EventArgsUartDataInd();
            bytes.rxBytes = data;
            indication.messageArgs = bytes;
            dfu.handleUartInd(connection, indication);
        }

        private void finished(bool success)
        {
            dfu.doCloseFirmware();
            connection.close();
            labResult.Text = L10n.getL10nStr(success ? "CareDownloadDone" : "CareDownloadFail");
            btnDownload.Enabled = true;
        }

        private void CareMainForm1_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }
    }
}
