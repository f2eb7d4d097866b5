using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// The service's connections, one line each, as SHOW CONNECTIONS lists them.
    /// </summary>
    public partial class ConnectionsForm : Form
    {
        public ConnectionsForm()
        {
            InitializeComponent();
        }
    }
}
