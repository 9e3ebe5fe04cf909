/*
 * Collects a target language, two regional discs and two integral discs, then runs the selected
 * renderer's native executable to build a language pack under the data directory's languages
 * folder. The constructor lays out the fields and connects Import to the default button, and each
 * DiscRow pairs a text box with a file picker. Import disables the form, builds a
 * LanguageImportRequest, finds the renderer through the saved settings, and runs the child process
 * off the UI thread. On exit code 0 it records PackPath and closes with OK. Any failure is shown
 * in a message box, and the form stays open so the user can try again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrimeRia
{
    public sealed class LanguageImportDialog : Form
    {
        /// <summary>
        /// Root for the output pack, settings.xml and renderer discovery, fixed for the dialog's
        /// lifetime.
        /// </summary>
        readonly string dataDirectory;
        readonly ComboBox language = new ComboBox();
        readonly TextBox discOne = new TextBox();
        readonly TextBox discTwo = new TextBox();
        readonly TextBox baseOne = new TextBox();
        readonly TextBox baseTwo = new TextBox();
        /// <summary>
        /// Assigned only on success, just before DialogResult becomes OK, so it stays null after a
        /// cancel or a failed import.
        /// </summary>
        public string PackPath { get; private set; }

        /// <summary>
        /// The base fields start with the launcher's two discs, which may still be empty; they are
        /// checked only when Import is pressed.
        /// </summary>
        public LanguageImportDialog(string directory, string integralOne, string integralTwo)
        {
            dataDirectory = directory;
            Text = "Import a language from your discs"; Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(580, 370); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            Launcher.LabelAt(this, "Language", 16);
            language.SetBounds(16, 42, 240, 28); language.DropDownStyle = ComboBoxStyle.DropDownList;
            // Selecting index 0 at once means Import never sees -1, and the language choice in
            // Import relies on this item order.
            language.Items.AddRange(new object[] { "German", "US English" }); language.SelectedIndex = 0; Controls.Add(language);
            // Rows are 58 pixels apart. DiscRow puts the label at y and the box at y + 26, so the
            // last row (252) ends at 304, above the buttons at 320.
            DiscRow(discOne, "Regional Disc 1 (BIN or CUE)", 78);
            DiscRow(discTwo, "Regional Disc 2 (BIN or CUE)", 136);
            DiscRow(baseOne, "Integral Disc 1", 194); baseOne.Text = integralOne;
            DiscRow(baseTwo, "Integral Disc 2", 252); baseTwo.Text = integralTwo;
            // The click handler awaits Import, which catches its own exceptions, and AcceptButton
            // lets Enter start the import.
            var import = new Button { Text = "Import", Left = 300, Top = 320, Width = 130, Height = 34 };
            import.Click += async delegate { await Import(); }; Controls.Add(import); AcceptButton = import;
            // Cancel closes the dialog through its DialogResult without running anything.
            var cancel = new Button { Text = "Cancel", Left = 436, Top = 320, Width = 130, Height = 34, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel); CancelButton = cancel;
        }
        /// <summary>
        /// Places a label, a text box and a Browse button on one row. The picker accepts only
        /// existing BIN or CUE files, writes the chosen path into the field, and leaves the field
        /// unchanged on cancel.
        /// </summary>
        void DiscRow(TextBox field, string label, int y)
        {
            Launcher.LabelAt(this, label, y);
            field.SetBounds(16, y + 26, 412, 26); Controls.Add(field);
            Launcher.AddButton(Controls, "Browse…", 436, y + 22, delegate {
                using (var dialog = new OpenFileDialog { Filter = "Disc images (*.bin;*.cue)|*.bin;*.cue", CheckFileExists = true, Title = label })
                    if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName;
            });
        }
        async Task Import()
        {
            // Disabling the form stops a second click from starting another child process while
            // one runs, and finally re-enables it on every path.
            Enabled = false;
            try
            {
                // Index 0 is German and index 1 is US English, matching the two accepted codes.
                var request = new LanguageImportRequest { Language = language.SelectedIndex == 0 ? "de" : "en", DiscOne = discOne.Text.Trim(), DiscTwo = discTwo.Text.Trim(), BaseOne = baseOne.Text.Trim(), BaseTwo = baseTwo.Text.Trim() };
                // German, for example, gives <dataDirectory>/languages/de.mgslang, so importing
                // the same language again targets the same file.
                var output = Path.Combine(dataDirectory, "languages", request.Language + ".mgslang");
                var arguments = request.Arguments(output);
                // The saved renderer is found the way the launcher finds it, so the import uses the
                // same native executable as the game.
                var saved = Settings.Load(Path.Combine(dataDirectory, "settings.xml"));
                // An empty saved id gives the godot package, while an unknown id gives a listed
                // but unavailable package. The availability check runs before any folder is
                // created or process started.
                var library = RendererCatalog.Select(RendererCatalog.Discover(AppDomain.CurrentDomain.BaseDirectory, dataDirectory), saved.RendererId, "godot");
                library.RequireAvailable();
                // The languages folder may not exist yet in a new data directory, and the child is
                // given a path inside it.
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Running the child on a pool thread keeps the disabled dialog responsive while it
                // works.
                await Task.Run(delegate {
                    using (var process = Process.Start(GameLaunch.StartInfo(library.Executable, arguments, dataDirectory)))
                    {
                        // Both streams are read at once, so neither pipe can fill and stall the child.
                        var error = process.StandardError.ReadToEndAsync();
                        var text = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        // The message puts stderr before stdout. The exception leaves Task.Run and
                        // is rethrown by the await into the catch below.
                        if (process.ExitCode != 0) throw new InvalidDataException("Language import failed.\n" + error.Result + text);
                    }
                });
                // Setting DialogResult closes the modal dialog, and PackPath is already set for
                // the caller.
                PackPath = output; DialogResult = DialogResult.OK;
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Import language", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { Enabled = true; }
        }
    }
}
