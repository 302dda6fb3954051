using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace _RRC_Manager
{
    /// <summary>
    /// Editor for setups of version 1.x. The layout of the setup data is known no further than its
    /// bytes, so they are edited as hex text. OK puts the edited bytes into the SetupInfo.
    /// </summary>
    public class SetupForm1 : Form
    {
        private readonly SetupInfo si;
        private TextBox textBoxSetup = new TextBox();
        private Label labelError = new Label();
        private Button buttonOK = new Button();
        private Button buttonCancel = new Button();

        public SetupForm1(ref SetupInfo si)
        {
            this.si = si;

            this.textBoxSetup.Font = new Font(FontFamily.GenericMonospace, 9f);
            this.textBoxSetup.Location = new Point(6, 6);
            this.textBoxSetup.Multiline = true;
            this.textBoxSetup.Name = "textBoxSetup";
            this.textBoxSetup.ScrollBars = ScrollBars.Vertical;
            this.textBoxSetup.Size = new Size(420, 200);
            this.textBoxSetup.Text = ToHex(si.setupData);
            this.labelError.AutoSize = true;
            this.labelError.ForeColor = Color.Red;
            this.labelError.Location = new Point(6, 214);
            this.labelError.Name = "labelError";
            this.buttonOK.Location = new Point(270, 240);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(351, 240);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Text = "Cancel";
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(432, 270);
            this.Controls.AddRange(new Control[] { this.textBoxSetup, this.labelError, this.buttonOK, this.buttonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Setup, SW version " + si.SWversion[2] + "." + si.SWversion[3];
        }

        private static string ToHex(byte[] data)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                text.Append(data[i].ToString("X2"));
                text.Append((i % 16 == 15) ? Environment.NewLine : " ");
            }
            return text.ToString().TrimEnd();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            string[] tokens = textBoxSetup.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != si.setupData.Length)
            {
                labelError.Text = "The setup must have " + si.setupData.Length + " bytes, not " + tokens.Length + "!";
                return;
            }

            byte[] data = new byte[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Length > 2 || !byte.TryParse(tokens[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                {
                    labelError.Text = "\"" + tokens[i] + "\" is not a hex byte!";
                    return;
                }
            }

            si.setupData = data;
            this.DialogResult = DialogResult.OK;
        }
    }
}
