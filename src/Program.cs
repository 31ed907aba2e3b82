using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using OS1;

internal static class Program
{
    /// <summary>
    /// The folder Os1Identity and the memories use as well.
    /// </summary>
    internal static string StateFolder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OS1"); }
    }

    internal static Assembly Bundle { get { return typeof(Program).Assembly; } }

    [STAThread]
    static void Main(string[] args)
    {
        if (Os1Updater.TryRunHelper(args)) return;
        string target, jobId;
        bool recovered;
        if (Os1Updater.TryReadResume(args, Application.ExecutablePath, out target, out jobId, out recovered))
        {
            // A resume launch whose checks failed ends here.
            if (target == null) return;
            Os1Updater.CompleteResume(jobId);
        }
        LiveBridge.CaptureEnvironmentKey();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Without protected update storage OS1 runs without updates and SetupWindow shows no banner.
        Os1Updater updater = null;
        try { updater = new Os1Updater(target ?? Application.ExecutablePath, Application.ExecutablePath); }
        catch (Exception) { }
        AppDomain.CurrentDomain.SetData("OS1.UpdateController", updater);
        Os1FleetClient fleet = null;
        try { fleet = new Os1FleetClient(updater, Os1FleetClient.StatePath, new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }), true); }
        catch (Exception) { }
        try { Application.Run(new SetupWindow()); }
        finally
        {
            if (fleet != null) fleet.Dispose();
            // The updater starts the install helper here when a job is ready.
            if (updater != null) updater.Dispose();
        }
    }

    internal static void ShowError(Exception exception)
    {
        MessageBox.Show(exception.Message, "OS1", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
