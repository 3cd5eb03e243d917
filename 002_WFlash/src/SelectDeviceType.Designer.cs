namespace WFlash
{
	partial class SelectDeviceType
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
            "BPT0099",
            "Bias Flow"}, -1);
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
            "BPT0300",
            "FinePointe RC Controller"}, -1);
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new string[] {
            "BPT0400",
            "FinePointe NAM Version 1"}, -1);
			System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(new string[] {
            "BPT4040",
            "Gas Analyzer"}, -1);
			this.listViewPartNumber = new System.Windows.Forms.ListView();
			this.columnHeaderPartNumber = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderDescription = new System.Windows.Forms.ColumnHeader();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listViewPartNumber
			// 
			this.listViewPartNumber.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderPartNumber,
            this.columnHeaderDescription});
			this.listViewPartNumber.FullRowSelect = true;
			this.listViewPartNumber.HideSelection = false;
			this.listViewPartNumber.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2,
            listViewItem3,
            listViewItem4});
			this.listViewPartNumber.Location = new System.Drawing.Point(13, 13);
			this.listViewPartNumber.MultiSelect = false;
			this.listViewPartNumber.Name = "listViewPartNumber";
			this.listViewPartNumber.Size = new System.Drawing.Size(259, 142);
			this.listViewPartNumber.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.listViewPartNumber.TabIndex = 0;
			this.listViewPartNumber.UseCompatibleStateImageBehavior = false;
			this.listViewPartNumber.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderPartNumber
			// 
			this.columnHeaderPartNumber.Text = "Part Number";
			this.columnHeaderPartNumber.Width = 100;
			// 
			// columnHeaderDescription
			// 
			this.columnHeaderDescription.Text = "Description";
			this.columnHeaderDescription.Width = 150;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(116, 161);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(197, 161);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// SelectDeviceType
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(284, 196);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.listViewPartNumber);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectDeviceType";
			this.ShowInTaskbar = false;
			this.Text = "Select Melvilor Device Type";
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.ListView listViewPartNumber;
		private System.Windows.Forms.ColumnHeader columnHeaderPartNumber;
		private System.Windows.Forms.ColumnHeader columnHeaderDescription;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
	}
}
