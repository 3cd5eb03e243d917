namespace WFlash
{
    partial class FlashForm
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.listViewDevice = new System.Windows.Forms.ListView();
            this.columnHeaderSerialNumber = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderType = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderDate = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.listBoxVersion = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonFlash = new System.Windows.Forms.Button();
            this.flashWorker = new System.ComponentModel.BackgroundWorker();
            this.listBoxProgress = new System.Windows.Forms.ListBox();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.buttonExit = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonSerialNumber = new System.Windows.Forms.Button();
            this.labelVersion = new System.Windows.Forms.Label();
            this.serialNumberWorker = new System.ComponentModel.BackgroundWorker();
            this.columnHeaderRev = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listViewDevice
            // 
            this.listViewDevice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewDevice.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderSerialNumber,
            this.columnHeaderType,
            this.columnHeaderRev,
            this.columnHeaderVersion,
            this.columnHeaderDate});
            this.listViewDevice.FullRowSelect = true;
            this.listViewDevice.HideSelection = false;
            this.listViewDevice.Location = new System.Drawing.Point(12, 71);
            this.listViewDevice.MultiSelect = false;
            this.listViewDevice.Name = "listViewDevice";
            this.listViewDevice.Size = new System.Drawing.Size(475, 134);
            this.listViewDevice.TabIndex = 0;
            this.listViewDevice.UseCompatibleStateImageBehavior = false;
            this.listViewDevice.View = System.Windows.Forms.View.Details;
            this.listViewDevice.SelectedIndexChanged += new System.EventHandler(this.listViewDevice_SelectedIndexChanged);
            // 
            // columnHeaderSerialNumber
            // 
            this.columnHeaderSerialNumber.Text = "Serial Number";
            this.columnHeaderSerialNumber.Width = 100;
            // 
            // columnHeaderType
            // 
            this.columnHeaderType.Text = "Device Type";
            this.columnHeaderType.Width = 125;
            // 
            // columnHeaderVersion
            // 
            this.columnHeaderVersion.Text = "Firmware Version";
            this.columnHeaderVersion.Width = 100;
            // 
            // columnHeaderDate
            // 
            this.columnHeaderDate.Text = "Date";
            this.columnHeaderDate.Width = 90;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 55);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(117, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Select Device to Flash:";
            // 
            // listBoxVersion
            // 
            this.listBoxVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.listBoxVersion.FormattingEnabled = true;
            this.listBoxVersion.Location = new System.Drawing.Point(12, 234);
            this.listBoxVersion.Name = "listBoxVersion";
            this.listBoxVersion.Size = new System.Drawing.Size(229, 147);
            this.listBoxVersion.Sorted = true;
            this.listBoxVersion.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 218);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(123, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Select Firmware Version:";
            // 
            // buttonFlash
            // 
            this.buttonFlash.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonFlash.Location = new System.Drawing.Point(12, 391);
            this.buttonFlash.Name = "buttonFlash";
            this.buttonFlash.Size = new System.Drawing.Size(122, 23);
            this.buttonFlash.TabIndex = 4;
            this.buttonFlash.Text = "Flash Device";
            this.buttonFlash.UseVisualStyleBackColor = true;
            this.buttonFlash.Click += new System.EventHandler(this.buttonFlash_Click);
            // 
            // flashWorker
            // 
            this.flashWorker.WorkerReportsProgress = true;
            this.flashWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.flashWorker_DoWork);
            this.flashWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.flashWorker_ProgressChanged);
            this.flashWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.flashWorker_RunWorkerCompleted);
            // 
            // listBoxProgress
            // 
            this.listBoxProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxProgress.FormattingEnabled = true;
            this.listBoxProgress.Location = new System.Drawing.Point(247, 234);
            this.listBoxProgress.Name = "listBoxProgress";
            this.listBoxProgress.Size = new System.Drawing.Size(240, 147);
            this.listBoxProgress.TabIndex = 5;
            // 
            // buttonRefresh
            // 
            this.buttonRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonRefresh.Location = new System.Drawing.Point(365, 12);
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.Size = new System.Drawing.Size(122, 23);
            this.buttonRefresh.TabIndex = 6;
            this.buttonRefresh.Text = "Refresh";
            this.buttonRefresh.UseVisualStyleBackColor = true;
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // 
            // buttonExit
            // 
            this.buttonExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonExit.Location = new System.Drawing.Point(365, 391);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(122, 23);
            this.buttonExit.TabIndex = 7;
            this.buttonExit.Text = "Exit";
            this.buttonExit.UseVisualStyleBackColor = true;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(244, 218);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(93, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Flashing Progress:";
            // 
            // buttonSerialNumber
            // 
            this.buttonSerialNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSerialNumber.Location = new System.Drawing.Point(140, 391);
            this.buttonSerialNumber.Name = "buttonSerialNumber";
            this.buttonSerialNumber.Size = new System.Drawing.Size(219, 23);
            this.buttonSerialNumber.TabIndex = 5;
            this.buttonSerialNumber.Text = "Program Serial Number";
            this.buttonSerialNumber.UseVisualStyleBackColor = true;
            this.buttonSerialNumber.Visible = false;
            this.buttonSerialNumber.Click += new System.EventHandler(this.buttonSerialNumber_Click);
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.Location = new System.Drawing.Point(12, 18);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(46, 17);
            this.labelVersion.TabIndex = 9;
            this.labelVersion.Text = "label4";
            // 
            // serialNumberWorker
            // 
            this.serialNumberWorker.WorkerReportsProgress = true;
            this.serialNumberWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.serialNumberWorker_DoWork);
            this.serialNumberWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.serialNumberWorker_RunWorkerCompleted);
            // 
            // columnHeaderRev
            // 
            this.columnHeaderRev.Text = "Rev";
            // 
            // FlashForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(499, 424);
            this.ControlBox = false;
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.buttonSerialNumber);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.buttonExit);
            this.Controls.Add(this.buttonRefresh);
            this.Controls.Add(this.listBoxProgress);
            this.Controls.Add(this.buttonFlash);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.listBoxVersion);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listViewDevice);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FlashForm";
            this.Text = "Melvilor Flash";
            this.Load += new System.EventHandler(this.FlashForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listViewDevice;
        private System.Windows.Forms.ColumnHeader columnHeaderSerialNumber;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListBox listBoxVersion;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonFlash;
        private System.Windows.Forms.ColumnHeader columnHeaderType;
        private System.ComponentModel.BackgroundWorker flashWorker;
        private System.Windows.Forms.ListBox listBoxProgress;
        private System.Windows.Forms.Button buttonRefresh;
        private System.Windows.Forms.Button buttonExit;
        private System.Windows.Forms.ColumnHeader columnHeaderVersion;
        private System.Windows.Forms.ColumnHeader columnHeaderDate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button buttonSerialNumber;
        private System.Windows.Forms.Label labelVersion;
        private System.ComponentModel.BackgroundWorker serialNumberWorker;
        private System.Windows.Forms.ColumnHeader columnHeaderRev;
    }
}
