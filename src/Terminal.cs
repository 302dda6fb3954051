using System;
using System.Drawing;
using System.Windows.Forms;

namespace _RRC_Manager
{
    /// <summary>
    /// A terminal to the RRC: each line sent goes to the device's terminal block, and the
    /// device's reply is added to the output.
    /// </summary>
    public class Terminal : Form
    {
        private HIDfunctions HIDfunc;
        private TextBox textBoxOutput = new TextBox();
        private TextBox textBoxInput = new TextBox();
        private Button buttonSend = new Button();

        public Terminal()
        {
            this.textBoxOutput.Font = new Font(FontFamily.GenericMonospace, 9f);
            this.textBoxOutput.Location = new Point(6, 6);
            this.textBoxOutput.Multiline = true;
            this.textBoxOutput.Name = "textBoxOutput";
            this.textBoxOutput.ReadOnly = true;
            this.textBoxOutput.ScrollBars = ScrollBars.Vertical;
            this.textBoxOutput.Size = new Size(480, 260);
            this.textBoxInput.Location = new Point(6, 274);
            this.textBoxInput.Name = "textBoxInput";
            this.textBoxInput.Size = new Size(399, 20);
            this.buttonSend.Location = new Point(411, 272);
            this.buttonSend.Name = "buttonSend";
            this.buttonSend.Text = "Send";
            this.buttonSend.Click += new EventHandler(this.buttonSend_Click);
            this.AcceptButton = this.buttonSend;
            this.ClientSize = new Size(492, 302);
            this.Controls.AddRange(new Control[] { this.textBoxOutput, this.textBoxInput, this.buttonSend });
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "RRC Terminal";
        }

        /// <summary>
        /// InputEnabled says whether lines can be sent; hid is the connection to send them on.
        /// </summary>
        public void initTerminal(bool InputEnabled, HIDfunctions hid)
        {
            this.HIDfunc = hid;
            this.textBoxInput.Enabled = InputEnabled;
            this.buttonSend.Enabled = InputEnabled;
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            string command = textBoxInput.Text;
            if (command.Length == 0)
            {
                return;
            }

            string reply = string.Empty;
            bool sent = HIDfunc.sendTerminalCommand(command, ref reply);
            textBoxOutput.AppendText("> " + command + Environment.NewLine
                + (sent ? reply : "Failed: " + reply) + Environment.NewLine);
            textBoxInput.Clear();
            textBoxInput.Focus();
        }
    }
}
