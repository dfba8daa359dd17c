/*
 * DataGridView that turns on double buffering when constructed.
 */
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RecoverDesk {
 internal class Grid:DataGridView{public Grid(){DoubleBuffered=true;}}
}
