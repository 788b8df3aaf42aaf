/*
 * Runs the configurator window. Button handlers stage the edited fields in the sensor's temp copy
 * and queue a TSensorCommand, and the window reads results back from the work copy and the
 * dispatcher's status string. The port and the target address are set directly on the dispatcher
 * before tscConnect is queued. The constructor creates and runs the dispatcher before starting the
 * timer. On closing, the order is reversed: the timer stops, tscTerminate is queued, and the
 * dispatcher's thread gets up to two seconds before disposal.
 */
using System;
using System.Text;
using System.Windows.Forms;
using COM_Port;
using LLS_Structs;
using MainThread;
using TSensor;

namespace Configurator
{
    // The main window: each control queues a dispatcher command, and a timer handles what the
    // dispatcher posts back.
    internal unsafe partial class MainForm : Form
    {
        internal Dispatcher dispatcher;
        // The one model the program knows: the one FileCaption_Construct names.
        string knownmodel;

        public MainForm()
        {
            InitializeComponent();
            // Codes 1 to 10 give both baud lists the same ten entries in the same order. Because
            // of that, a list index is always the rate code minus 1, which FillConfig and
            // OnWriteConfigClick rely on.
            for (byte code = 1; code <= 10; code++)
            {
                uint baud = Module1.PortRateToBaud(Module1.ByteToPortRate(code));
                cbBaud.Items.Add(baud);
                cbRate.Items.Add(baud);
            }
            Parameters defaults;
            Module1.Parameters_Construct(&defaults);
            FillConfig(&defaults);
            // The connect baud starts at the default configuration's rate; both lists hold the
            // same entries, so the index carries over.
            cbBaud.SelectedIndex = cbRate.SelectedIndex;
            Term_Firm.FileCaption_t caption;
            Module1.FileCaption_Construct(&caption);
            // Takes 8 characters from offset 25 of a freshly built caption; CheckType compares the
            // sensor's model string with this exact text.
            knownmodel = Module1.Cp1251ToString((sbyte*)&caption + 25, 8);
            cbType.Items.Add(knownmodel);

            dispatcher = new Dispatcher();
            // The dispatcher runs before the timer starts, so the first tick already has a queue
            // to poll.
            dispatcher.Run();
            timer.Start();
        }

        /// <summary>
        /// Displayed records are read from this copy; edits are staged in Temp before a write
        /// command is queued.
        /// </summary>
        SensorCopy* Work
        {
            get { return &dispatcher.sensor->work_copy; }
        }

        SensorCopy* Temp
        {
            get { return &dispatcher.sensor->temp_copy; }
        }

        void Send(TSensorCommand command)
        {
            dispatcher.SendCommand(command);
        }

        void FillConfig(Parameters* config)
        {
            nudAddress.Value = config->address;
            // For example, rate byte 5 selects index 4, while a byte that ByteToPortRate calls
            // Unknown clears the selection.
            cbRate.SelectedIndex = Module1.ByteToPortRate(config->rate) == PortStandardRate.Unknown ? -1 : config->rate - 1;
            // The mode byte is used as the list index directly, so the list order must match the
            // byte codes.
            cbMode.SelectedIndex = Module1.ByteToSendMode(config->mode) == DataSendMode.Unknown ? -1 : config->mode;
            nudInterval.Value = config->interval;
        }

        void CheckType()
        {
            string model = Module1.Cp1251ToString(Work->passport.model, 16);
            // Index 0 is the single model entry added in the constructor; any other string clears
            // the selection and reports the model.
            cbType.SelectedIndex = model == knownmodel ? 0 : -1;
            if (model != knownmodel)
                lblStatus.Text = "Неизвестная модель датчика: " + model;
        }

        internal void HandleFormCommand(FormCommand command)
        {
            switch (command)
            {
                case FormCommand.fcFillStatusText:
                    lblStatus.Text = dispatcher.StatusString();
                    break;
                case FormCommand.tscQueryPorts:
                    cbPort.Items.Clear();
                    // Lists the ports that the last COMPort.PortScan marked present, checking
                    // numbers 1 to 250.
                    for (int n = 1; n <= 250; n++)
                        if (COMPort.CheckPortExists((byte)n))
                            cbPort.Items.Add("COM" + n);
                    if (cbPort.Items.Count > 0)
                        cbPort.SelectedIndex = 0;
                    lblStatus.Text = "Найдено портов: " + cbPort.Items.Count;
                    break;
                case FormCommand.tscCheckTypes:
                    lblStatus.Text = "Датчик подключён";
                    // Refreshes the passport, configuration and temperature from the work copy;
                    // the model check then runs last, so its message can replace the "connected"
                    // text.
                    HandleFormCommand(FormCommand.fcFillPassport);
                    FillConfig(&Work->config);
                    HandleFormCommand(FormCommand.fcFillCurTemperature);
                    CheckType();
                    break;
                case FormCommand.tscCheckTypeComboBoxWithSensor:
                    CheckType();
                    break;
                case FormCommand.fcFillPassport:
                    tbModel.Text = Module1.Cp1251ToString(Work->passport.model, 16);
                    tbSerial.Text = Module1.Cp1251ToString(Work->passport.serial, 16);
                    tbVersion.Text = Module1.Cp1251ToString(Work->passport.version, 24);
                    break;
                case FormCommand.fcFillConfig:
                    FillConfig(&Work->config);
                    break;
                case FormCommand.fcFillSpecInfo:
                    tbSpecInfo.Text = Module1.Cp1251ToString(Work->specinfo.text, 64);
                    break;
                case FormCommand.fcFillMPage:
                    StringBuilder page = new StringBuilder();
                    // Renders the 64 bytes as space-separated hex, so bytes 0x0A and 0xFF read "0A
                    // FF". TrimEnd drops the final space.
                    for (int i = 0; i < 64; i++)
                        page.Append(Work->mpage.data[i].ToString("X2")).Append(' ');
                    tbMPage.Text = page.ToString().TrimEnd();
                    break;
                case FormCommand.fcFillCurTemperature:
                    // The reading is in tenths of a degree, so 235 displays as "23.5 °C".
                    lblTemperature.Text = (dispatcher.sensor->cur_measure_copy / 10.0).ToString("0.0") + " °C";
                    break;
                case FormCommand.fcReadFailed:
                    lblStatus.Text = "Ошибка: " + dispatcher.StatusString();
                    break;
                case FormCommand.fcConnectFailed:
                    lblStatus.Text = "Нет связи с датчиком: " + dispatcher.StatusString();
                    break;
                case FormCommand.fcMeasureFailed:
                    lblStatus.Text = "Ошибка измерения: " + dispatcher.StatusString();
                    break;
                case FormCommand.fcPortUnavailable:
                    lblStatus.Text = "Порт недоступен";
                    break;
                case FormCommand.fcWriteSucceeded:
                    lblStatus.Text = "Готово: " + dispatcher.StatusString();
                    break;
            }
        }

