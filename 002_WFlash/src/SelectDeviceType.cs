/*
 * Modal dialog for choosing a part number. OK stores the text of the single selected row in
 * PartNumber and closes the dialog with OK; with no selection, OK does nothing.
 */
using System;
using System.Windows.Forms;

namespace WFlash
{
	public partial class SelectDeviceType : Form
	{
		string partNumber;

		public SelectDeviceType()
		{
			InitializeComponent();
		}

		public string PartNumber { get { return partNumber; } }

		private void buttonOK_Click(object sender, EventArgs e)
		{
			if (listViewPartNumber.SelectedIndices.Count != 1)
				return;
			partNumber = listViewPartNumber.SelectedItems[0].Text;
			DialogResult = DialogResult.OK;
		}
	}
}
