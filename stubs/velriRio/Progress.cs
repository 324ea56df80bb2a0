/*
 * Stand-in for velriRio.Progress, the product's COM helper whose Prompt shows a small modal text
 * prompt. Here it is a plain Windows Forms dialog: a message label, a text box and OK/Cancel.
 */
using System.Windows.Forms;

namespace velriRio
{
    public class Progress
    {
        /// <summary>
        /// Asks for one line of text under the given window title and message, starting with
        /// defaultValue. Returns the entered text on OK and an empty string on Cancel or close,
        /// which callers treat as no answer.
        /// </summary>
        public string Prompt(string title, string message, string defaultValue)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(400, 110);
                Label label = new Label { Text = message, Left = 10, Top = 10, Width = 380, Height = 20 };
                TextBox box = new TextBox { Text = defaultValue, Left = 10, Top = 35, Width = 380 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 230, Top = 72, Width = 75 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 315, Top = 72, Width = 75 };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? box.Text : string.Empty;
            }
        }
    }
}
