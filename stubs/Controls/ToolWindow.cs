// Stand-in for the third-party docking library's tool window: a tab that a tab container shows.
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public class ToolWindow : TabItem
    {
    }
}
