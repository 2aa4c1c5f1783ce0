/*
 * Main launcher window. After its first render it starts a looping background video and runs the
 * patch engine on the thread pool, with progress sent back to the window's controls. The busy and
 * ready flags gate the Start button and the two installer buttons, which stay off until an update
 * finishes with a verified manifest. Closing is held back while the engine is committing files.
 * Every close path cancels the shared token, which stops an update that is still checking or
 * downloading.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BraleVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// forceDownload is false, so only files that fail the size and hash check are downloaded.
        /// </summary>
        private readonly PatchEngine engine = new PatchEngine(Paths.ClientRoot, "https://api.patch-server.example/api/patch/", false);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// busy is set while Update runs. started makes the first-render work run once. ready is
        /// true only after a successful update. closing stops the close button from running twice.
        /// </summary>
        private bool busy, started, ready, closing;
        /// <summary>
        /// Manifest from the last successful update, passed on to the installer start code.
        /// </summary>
        private PatchManifest verifiedManifest;
        private readonly bool preview;
        /// <summary>
        /// Temp copy that is playing now, deleted in OnClosing.
        /// </summary>
        private string videoFile;

        public MainWindow(bool previewMode = false)
        {
            preview = previewMode;
            InitializeComponent();
            Closing += OnClosing;
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            if (started || preview)
                return;
            started = true;
            StartBackground();
            await Update();
        }

        private void StartBackground()
        {
            // Skips when a video is already showing. After a failure the element is collapsed, so
            // a later call from Update tries again.
            if (BackgroundVideo.Source != null && BackgroundVideo.Visibility == Visibility.Visible)
                return;
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_background.wmv");
            if (!File.Exists(source))
                return;
            try
            {
                // A copy left by an earlier try is released and deleted first, so only the newest
                // copy is left for OnClosing to delete.
                if (videoFile != null)
                {
                    BackgroundVideo.Source = null;
                    File.Delete(videoFile);
                }
                // A GUID in "N" form gives each copy its own name, so two runs never share a temp
                // file.
                videoFile = Path.Combine(Path.GetTempPath(), "Bralevo_video_" + Guid.NewGuid().ToString("N") + ".wmv");
                File.Copy(source, videoFile);
                BackgroundVideo.Visibility = Visibility.Visible;
                BackgroundVideo.Source = new Uri(videoFile);
                BackgroundVideo.Play();
            }
            catch (IOException)
            {
                // Only IOException is caught here; the video is hidden and the launcher carries on
                // without it.
                BackgroundVideo.Visibility = Visibility.Collapsed;
            }
        }

        private void Background_Ended(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing on each end makes the background loop.
            BackgroundVideo.Position = TimeSpan.Zero;
            BackgroundVideo.Play();
        }

        private void Background_Failed(object sender, ExceptionRoutedEventArgs e)
        {
            BackgroundVideo.Visibility = Visibility.Collapsed;
        }

        private async Task Update()
        {
            if (busy)
                return;
            busy = true;
            ready = false;
            VisualCppButton.IsEnabled = NetFrameworkButton.IsEnabled = StartButton.IsEnabled = false;
            RetryButton.Visibility = Visibility.Collapsed;
            try
            {
                // Progress is built on the UI thread, so this callback runs there and may touch
                // controls.
                var progress = new Progress<PatchProgress>(p =>
                {
                    StatusText.Text = p.Status;
                    FileText.Text = p.File;
                    double previous = ProgressBarTotal.Value;
                    // The old animation is cleared before Value is set, so Value becomes the new
                    // percent at once.
                    ProgressBarTotal.BeginAnimation(RangeBase.ValueProperty, null);
                    ProgressBarTotal.Value = p.Percent;
                    // A rise is animated over 120 ms; for example 40 to 55 eases from 40 to 55. A
                    // drop, such as a new phase starting at 0, jumps without animation.
                    // FillBehavior.Stop leaves the base value of 55 showing once the animation
                    // ends.
                    if (p.Percent >= previous)
                    {
                        var animation = new DoubleAnimation(previous, p.Percent, TimeSpan.FromMilliseconds(120));
                        animation.FillBehavior = FillBehavior.Stop;
                        ProgressBarTotal.BeginAnimation(RangeBase.ValueProperty, animation);
                    }
                    // Floor means 99.6 shows as "99%", so 100% appears only when the work is done.
                    PercentText.Text = Math.Floor(p.Percent) + "%";
                });
                // Task.Run keeps the engine's synchronous hashing and file moves off the UI
                // thread.
                var result = await Task.Run(() => engine.UpdateAsync(progress, cancel.Token));
                ReleaseTitle.Text = result.title ?? "Lorrabex2 atualizado";
                ReleaseNotes.Text = result.notes ?? "Tudo pronto para jogar.";
                VersionText.Text = "Versão " + result.version;
                verifiedManifest = result;
                ready = true;
                VisualCppButton.IsEnabled = NetFrameworkButton.IsEnabled = StartButton.IsEnabled = true;
                StartBackground();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                StatusText.Text = Friendly(ex);
                FileText.Text = "Sua instalação será verificada novamente ao tentar.";
                RetryButton.Visibility = Visibility.Visible;
                // The log gets a UTC round-trip timestamp. Write failures are ignored so that the
                // error already shown stays in view.
                try { LauncherFolders.WriteLog(Paths.ClientRoot, "last-error.log", DateTime.UtcNow.ToString("o") + "\n" + ex); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Runs an installer named by the manifest. A Win32Exception with code 1223 is ignored
        /// without a message. An IOException turns off the buttons and shows Retry, so the files
        /// are checked again before the next use.
        /// </summary>
        private void InstallComplement(string name)
        {
            if (!ready || busy)
                return;
            try { Process.Start(ComplementInstaller.CreateStartInfo(Paths.ClientRoot, name, verifiedManifest)); }
            catch (Win32Exception ex) { if (ex.NativeErrorCode != 1223) MessageBox.Show(ex.Message, "Lorrabex2"); }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message, "Lorrabex2");
                ready = false;
                VisualCppButton.IsEnabled = NetFrameworkButton.IsEnabled = StartButton.IsEnabled = false;
                RetryButton.Visibility = Visibility.Visible;
            }
        }

        private void VisualCppButton_Click(object sender, RoutedEventArgs e) { InstallComplement("VisualCpp_AIO.exe"); }
        private void NetFrameworkButton_Click(object sender, RoutedEventArgs e) { InstallComplement("NetFramework481.exe"); }

        /// <summary>
        /// Gives fixed text for network and access errors; other messages, such as the engine's
        /// InvalidDataException texts, are shown unchanged.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex is WebException)
                return "Não foi possível acessar as atualizações. Confira a conexão e tente novamente.";
            if (ex is UnauthorizedAccessException)
                return "O Windows bloqueou a gravação nesta pasta. Use uma pasta em que você possa salvar arquivos.";
            return ex.Message;
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e) { await Update(); }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ready || busy)
                return;
            try
            {
                StartButton.IsEnabled = false;
                // The window closes only after StartGame completes. On failure it stays open, and
                // the finally block turns Start back on only if the install is still ready.
                await LaunchTicket.StartGame(Paths.ClientRoot);
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Lorrabex2"); }
            finally { if (ready) StartButton.IsEnabled = true; }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing during a commit is refused, so the file swap is never left halfway.
            if (engine.Committing)
            {
                e.Cancel = true;
                return;
            }
            Hide();
            // Cancel runs its registered callbacks, such as the WebClient abort, on the calling
            // thread; running it on the pool keeps the UI thread free.
            Task.Run(cancel.Cancel);
            BackgroundVideo.Stop();
            // The source is cleared so that the temp file is released before it is deleted.
            BackgroundVideo.Source = null;
            if (videoFile != null)
            {
                try { File.Delete(videoFile); }
                catch (IOException) { }
            }
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before these panel fields are set.
            if (NewsPanel == null || HelpPanel == null)
                return;
            bool help = HelpTab.IsChecked == true;
            NewsPanel.Visibility = help ? Visibility.Collapsed : Visibility.Visible;
            HelpPanel.Visibility = help ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            var position = e.GetPosition(this);
            // Only a press in the top 125 units of the window can start a drag.
            if (position.Y >= 125)
                return;
            // Walks up the visual tree from the clicked element; if a Button is found, the press
            // belongs to that button and no drag starts.
            for (var item = e.OriginalSource as DependencyObject; item != null; item = System.Windows.Media.VisualTreeHelper.GetParent(item))
            {
                if (item is System.Windows.Controls.Button)
                    return;
            }
            DragMove();
        }
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (closing)
                return;
            closing = true;
            Hide();
            // The window hides at once and then polls every 25 ms until a commit ends, so
            // OnClosing will not refuse the Close below.
            while (engine.Committing)
                await Task.Delay(25);
            Task.Run(cancel.Cancel);
            Close();
        }

        private static void Link(string suffix)
        {
            // UseShellExecute opens the address in the default browser; if that fails, the address
            // is shown so the user can open it by hand.
            try { Process.Start(new ProcessStartInfo("https://game-site.example/" + suffix) { UseShellExecute = true }); }
            catch (Win32Exception) { MessageBox.Show("Abra https://game-site.example no seu navegador.", "Lorrabex2"); }
        }

        private void SiteButton_Click(object sender, RoutedEventArgs e) { Link(""); }
        private void RegisterButton_Click(object sender, RoutedEventArgs e) { Link("#cadastro"); }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://discord.gg/INVITE_CODE") { UseShellExecute = true }); }
            catch (Win32Exception) { MessageBox.Show("Discord: https://discord.gg/INVITE_CODE", "Lorrabex2"); }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts config.exe from the client folder, with that folder as its working directory.
            try { Process.Start(new ProcessStartInfo(Path.Combine(Paths.ClientRoot, "config.exe")) { WorkingDirectory = Paths.ClientRoot, UseShellExecute = true }); }
            catch (Win32Exception ex) { MessageBox.Show(ex.Message, "Lorrabex2"); }
        }
    }
}
