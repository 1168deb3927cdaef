// Asks for the name under which the material in the material tree is saved as a favourite.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>
    /// Modal name prompt: OK saves the material under the typed name through
    /// MaterialManager.SaveToFavourites, and Cancel closes with DialogResult.Cancel.
    /// </summary>
    public class SaveFavouriteForm : Form
    {
        private TextBox m_NameTextBox;

        public SaveFavouriteForm(string materialName)
        {
            Text = "Save as Favourite";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 80);

            Label label = new Label();
            label.Text = "Name:";
            label.AutoSize = true;
            label.Location = new Point(10, 14);
            m_NameTextBox = new TextBox();
            m_NameTextBox.Location = new Point(60, 10);
            m_NameTextBox.Size = new Size(230, 20);
            // Starts with the name passed in, so accepting it unchanged saves under that name.
            m_NameTextBox.Text = materialName;

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Location = new Point(134, 46);
            okButton.Size = new Size(75, 24);
            okButton.Click += new EventHandler(okButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(215, 46);
            cancelButton.Size = new Size(75, 24);
            // Setting DialogResult on the button closes the dialog on click, without a handler,
            // when the form is shown with ShowDialog.
            cancelButton.DialogResult = DialogResult.Cancel;

            Controls.Add(label);
            Controls.Add(m_NameTextBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter clicks OK and Esc clicks Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                MaterialManager.SaveToFavourites(m_NameTextBox.Text);
                // Set only after the save returns; if the save throws, the error is shown and the
                // dialog stays open for another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                UiManager.DisplayException("SaveFavouriteForm.okButton_Click", ex);
            }
        }
    }
}
