/*
 * An empty Windows Forms window; its constructor adds no controls or handlers.
 */
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class LiveDbForm : Form
    {
        public LiveDbForm()
        {
        }
    }
}
