/*
 * Names the kinds of picture button as fixed integer values.
 */
using System.Drawing.Design;
using System.Windows.Forms;

namespace LansaTra.AccpacAPI
{
    public enum PictureButtonType
    {
        Finder = 0,
        Go = 1,
        Drilldown = 2,
        Zoom = 3,
        /// <summary>
        /// Copy and Paste start a separate range at 100.
        /// </summary>
        Copy = 100,
        Paste = 101
    }
}
