using System.Windows.Forms;

namespace RunWatch
{
    public class WebLoginForm : Form
    {
        public string UID;
        public string Token;
    }
}
