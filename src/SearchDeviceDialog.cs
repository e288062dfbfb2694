using System.Windows.Forms;

namespace RunWatch
{
    public class SearchDeviceDialog : Form
    {
    }
}
