using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace AlleLix;

/// <summary>
/// The program's start, in code only: WinUI runs this application, which opens the main window.
/// </summary>
public class App : Application, IXamlMetadataProvider
{
    /// <summary>
    /// The user's local application data folder "dralevel", created on first read: AuthManager's
    /// writes swallow errors, so a missing folder would lose every sign-in.
    /// </summary>
    public static string DataDir { get; } = Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dralevel")).FullName;
    /// <summary>Where DralevelLink drops the links meant for a running instance.</summary>
    public static readonly string LinkInbox =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dralevel", "links");

    // Without XAML files nothing generates the type information that the controls' styles need.
    readonly XamlControlsXamlMetaDataProvider _types = new();
    Window? _window;

    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
        var link = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
        _window = new MainWindow(link?.StartsWith("dralevel:", StringComparison.OrdinalIgnoreCase) == true ? link : null);
        _window.Activate();
    }

    /// <summary>
    /// Reads and removes the links that DralevelLink dropped for this session and process
    /// ("&lt;session&gt;-&lt;pid&gt;-&lt;guid&gt;.txt"; its .tmp files are still being written), oldest first.
    /// </summary>
    public static List<string> TakeLinks(string inbox, int session, int pid)
    {
        var links = new List<string>();
        foreach (var file in Directory.GetFiles(inbox, $"{session}-{pid}-*.txt").OrderBy(File.GetLastWriteTimeUtc))
        {
            try
            {
                links.Add(File.ReadAllText(file));
                File.Delete(file);
            }
            catch (IOException) { }
        }
        return links;
    }

    /// <summary>The links for this process, as the main window takes them.</summary>
    public static List<string> TakeLinks() =>
        TakeLinks(LinkInbox, Process.GetCurrentProcess().SessionId, Environment.ProcessId);

    public IXamlType GetXamlType(Type type) => _types.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _types.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _types.GetXmlnsDefinitions();
}
