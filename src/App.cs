/*
 * The program's start. It loads the settings, keeps the per-user Run entry in step with them and
 * shows the splash, which the --startup flag of that entry skips. Then the resource pet shows the
 * runtime's status, refreshed every few seconds, and a tray icon offers Show, which brings the pet
 * back after a right-click hid it, and Exit, the only way the program ends.
 */
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace LLMForgeUltimate;

public sealed class App : Application
{
    private Forms.NotifyIcon tray;

    [STAThread]
    public static void Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = SettingsStore.Load();
        SettingsStore.SetStartup(settings.StartWithWindows);
        var endpoint = string.IsNullOrWhiteSpace(settings.OllamaEndpoint) ? "http://localhost:11434" : settings.OllamaEndpoint;
        if (!e.Args.Contains("--startup")) await new SplashWindow().RunAsync();

        var pet = new ResourcePetWindow();
        pet.SetCharacter(settings.PetCharacter);
        pet.Show();

        tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "LLMForge Ultimate", ContextMenuStrip = new Forms.ContextMenuStrip(), Visible = true };
        tray.ContextMenuStrip.Items.Add("Show", null, delegate { pet.Show(); });
        tray.ContextMenuStrip.Items.Add("Exit", null, delegate { tray.Visible = false; tray.Dispose(); Shutdown(); });

        var runtime = new RuntimeService();
        async Task Refresh() => pet.Update(await runtime.SnapshotAsync(endpoint), new TelemetrySnapshot());
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += async delegate { await Refresh(); };
        timer.Start();
        await Refresh();
    }
}
