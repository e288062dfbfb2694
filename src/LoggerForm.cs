using System.Windows.Forms;

namespace RunWatch
{
    public class LoggerForm : Form
    {
    }
}
