namespace Qi;

using System;
using System.Windows;
using System.Text;
using Gallefen;

public class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
            CefLogger.Write(((Exception)e.ExceptionObject).ToString());
        };
        base.OnStartup(e);
    }
    /// <summary>
    /// InitializeComponent
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.4.0")]
    public void InitializeComponent() {
        this.StartupUri = new System.Uri(global::App.Text.StringTable.GetString44(), System.UriKind.Relative);
    }
    
    /// <summary>
    /// Application Entry Point.
    /// </summary>
    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.4.0")]
    public static void Main() {
        Qi.App app = new Qi.App();
        app.InitializeComponent();
        app.Run();
    }
}
