/*
 * Defines plain records for benchmark, knowledge and job data, a byte-size formatter, and a small
 * borderless, transparent, topmost window near the bottom-right corner of the work area. The
 * window stacks a picture above a status line. Its constructor sets the look, places the window
 * once and starts an endless bobbing animation on the whole stack. Callers choose the picture
 * through SetCharacter and pass snapshots into Update, which rewrites the status text and colour
 * on each call. Right-clicking only hides the window, so it keeps its state and can be shown
 * again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LLMForgeUltimate;

public sealed record BenchmarkResult(DateTime At, string Model, bool Cold, double TotalMs, double TokensPerSecond, long PromptTokens, long OutputTokens, bool Success, string Error);

public sealed record KnowledgeChunk(string Source, int Index, string Text, float[] Embedding);

public sealed record AutomationJob(Guid Id, string Topic, string Prompt, string Provider, string Model, string Output, string Status, DateTime Created, DateTime? Completed, string Error);

public static class Format
{
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached, so 1536 gives
    /// 1.5 KB and anything past TB stays in TB. Negative input never enters the loop and prints in
    /// B.
    /// </summary>
    public static string Bytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double n = value;
        int i = 0;
        while (n >= 1024 && i < units.Length - 1) { n /= 1024; i++; }
        // The 0.## format drops trailing zeros, so 2048 prints as 2 KB.
        return $"{n:0.##} {units[i]}";
    }
}

public sealed class ResourcePetWindow : Window
{
    readonly Image image = new()
    {
        Width = 150,
        Height = 170,
        Stretch = Stretch.Uniform
    };

    readonly TextBlock status = new()
    {
        FontWeight = FontWeights.Bold,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// Gives each window its own bob period in Animate.
    /// </summary>
    readonly Random random = new();

    public ResourcePetWindow()
    {
        Width = 220;
        Height = 235;

        WindowStyle = WindowStyle.None;
        // WPF only allows a transparent window when WindowStyle is None.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        Topmost = true;

        ShowInTaskbar = false;

        ResizeMode = ResizeMode.NoResize;

        StackPanel root = new();

        root.Children.Add(image);
        root.Children.Add(status);

        Content = root;

        // Reads the Width and Height set above, so it must run after them.
        Position();

        Animate(root);

        MouseRightButtonUp += delegate
        {
            Hide();
        };
    }

    /// <summary>
    /// Unknown names, including null, fall back to the robot GIF. If building the bitmap throws,
    /// the picture is cleared and the exception is not passed on.
    /// </summary>
    public void SetCharacter(string name)
    {
        try
        {
            if (name == "Nova")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/nova-poses.png"));

            else if (name == "Skye")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/skye-poses.png"));

            else if (name == "Atlas")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/atlas-poses.png"));

            else if (name == "Teddy")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/teddy-poses.png"));

            else if (name == "Cyberfox")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/cyberfox-poses.png"));

            else if (name == "Neural Raven")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/ResourcePets/neural-raven.png"));

            else
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/PixelRobot/robot-idle.gif"));
        }
        catch
        {
            image.Source = null;
        }
    }

    public void Update(RuntimeSnapshot r, TelemetrySnapshot t)
    {
        // Offline takes priority. When online, any running entry switches to the generating text,
        // which shows the speed to one decimal (42.37 becomes 42.4) or an ellipsis when no speed
        // is known.
        status.Text =
            !r.Online
                ? "OLLAMA OFFLINE"
                : r.Running.Count > 0
                    ? $"FORGING • {t.TokensPerSecond?.ToString("0.0") ?? "…"} tok/s"
                    : "READY TO FORGE";

        // Colour depends only on the online state: green whether idle or generating, amber when
        // offline.
        status.Foreground = new SolidColorBrush(
            r.Online
                ? Color.FromRgb(102, 242, 181)
                : Color.FromRgb(255, 180, 84));
    }

    void Position()
    {
        var area = SystemParameters.WorkArea;
        // Keeps a 22-pixel margin inside the work area, which excludes the taskbar. It is computed
        // only once, so later work-area changes do not move the window.
        Left = area.Right - Width - 22;
        Top = area.Bottom - Height - 22;
    }

    void Animate(UIElement e)
    {
        var t = new TranslateTransform();
        // The transform goes on the whole stack, so the picture and the status text move together.
        e.RenderTransform = t;

        // AutoReverse goes from -7 to 8 pixels and back, so one full cycle lasts twice the random
        // 800 to 1499 ms duration.
        t.BeginAnimation(
            TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                -7,
                8,
                TimeSpan.FromMilliseconds(800 + random.Next(700)))
            {
                AutoReverse = true,
                RepeatBehavior =
                    System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction =
                    new System.Windows.Media.Animation.SineEase()
            });
    }
}
