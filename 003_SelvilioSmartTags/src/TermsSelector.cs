/*
 * Dialog shown by Action.InvokeVerb when a smart tag stands for several rows (DUPLICATES). It
 * shows the tagged text and lists the rows in the order they were added; OK is enabled only while
 * a row is selected, and SelectedTermIndex gives that row's position in the list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selvilio.SmartTags
{
	public class TermsSelector : Form
	{
		private Label m_lblTerm = new Label();
		private ListView m_lvTerms = new ListView();
		private Button m_btnOK = new Button();
		private Button m_btnCancel = new Button();

		public TermsSelector()
		{
			Text = "Select the record";
			ClientSize = new Size(360, 240);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			MaximizeBox = false;

			m_lblTerm.SetBounds(10, 10, 340, 20);

			m_lvTerms.SetBounds(10, 35, 340, 160);
			m_lvTerms.View = View.Details;
			m_lvTerms.FullRowSelect = true;
			m_lvTerms.MultiSelect = false;
			m_lvTerms.HideSelection = false;
			m_lvTerms.Columns.Add("ID", 160);
			m_lvTerms.Columns.Add("Type", 160);
			m_lvTerms.SelectedIndexChanged += new EventHandler(OnSelectionChanged);

			m_btnOK.Text = "OK";
			m_btnOK.SetBounds(190, 205, 75, 25);
			m_btnOK.DialogResult = DialogResult.OK;
			m_btnOK.Enabled = false;

			m_btnCancel.Text = "Cancel";
			m_btnCancel.SetBounds(275, 205, 75, 25);
			m_btnCancel.DialogResult = DialogResult.Cancel;

			AcceptButton = m_btnOK;
			CancelButton = m_btnCancel;
			Controls.AddRange(new Control[] { m_lblTerm, m_lvTerms, m_btnOK, m_btnCancel });
		}

		// -1 while no row is selected
		public int SelectedTermIndex
		{
			get { return m_lvTerms.SelectedIndices.Count == 0 ? -1 : m_lvTerms.SelectedIndices[0]; }
		}

		public void SetTerm(string sTerm)
		{
			m_lblTerm.Text = sTerm;
		}

		public void AddTermData(string sID, string sType)
		{
			m_lvTerms.Items.Add(new ListViewItem(new string[] { sID, sType }));
		}

		private void OnSelectionChanged(object sender, EventArgs e)
		{
			m_btnOK.Enabled = SelectedTermIndex != -1;
		}
	}
}
