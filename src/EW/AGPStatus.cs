/*
 * The status window (AGPVars.STATUS): a non-modal form with a caption, a status line, a running
 * progress bar, a message log and a Cancel button that sets the cancelled flag. It also asks
 * modal multiple-choice questions and runs shell commands for the generator.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EW
{
    public class AGPStatus : Form
    {
        private readonly Label m_Label = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar m_Bar = new ProgressBar { Dock = DockStyle.Top, Height = 16, Style = ProgressBarStyle.Marquee };
        private readonly TextBox m_Log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button m_Cancel = new Button { Dock = DockStyle.Bottom, Text = "Cancel" };
        private bool m_Cancelled = false;

        public AGPStatus()
        {
            Text = AGPVars.ProductDispName;
            Size = new Size(480, 240);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Controls.Add(m_Log);
            Controls.Add(m_Bar);
            Controls.Add(m_Label);
            Controls.Add(m_Cancel);
            m_Cancel.Click += (s, e) => m_Cancelled = true;
            // Closing the window cancels and hides it, so the shared instance stays usable.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    m_Cancelled = true;
                    Hide();
                }
            };
        }

        /// <summary>Shows the window (non-modal) with a caption and clears the cancelled flag. The owner handle is not used.</summary>
        public void ShowStatus2(int hWnd, string sCaption)
        {
            Text = sCaption;
            m_Label.Text = string.Empty;
            m_Cancelled = false;
            if (!Visible) Show();
            Application.DoEvents();
        }

        /// <summary>Sets the status line.</summary>
        public void DispStatus(string sMsg)
        {
            m_Label.Text = sMsg;
            Application.DoEvents();
        }

        /// <summary>Appends text to the message log, with ANSI colour codes removed.</summary>
        public void SendMessage(string sMsg, bool bError = false)
        {
            m_Log.AppendText(Regex.Replace(sMsg ?? string.Empty, @"\x1b\[[0-9;]*m", string.Empty));
            Application.DoEvents();
        }

        public void CloseStatus()
        {
            if (Visible) Hide();
            Application.DoEvents();
        }

        public void BringStatusToFront()
        {
            if (!Visible) return;
            BringToFront();
            Activate();
        }

        /// <summary>True after Cancel was pressed or the window was closed, until the next ShowStatus2.</summary>
        public bool StatusIsCancelled()
        {
            Application.DoEvents();
            return m_Cancelled;
        }

        /// <summary>
        /// Asks a question with the comma-separated buttons (e.g. "Yes,No") and returns the
        /// 0-based index of the one chosen, or -1 when the dialog is closed without a choice.
        /// </summary>
        public int ShowStatus3(string sTitle, string sMessage, string sButtons)
        {
            int result = -1;
            using (var dlg = new Form { Text = sTitle, Size = new Size(460, 200), StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
                string[] arr = sButtons.Split(',');
                for (int i = arr.Length - 1; i >= 0; i--)
                {
                    int idx = i;
                    var b = new Button { Text = arr[i].Trim(), AutoSize = true };
                    b.Click += (s, e) => { result = idx; dlg.Close(); };
                    panel.Controls.Add(b);
                }
                dlg.Controls.Add(new Label { Text = sMessage, Dock = DockStyle.Fill, Padding = new Padding(8) });
                dlg.Controls.Add(panel);
                if (Visible) dlg.ShowDialog(this); else dlg.ShowDialog();
            }
            return result;
        }

        /// <summary>A new GUID in upper case, without braces.</summary>
        public string GetGUID()
        {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }

        /// <summary>Runs a command line in the folder and returns its standard output ("" on failure).</summary>
        public string ExecuteCommand(string sCommand, string sFolder)
        {
            try
            {
                using (Process p = StartShell(sCommand, sFolder))
                {
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs a command line in the folder until it ends, sending each output line to the log;
        /// error output follows as an error message. A failure to start is logged the same way.
        /// </summary>
        public void ExecuteSend(string sCommand, string sFolder)
        {
            try
            {
                var err = new StringBuilder();
                using (Process p = StartShell(sCommand, sFolder))
                {
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.Append(e.Data + "\r\n"); };
                    p.BeginErrorReadLine();
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                        SendMessage(line + "\r\n");
                    p.WaitForExit();
                }
                if (err.Length > 0) SendMessage(err.ToString(), true);
            }
            catch (Exception ex)
            {
                SendMessage("Run " + sCommand + " failed: " + ex.Message + "\r\n", true);
            }
        }

        /// <summary>
        /// Starts the command in the folder: through cmd /c on Windows; elsewhere /bin/sh reads it
        /// from standard input (no argument quoting), with the folder's backslashes made slashes.
        /// </summary>
        private static Process StartShell(string sCommand, string sFolder)
        {
            bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var psi = win ? new ProcessStartInfo("cmd.exe", "/c " + sCommand) : new ProcessStartInfo("/bin/sh");
            psi.WorkingDirectory = win ? sFolder : (sFolder ?? string.Empty).Replace('\\', '/');
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = !win;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            Process p = Process.Start(psi);
            if (!win)
            {
                p.StandardInput.WriteLine(sCommand);
                p.StandardInput.Close();
            }
            return p;
        }
    }
}