        void OnTimerTick(object sender, EventArgs e)
        {
            FormCommand command;
            // Drains every pending command on each tick; an empty queue pops 0, which is fcNone,
            // and that ends the loop.
            while ((command = dispatcher.GetFormCommand()) != FormCommand.fcNone)
                HandleFormCommand(command);
        }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            timer.Stop();
            Send(TSensorCommand.tscTerminate);
            // Waits at most 2000 ms; Dispose runs afterwards whether or not the thread has ended.
            dispatcher.self.Join(2000);
            dispatcher.Dispose();
        }

        void OnScanClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscScanPorts);
        }

        void OnConnectClick(object sender, EventArgs e)
        {
            // Substring(3) keeps the digits after "COM", so "COM12" opens port 12.
            string name = (string)cbPort.SelectedItem ?? "COM0";
            // Opens with parity 0, which is none, and sets the address before the command is
            // queued, so the connect request frames carry it.
            dispatcher.port->Open(byte.Parse(name.Substring(3)), (uint)cbBaud.SelectedItem, 0);
            dispatcher.sensor->addr = (byte)nudAddress.Value;
            Send(TSensorCommand.tscConnect);
        }

        void OnAbortClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscAbortTask);
        }

        void OnResetClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscResetDevice);
        }

        void OnReadPassportClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscReadPassport);
        }

        void OnWritePassportClick(object sender, EventArgs e)
        {
            // Starting from the work passport keeps every byte outside the three strings;
            // WritePassport recomputes the CRC.
            Temp->passport = Work->passport;
            Module1.StringToCp1251(tbModel.Text, Temp->passport.model, 16);
            Module1.StringToCp1251(tbSerial.Text, Temp->passport.serial, 16);
            Module1.StringToCp1251(tbVersion.Text, Temp->passport.version, 24);
            Send(TSensorCommand.tscWritePassport);
        }

        void OnReadConfigClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscReadParams);
        }

        void OnWriteConfigClick(object sender, EventArgs e)
        {
            // Starting from the work configuration keeps the bytes outside the four edited fields.
            // On success, WriteParams also copies the result into work_copy.
            Temp->config = Work->config;
            Temp->config.address = (byte)nudAddress.Value;
            // The inverse of FillConfig: index 4 is sent as rate code 5.
            Temp->config.rate = (byte)(cbRate.SelectedIndex + 1);
            // Only index 1 means Periodic; any other index, including -1, writes OnRequest.
            Temp->config.mode = Module1.SendModeToByte(cbMode.SelectedIndex == 1 ? DataSendMode.Periodic : DataSendMode.OnRequest);
            Temp->config.interval = (byte)nudInterval.Value;
            Send(TSensorCommand.tscWriteParams);
        }

        void OnSetIntervalClick(object sender, EventArgs e)
        {
            // Only the interval changes here, and SetAutoSendInterval sends just that one byte.
            Temp->config.interval = (byte)nudInterval.Value;
            Send(TSensorCommand.tscSetAutoSendInterval);
        }

        void OnReadSpecInfoClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscReadSpecInfo);
        }

        void OnWriteSpecInfoClick(object sender, EventArgs e)
        {
            // Writes the text into Temp's record as is, and all 64 bytes are sent.
            Module1.StringToCp1251(tbSpecInfo.Text, Temp->specinfo.text, 64);
            Send(TSensorCommand.tscWriteSpecInfo);
        }

        void OnReadTemperatureClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscReadMeasure);
        }

        void OnReadMPageClick(object sender, EventArgs e)
        {
            Send(TSensorCommand.tscCurTPageIO);
        }

        void OnUploadClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The path is stored on the dispatcher before the upload command is queued.
                dispatcher.firmware_path = dialog.FileName;
            }
            Send(TSensorCommand.tscUploadFirmware);
        }
    }
}
