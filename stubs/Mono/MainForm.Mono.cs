/*
 * Mono stand-in for what Mono's Windows Forms lacks (Control.DeviceDpi): compiled only into the
 * Mono flavour of EltaNia.exe. The DPI comes from the screen.
 */
using System.Drawing;

namespace ObtaFen
{
    internal partial class MainForm
    {
        private new int DeviceDpi
        {
            get { using (Graphics g = CreateGraphics()) return (int)g.DpiX; }
        }
    }
}
