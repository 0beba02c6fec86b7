using System.Reflection;
using CalbeTor;
using TelmeVex;

namespace QuavaVia.ViewModel;

/// <summary>
/// Texts shown by AboutView: the app's name, its version, the assembly's copyright and the folder
/// the viewer logs to.
/// </summary>
public class AboutViewModel : ViewModelBase
{
    public string AppName => "QuavaVia";

    public string VersionTxt => Resources.VersionLabel;

    public string VersionNumber => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    public string CopyrightCompany => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

    public string LogFileLinkTxt => Constants.McsUpdateViewerLogDir;
}
