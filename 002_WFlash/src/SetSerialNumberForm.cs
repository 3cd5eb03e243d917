using System;
using System.Windows.Forms;

namespace WFlash
{
	public partial class SetSerialNumberForm : Form
	{
		string serialNumber;

		public SetSerialNumberForm()
		{
			InitializeComponent();
		}

		public string SerialNumber { get { return serialNumber; } }

		/// <summary>
		/// Ignores OK with nothing entered, leaving the dialog open and SerialNumber unset.
		/// </summary>
		private void buttonOK_Click(object sender, EventArgs e)
		{
			if (textBoxSerialNumber.Text.Trim().Length == 0)
				return;
			serialNumber = textBoxSerialNumber.Text.Trim();
			DialogResult = DialogResult.OK;
		}
	}
}
