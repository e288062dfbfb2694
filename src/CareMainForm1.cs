using System.Windows.Forms;

namespace RunWatch
{
    public class CareMainForm1 : Form
    {
    }
}
