/*
 * Builds a fixed-size About dialog in code that shows the product name and version from the
 * application's assembly information. Its one button returns DialogResult.OK and is both accept
 * and cancel button, so Enter and Escape both close it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorlaDex
{
    public class FAbout : Form
    {
        public FAbout()
        {
            Text = "About " + Application.ProductName;
            ClientSize = new Size(300, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = Application.ProductName + Environment.NewLine + "Version " + Application.ProductVersion, Bounds = new Rectangle(12, 12, 276, 50) });
            Button cmdClose = new Button { Text = "Close", DialogResult = DialogResult.OK, Bounds = new Rectangle(208, 72, 80, 28) };
            Controls.Add(cmdClose);
            AcceptButton = CancelButton = cmdClose;
        }
    }
}
