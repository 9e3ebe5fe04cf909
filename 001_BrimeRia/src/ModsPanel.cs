/*
 * A WinForms panel that lists installed mods with checkboxes that set each mod's Enabled flag. The
 * host fills it with LoadMods, reads it back with ReadMods, listens to Changed after any toggle,
 * add or removal, and listens to BusyChanged around installs. AddPackages installs the chosen ZIPs
 * with ModPackage.Install on a background task. It replaces any listed mod with the same Id and
 * adds the new one checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrimeRia {
    public sealed class ModsPanel : UserControl {
        readonly string dataDirectory;
        readonly CheckedListBox list = new CheckedListBox();
        readonly Label status = new Label(), description = new Label();
        /// <summary>
        /// While set, the ItemCheck handler ignores checks made in code, so filling the list
        /// neither rewrites Enabled nor raises Changed.
        /// </summary>
        bool loading;
        public event EventHandler Changed;
        public bool Busy { get; private set; }
        public event EventHandler BusyChanged;
        public ModsPanel(string directory, bool supported) {
            dataDirectory = directory; Dock = DockStyle.Fill;
            description.SetBounds(4, 5, 630, 28); SetRenderer(supported); Controls.Add(description);
            // ItemCheck fires before the check state changes, which is why NewValue is used.
            list.SetBounds(4, 38, 630, 205); list.CheckOnClick = true; list.ItemCheck += (sender, args) => { if (loading) return; ((VisualMod)list.Items[args.Index]).Enabled = args.NewValue == CheckState.Checked; OnChanged(); }; Controls.Add(list);
            // The Add button is enabled only if the renderer was supported when the panel was
            // built.
            var add = new Button { Text = "Add ZIPs…", Left = 4, Top = 252, Width = 130, Height = 32, Enabled = supported }; add.Click += async (sender, arguments) => await AddPackages(); Controls.Add(add);
            // Removing only takes the entry out of the list. The installed package folder stays on
            // disk.
            var remove = new Button { Text = "Remove", Left = 145, Top = 252, Width = 130, Height = 32 }; remove.Click += (sender, arguments) => { if (list.SelectedIndex >= 0) { list.Items.RemoveAt(list.SelectedIndex); OnChanged(); } }; Controls.Add(remove);
            status.SetBounds(4, 292, 630, 30); status.Text = "Selections are remembered. Uncheck a mod to disable it."; Controls.Add(status);
        }
        public void LoadMods(IEnumerable<VisualMod> mods) { loading = true; list.Items.Clear(); foreach (VisualMod mod in mods) list.Items.Add(mod, mod.Enabled); loading = false; }
        public void SetRenderer(bool godot) { description.Text = godot ? "Add mod ZIPs, tick the ones you want, then Save and play." : "Godot visual ZIPs are kept here but will not load with the selected renderer."; }
        public List<VisualMod> ReadMods() { var result = new List<VisualMod>(); foreach (VisualMod mod in list.Items) result.Add(mod); return result; }
        void OnChanged() { if (Changed != null) Changed(this, EventArgs.Empty); }
        async Task AddPackages() {
            using (var dialog = new OpenFileDialog { Filter = "Godot mod ZIPs (*.zip)|*.zip", Multiselect = true, CheckFileExists = true, Title = "Add mod ZIPs" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Disabling the whole panel while busy prevents a second install or any edits from
                // starting during the awaits.
                Busy = true; Enabled = false; if (BusyChanged != null) BusyChanged(this, EventArgs.Empty);
                try {
                    foreach (string zip in dialog.FileNames) {
                        status.Text = "Installing " + Path.GetFileName(zip) + "…";
                        // Install runs on the thread pool. The await resumes on the UI thread, so
                        // the list can be updated directly afterward.
                        VisualMod mod = await Task.Run(() => ModPackage.Install(zip, dataDirectory));
                        // Walking backward keeps the indices that are still to be visited valid
                        // after each removal.
                        for (int i = list.Items.Count - 1; i >= 0; --i) if (((VisualMod)list.Items[i]).Id == mod.Id) list.Items.RemoveAt(i);
                        // The loading guard suppresses ItemCheck for this add, and Changed is
                        // raised once explicitly instead.
                        loading = true; list.Items.Add(mod, true); loading = false; OnChanged();
                    }
                    status.Text = "Installed and enabled. Press Save and play.";
                } catch (Exception exception) {
                    status.Text = "Mod installation failed.";
                    MessageBox.Show(this, exception.Message, "Install mod", MessageBoxButtons.OK, MessageBoxIcon.Error);
                } finally { Busy = false; Enabled = true; if (BusyChanged != null) BusyChanged(this, EventArgs.Empty); }
            }
        }
    }
}
