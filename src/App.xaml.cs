/*
 * Allows one launcher per install folder. The full base folder path, upper-cased, is hashed with
 * SHA-256 and the hex digest becomes part of a session-local mutex name. A second start from the
 * same folder shows a message and shuts down. Otherwise it installs a last-chance error handler,
 * opens the main window and releases the mutex on exit.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace BraleVo
{
    public partial class App : Application
    {
        private Mutex instance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Upper-casing makes paths that differ only in letter case give the same hash and so
            // the same mutex.
            string folder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).ToUpperInvariant();
            string id;
            using (SHA256 hash = SHA256.Create())
                id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(folder))).Replace("-", "");
            // created is false when another process in this session already holds this name.
            instance = new Mutex(true, "Local\\BraleVo_" + id, out bool created);
            if (!created)
            {
                MessageBox.Show("O launcher desta pasta já está aberto.", "Lorrabex2");
                Shutdown();
                return;
            }
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show("Não foi possível concluir a operação. Feche o launcher e tente novamente.\n" + args.Exception.Message, "Lorrabex2");
                // Marking the error handled stops the default crash; Shutdown(1) then ends the app
                // with exit code 1.
                args.Handled = true;
                Shutdown(1);
            };
            MainWindow = new MainWindow(false);
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (instance != null)
                instance.Dispose();
            base.OnExit(e);
        }
    }
}
