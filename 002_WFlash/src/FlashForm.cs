/*
 * Lists connected devices that expose a boot loader, loads the firmware image files found beside
 * the executable, and writes a chosen image to a chosen device. On load, every image that parses
 * goes into the shared files list, and its information and record ranges are logged to a text
 * file. Selecting a device filters that list down to compatible images, which are shown in the
 * version list. Flashing and serial-number writing each run on their own BackgroundWorker:
 * controls are disabled before the start and re-enabled in the completed handler, which then
 * reloads the device list. Worker progress text and device-read errors both go to the progress
 * list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Melvilor.Station.Driver;

namespace WFlash
{
    public partial class FlashForm : Form
    {
        /// <summary>
        /// Set only in the constructor, when the user's domain name matches a fixed value ignoring
        /// case. It decides whether the serial-number button may be shown.
        /// </summary>
        private bool _inHouse = false;
        /// <summary>
        /// Filled once in FlashForm_Load with one entry per image that parses.
        /// listViewDevice_SelectedIndexChanged scans it to offer compatible versions.
        /// </summary>
        private List<FlashFile> files = new List<FlashFile>();

        public FlashForm()
        {
            InitializeComponent();

            if (Environment.UserDomainName.Equals("ADMN", StringComparison.InvariantCultureIgnoreCase))
            {
                _inHouse = true;
            }
        }

        private void FlashForm_Load(object sender, EventArgs e)
        {
            labelVersion.Text = string.Format("Version: {0}", Application.ProductVersion);

            // Unhandled exceptions on the UI thread are shown as a message box rather than ending
            // the program.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            listBoxProgress.Items.Clear();
            LoadDeviceList();

            // File.CreateText overwrites the log left by any earlier run.
            using (StreamWriter log = File.CreateText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FirmwareFiles.txt")))
            {
                // Images are looked for beside Application.ExecutablePath, where the log is written.
                string[] names = Directory.GetFileSystemEntries(Path.GetDirectoryName(Application.ExecutablePath), "*.S19");
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        // The image is added to files before its information is read, so it stays
                        // in the list even if a later step in this block throws. Any error is
                        // shown in a message box and the loop goes on to the next name.
                        FlashFile ff = new FlashFile(names[i]);
                        files.Add(ff);

                        // Each image is probed for hardware information at two fixed addresses,
                        // one per processor family. A non-null HCS12 result decides the log tag;
                        // otherwise the HCS12X result is used.
                        HardwareInformation hcs12 = ff.GetHardwareInformation(MCU.HCS12, 0xEE00);
                        HardwareInformation hcs12x = ff.GetHardwareInformation(MCU.HCS12X, 0xFFAE00);
                        if (hcs12 != null)
                        {
                            log.WriteLine("{0} - {1} :EE00    {2}, {3}, {4}", names[i], ff.GetFirmwareInformation(MCU.HCS12, 0xEE00).Version, hcs12.ProductId, hcs12.Version, hcs12.PartNumber);
                        }
                        else
                        {
                            log.WriteLine("{0} - {1} :FFAE00  {2}, {3}, {4}", names[i], ff.GetFirmwareInformation(MCU.HCS12X, 0xFFAE00).Version, hcs12x.ProductId, hcs12x.Version, hcs12x.PartNumber);
                        }

                        foreach (SRecord r in ff.FetchData())
                        {
                            // Each record is logged as start and last address in six hex digits,
                            // then its length in four. For example, a record at 0x4000 with 0x100
                            // bytes and NextAddress 0x4100 logs "004000-0040ff: 0100".
                            log.WriteLine("{0}-{2}: {1}", r.Address.ToString("x6"), r.Data.Length.ToString("x4"), (r.NextAddress - 1).ToString("x6"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Error while reading {0}.\n{1}", names[i], ex.Message), "Error Reading Firmware File");
                    }
                }
            }
        }

        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(string.Format("Error: {0}", e.Exception.Message), "Error");
        }

        /// <summary>
        /// Returns "No version" for a null version; otherwise returns the version's own ToString.
        /// </summary>
        private string FormatVersion(Version item)
        {
            if (item == null)
            {
                return "No version";
            }

            return item.ToString();
        }

        /// <summary>
        /// Clearing a non-empty selection first raises SelectedIndexChanged, which empties the
        /// version list before the rows go.
        /// </summary>
        private void LoadDeviceList()
        {
            listViewDevice.SelectedItems.Clear();
            listViewDevice.Items.Clear();

            WindowsDevice.GetRegisteredDevices();
            WindowsDevice[] devices = WindowsDevice.GetConnectedDevices();

            foreach (WindowsDevice item in devices)
            {
                // Devices whose ProductId is "0001" are not listed.
                if (item.ProductId != "0001")
                {
                    try
                    {
                        using (BootLoaderInterface boot = item.CreateBootLoaderInterface())
                        {
                            // The serial number fills the first column, and the WindowsDevice goes
                            // in Tag for the button and selection handlers. The subitems then fill
                            // the type, Rev, version and date columns in that order.
                            ListViewItem lvi = listViewDevice.Items.Add(boot.ReadSerialNumber());

                            FirmwareInformation fi = boot.GetFirmwareInformation();
                            HardwareInformation hi = boot.GetHardwareInformation();

                            lvi.Tag = item;
                            lvi.SubItems.Add(boot.DeviceType.Description);
                            lvi.SubItems.Add(hi.Version.ToString());

                            // Without firmware information, the row gets "None" under the version
                            // and leaves the date column empty.
                            if (fi != null)
                            {
                                lvi.SubItems.Add(FormatVersion(fi.Version));
                                lvi.SubItems.Add(fi.FlashDate.ToShortDateString());
                            }
                            else
                            {
                                lvi.SubItems.Add("None");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one device is written to the progress list by calling the
                        // progress handler directly, and the loop goes on. Any row already added
                        // for that device stays, with only the columns filled before the error.
                        flashWorker_ProgressChanged(this, new ProgressChangedEventArgs(0, string.Format("Error reading device '{0}'.  {1}", item.InstanceId, ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// If the selected device is a BootstrapDriver of unknown type, this button asks for a
        /// device type. Otherwise it starts flashing the selected version.
        /// </summary>
        private void buttonFlash_Click(object sender, EventArgs e)
        {
            if (listViewDevice.SelectedItems.Count == 0)
            {
                return;
            }

            WindowsDevice device = listViewDevice.SelectedItems[0].Tag as WindowsDevice;
            if (device == null)
            {
                return;
            }

            // If the device is a bootstrap driver device and the type is not known
            // prompt user for device type and return.
            bool showDeviceSelection = false;
            BootstrapDriver boot = device as BootstrapDriver;

            if (boot != null)
            {
                showDeviceSelection = !boot.IsTypeKnown;
            }

            if (showDeviceSelection)
            {
                SelectDeviceType dialog = new SelectDeviceType();
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // After a part number is set, the selection handler runs again, so the button
                    // text and version list are rebuilt for the device.
                    boot.UserDefinedHardwarePartNumber = dialog.PartNumber;
                    listViewDevice_SelectedIndexChanged(this, new EventArgs());
                }
            }
            else
            {
                // Nothing happens when no firmware version is selected.
                FlashFilename ffn = listBoxVersion.SelectedItem as FlashFilename;
                if (ffn == null)
                {
                    return;
                }

                WorkerArguments arg = new WorkerArguments();
                arg.device = device;
                arg.File = ffn.File;

                // The device list, Refresh, Exit and Serial Number are disabled as well as Flash,
                // so the list and form stay as they are while the worker uses the device.
                listBoxProgress.Items.Clear();
                listBoxProgress.Visible = true;
                buttonFlash.Enabled = false;
                buttonRefresh.Enabled = false;
                buttonExit.Enabled = false;
                listViewDevice.Enabled = false;
                buttonSerialNumber.Enabled = false;

                // flashWorker_RunWorkerCompleted re-enables every control disabled above.
                flashWorker.RunWorkerAsync(arg);
            }
        }

        /// <summary>
        /// Passed through RunWorkerAsync to carry the image to write and the target device to the
        /// worker thread.
        /// </summary>
        private struct WorkerArguments
        {
            public FlashFile File;
            public WindowsDevice device;
        }

        /// <summary>
        /// Runs off the UI thread, so it reports only through ReportProgress. The steps are: check
        /// compatibility, save the firmware information, extract the vectors, cut the image into
        /// blocks, then Begin, write the blocks, write the vectors, and End. Returns for an
        /// incompatible image or missing vectors happen before Begin. The using block disposes the
        /// interface on every path.
        /// </summary>
        private void flashWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            WorkerArguments arg = (WorkerArguments)e.Argument;

            using (BootLoaderInterface boot = arg.device.CreateBootLoaderInterface())
            {
                try
                {
                    flashWorker.ReportProgress(0, "Reading firmware file.");
                    FlashFile file = arg.File;

                    if (!file.IsCompatible(boot.Processor, boot.FirmwareInformationAddress, boot.GetHardwareInformation()))
                    {
                        flashWorker.ReportProgress(100, "The selected Firmware is not compatible with the selected device.");
                        return;
                    }

                    // Keep a copy of the firmware information before flashing.
                    byte[] firmwareInformation = file.GetFirmwareInformationData(boot.Processor, boot.FirmwareInformationAddress);

                    flashWorker.ReportProgress(10, "Processing firmware file...");
                    SRecord vectors = file.ExtractVectors(boot.Processor, boot.FirmwareInformationAddress);
                    if (vectors == null)
                    {
                        flashWorker.ReportProgress(10, "Firmware file has no vector table.");
                        return;
                    }

                    // Create a list of blocks to write, using the size of the transfer buffer as 
                    // the maximum size block.
                    List<SRecord> blocks = new List<SRecord>();
                    // Each flash block is walked as address ranges, and the image data inside each
                    // range becomes records of at most TransferSize bytes.
                    foreach (BootLoaderInterface.Block block in boot.Flash)
                    {
                        foreach (BootLoaderInterface.Range range in block.EnumerateHCS12AddressRanges())
                        {
                            blocks.AddRange(file.ExtractRecords(range.StartAddress, range.EndAddress, boot.TransferSize));
                        }
                    }

                    flashWorker.ReportProgress(10, "Beginning flash procedure...");
                    boot.Begin();
                    int nextProgress = 10;
                    flashWorker.ReportProgress(20, "Writing flash...");
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        SRecord item = blocks[i];

                        // Empty records are not written but still count toward progress.
                        if (item.Data.Length > 0)
                        {
                            boot.Write(item.Address, item.Data);
                        }

                        // percent is the share of blocks done before this one. It is reported each
                        // time it passes the next 10% step and mapped into the 20 to 100 range of
                        // the bar. With 50 blocks, i=5 gives percent 10, which is reported as 28
                        // with "10% complete ...", and nextProgress becomes 20.
                        int percent = (i * 100) / blocks.Count;
                        if (percent >= nextProgress)
                        {
                            flashWorker.ReportProgress((int)(percent * 0.8 + 20), string.Format("{0}% complete ...", percent));
                            nextProgress += 10;
                        }
                    }

                    if (vectors != null)
                    {
                        boot.WriteVectors(vectors.Address, vectors.Data);
                    }

                    flashWorker.ReportProgress(95, "Committing flash...");
                    // End receives the firmware information bytes taken from the image before any
                    // writing.
                    boot.End(firmwareInformation);

                    flashWorker.ReportProgress(96, "Waiting for restart...");
                    // A fixed three-second pause follows End before completion is reported.
                    System.Threading.Thread.Sleep(3000);
                    flashWorker.ReportProgress(98, "Complete...");
                }
                catch (Exception ex)
                {
                    // The exception is logged and its message shown in the progress list. The
                    // worker then completes without an error, so RunWorkerCompleted still
                    // re-enables the controls.
                    Logger.WriteReport(ex);
                    flashWorker.ReportProgress(99, ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds the message and selects the last entry, so the list scrolls to the newest line.
        /// LoadDeviceList also calls this directly on the UI thread.
        /// </summary>
        private void flashWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            listBoxProgress.Items.Add(e.UserState);
            listBoxProgress.SelectedIndex = listBoxProgress.Items.Count - 1;
        }

        /// <summary>
        /// Re-enables every control that buttonFlash_Click disabled, then reloads the list so the
        /// row shows the firmware now on the device.
        /// </summary>
        private void flashWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            buttonFlash.Enabled = true;
            buttonRefresh.Enabled = true;
            buttonExit.Enabled = true;
            listViewDevice.Enabled = true;
            buttonSerialNumber.Enabled = true;

            LoadDeviceList();
        }

        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            LoadDeviceList();
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// For a bootstrap device of unknown type, only the Flash button is relabelled and the
        /// serial-number button hidden. Otherwise a boot loader interface reads the hardware
        /// information. Each loaded image that IsCompatible with the processor, the firmware
        /// information address and that hardware information is then listed as its version plus
        /// file name, for example "1.2.0  (app.S19)". The list is sorted, so entries appear in text
        /// order.
        /// </summary>
        private void listViewDevice_SelectedIndexChanged(object sender, EventArgs e)
        {
            listBoxVersion.Items.Clear();

            if (listViewDevice.SelectedItems.Count == 0)
            {
                return;
            }

            WindowsDevice device = listViewDevice.SelectedItems[0].Tag as WindowsDevice;
            if (device == null)
            {
                return;
            }

            // If the device is a bootstrap driver device and the type is not known
            // prompt user for device type and return.
            bool showDeviceSelection = false;
            BootstrapDriver boot = device as BootstrapDriver;
            if (boot != null)
            {
                showDeviceSelection = !boot.IsTypeKnown;
            }

            if (showDeviceSelection)
            {
                buttonFlash.Text = "Select Device Type";
                buttonSerialNumber.Visible = false;
            }
            else
            {
                buttonFlash.Text = "Flash Device";

                using (BootLoaderInterface interFace = device.CreateBootLoaderInterface())
                {
                    HardwareInformation hi = interFace.GetHardwareInformation();
                    // The serial-number button shows only for in-house users, and only when the
                    // device reports it can write a serial number.
                    buttonSerialNumber.Visible = (_inHouse && interFace.CanWriteSerialNumber);

                    for (int i = 0; i < files.Count; i++)
                    {
                        if (files[i].IsCompatible(interFace.Processor, interFace.FirmwareInformationAddress, hi))
                        {
                            FirmwareInformation fi = files[i].GetFirmwareInformation(interFace.Processor, interFace.FirmwareInformationAddress);
                            listBoxVersion.Items.Add(new FlashFilename(files[i], FormatVersion(fi.Version) + "  (" + Path.GetFileName(files[i].Filename) + ")"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a serial number and, on OK, writes it on serialNumberWorker. The whole form
        /// stays disabled until serialNumberWorker_RunWorkerCompleted.
        /// </summary>
        private void buttonSerialNumber_Click(object sender, EventArgs e)
        {
            if (listViewDevice.SelectedItems.Count == 0)
            {
                return;
            }

            WindowsDevice device = listViewDevice.SelectedItems[0].Tag as WindowsDevice;
            if (device == null)
            {
                return;
            }

            using (SetSerialNumberForm dialog = new SetSerialNumberForm())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    listBoxProgress.Items.Clear();
                    serialNumberWorker.RunWorkerAsync(new object[2] { device, dialog.SerialNumber });
                    // Disabling after RunWorkerAsync is enough: the completed handler is posted to
                    // this UI thread and can't run until this handler returns.
                    this.Enabled = false;
                }
            }
        }

        /// <summary>
        /// The argument is the two-element array built in buttonSerialNumber_Click: the device,
        /// then the serial number string. Exceptions are not caught here; they reach the completed
        /// handler as e.Error.
        /// </summary>
        private void serialNumberWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] data = (object[])e.Argument;
            using (BootLoaderInterface boot = ((WindowsDevice)data[0]).CreateBootLoaderInterface())
            {
                string number = (string)data[1];
                boot.WriteSerialNumber(number);
            }
        }

        /// <summary>
        /// Shows any write error, re-enables the form, then refreshes the device list so the new
        /// serial number appears.
        /// </summary>
        private void serialNumberWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Write Error");
            }

            Enabled = true;
            buttonRefresh_Click(sender, e);
        }
    }
}
