/*
 * Stand-in for velriRio.MappingForm, the product's COM dialog that maps saved (old) names onto
 * new schema names. Here it is a Windows Forms dialog: one row per item with the item's name on
 * the left and a combo box of the options (plus an empty "no mapping" entry) on the right.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace velriRio
{
    public class MappingForm
    {
        public string Caption { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string LeftColumnCaption { get; set; } = string.Empty;
        public string RightColumnCaption { get; set; } = string.Empty;
        private readonly List<string> items = new List<string>();
        private readonly List<string> options = new List<string>();
        /// <summary>The option picked for each item, filled when Execute ends with OK.</summary>
        private readonly Dictionary<string, string> picks = new Dictionary<string, string>();

        /// <summary>Adds a row to map (left column).</summary>
        public void AddItem(string item)
        {
            items.Add(item);
        }

        /// <summary>Adds a choice offered in every row's combo box (right column).</summary>
        public void AddOption(string option)
        {
            options.Add(option);
        }

        /// <summary>
        /// Shows the dialog modally and returns true on OK, when the picks are kept for GetItem;
        /// Cancel or close returns false and keeps nothing.
        /// </summary>
        public bool Execute()
        {
            picks.Clear();
            using (Form form = new Form())
            {
                form.Text = Caption;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new Size(460, 360);
                Label title = new Label { Text = Title, Dock = DockStyle.Top, Height = 40, Padding = new Padding(6) };
                TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(6) };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                grid.Controls.Add(new Label { Text = LeftColumnCaption, Font = new Font(form.Font, FontStyle.Bold), AutoSize = true }, 0, 0);
                grid.Controls.Add(new Label { Text = RightColumnCaption, Font = new Font(form.Font, FontStyle.Bold), AutoSize = true }, 1, 0);
                List<ComboBox> boxes = new List<ComboBox>();
                for (int i = 0; i < items.Count; i++)
                {
                    ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                    box.Items.Add(string.Empty);
                    foreach (string option in options)
                        box.Items.Add(option);
                    box.SelectedIndex = 0;
                    grid.Controls.Add(new Label { Text = items[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i + 1);
                    grid.Controls.Add(box, 1, i + 1);
                    boxes.Add(box);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                form.Controls.AddRange(new Control[] { grid, buttons, title });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK)
                    return false;
                for (int i = 0; i < items.Count; i++)
                    picks[items[i]] = (string)boxes[i].SelectedItem;
                return true;
            }
        }

        /// <summary>
        /// Returns the option picked for item in the last Execute, or an empty string when none
        /// was picked.
        /// </summary>
        public string GetItem(string item)
        {
            string pick;
            return picks.TryGetValue(item, out pick) ? pick : string.Empty;
        }
    }
}
