using System.Windows;

namespace AudioEditorWPF;

public partial class App : Application
{
}
