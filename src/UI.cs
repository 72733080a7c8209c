/*
 * Shared static WPF helpers that keep no state. Windows are parsed from XAML embedded as manifest
 * resources, with the common Styles.xaml dictionary merged in, and named elements are looked up
 * from them. Small wrappers cover error boxes, folder picking, PNG screenshots of windows and
 * quoting.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace MinecraftLauncher
{
    public static class UI
    {
        public static string Exe { get { return Assembly.GetExecutingAssembly().Location; } }

        public static string AppFolder(string name)
        {
            // Returns a path under the user's local application data folder; the folder itself is
            // not created here.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
        }

        /// <summary>
        /// Loads an embedded resource by its manifest name and parses it as XAML. A missing
        /// resource raises IOException instead of passing on a null stream.
        /// </summary>
        public static object Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new IOException("Отсутствует ресурс " + name);
                return XamlReader.Load(stream);
            }
        }

        public static Window Window(string name)
        {
            Window window = (Window)Resource(name);
            // Styles.xaml is parsed again for each window and merged into that window's resources.
            window.Resources.MergedDictionaries.Add((ResourceDictionary)Resource("Styles.xaml"));
            return window;
        }

        public static T Get<T>(Window window, string name) where T : class
        {
            // Returns null when no element has that name; an element of another type throws
            // InvalidCastException.
            return (T)window.FindName(name);
        }

        public static void Error(Window owner, Exception ex)
        {
            // Shows the innermost exception's message, so wrapped errors display their root cause.
            string text = ex.GetBaseException().Message;
            MessageBox.Show(owner, text, "Minecraft Engine", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static string Browse(string current, bool cancelReturnsNull = false)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку";
                dialog.SelectedPath = Directory.Exists(current) ? current : "";
                dialog.ShowNewFolderButton = true;
                // On cancel, returns null when cancelReturnsNull is set, otherwise the unchanged
                // current value. A current path that does not exist starts the dialog with no
                // selection.
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : cancelReturnsNull ? null : current;
            }
        }

        /// <summary>
        /// Shows the window so it gets a layout, renders it at 96 DPI into a PNG, creates the
        /// target folder if needed, and then closes the window.
        /// </summary>
        public static void Capture(Window window, string file)
        {
            window.Show();
            window.UpdateLayout();
            System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            using (FileStream output = File.Create(file)) encoder.Save(output);
            window.Close();
        }

        public static string Quote(string value)
        {
            // Removes double quotes instead of escaping them, then wraps the value in quotes; a
            // null value throws.
            return "\"" + value.Replace("\"", "") + "\"";
        }
    }
}
