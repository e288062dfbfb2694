using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    /// <summary>
    /// Base of the program's image dialogs: DlgBgImg is the picture the dialog is drawn on.
    /// </summary>
    public class BaseForm : Form
    {
        public Image DlgBgImg
        {
            get
            {
                return BackgroundImage;
            }
            set
            {
                BackgroundImage = value;
            }
        }
    }
}
