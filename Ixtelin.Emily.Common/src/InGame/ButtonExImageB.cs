using System.Drawing;
using System.Windows.Forms;

namespace Ixtelin.InGame
{
    /// <summary>
    /// The flat dark button of the library's dialogs.
    /// </summary>
    public class ButtonExImageB : Button
    {
        public ButtonExImageB()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(68, 214, 44);
            BackColor = Color.FromArgb(30, 30, 30);
            Size = new Size(90, 28);
        }
    }
}
