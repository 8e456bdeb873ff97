// Stand-in for the Phoenix Guardian app, which is not in this repository: the smallest program
// that PayloadIdentityVerifier accepts, opening one window that says what it is.
using System.Drawing;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main() => Application.Run(new Form
    {
        Text = "Phoenix Guardian (stand-in)",
        ClientSize = new Size(420, 120),
        Controls = { new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Text = "This is the stand-in for Phoenix Guardian, installed by this Setup.\nThe app itself is not in this repository." } },
    });
}
