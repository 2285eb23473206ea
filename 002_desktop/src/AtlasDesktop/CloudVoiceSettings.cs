/*
 * Holds the speech output choice and a cloud API key in static state, and controls what a launched
 * controller process receives. Show reloads the key from a per-user DPAPI-protected file, then
 * builds a dialog whose save handler writes a new key through Save and sets Provider. Ensure is
 * the check callers run before speech starts. AttachController then writes the choice into the
 * child's environment, adding the key and consent tag only for "GEMINI_LIVE_GUARDED". SelfTest
 * exercises these paths with temporary files and writes a PASS report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AtlasDesktop {
    internal static class CloudVoiceSettings {
        /// <summary>
        /// Written as the first line of the protected file and required by Load, so a file with any
        /// other tag loads as no key; also passed to the controller as ATLAS_GEMINI_CONSENT.
        /// </summary>
        private const string Consent = "adult-direct-gemini-20261016";
        /// <summary>
        /// Extra DPAPI entropy that Protect and Unprotect must share; changing these bytes makes
        /// existing key files unreadable, and Load then returns an empty key.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("ATLAS-Test27-Direct-Gemini-v1");
        /// <summary>
        /// Ensure accepts only "POCKET_TTS" or "GEMINI_LIVE_GUARDED" and throws on anything else,
        /// while Label and the dialog treat every value except "GEMINI_LIVE_GUARDED" as local.
        /// </summary>
        internal static string Provider = "POCKET_TTS";
        /// <summary>
        /// Plaintext copy of the key filled by Load or the dialog; an empty value counts as absent
        /// because Valid rejects it.
        /// </summary>
        private static string key = "";
        internal static string Label {
            get { return Provider == "GEMINI_LIVE_GUARDED" ? "Gemini speech" : "Local (Pocket TTS)"; }
        }
        /// <summary>
        /// Per-user file under local application data, so each Windows user has a separate key
        /// file, matching the CurrentUser protection scope.
        /// </summary>
        private static string DataPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATLAS-Test27", "gemini-key.dpapi"); }
        }
        /// <summary>
        /// A key must be 16 to 4096 characters with no whitespace or control characters; null and
        /// empty fail the length check, and a pasted key with an inner space or newline fails the
        /// loop.
        /// </summary>
        private static bool Valid(string value) {
            if (value == null || value.Length < 16 || value.Length > 4096) {
                return false;
            }
            foreach (char c in value) {
                if (Char.IsWhiteSpace(c) || Char.IsControl(c)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns an empty string on any failure, including a missing file, a decryption error, a
        /// wrong consent line or an invalid key, so callers test the result with Valid rather than
        /// catching.
        /// </summary>
        private static string Load(string path) {
            try {
                string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser));
                string prefix = Consent + "\n";
                // For decrypted text of the consent tag, a newline and a 40-character key, the
                // prefix matches and the 40 characters after it are returned; with any other first
                // line the result is empty.
                return text.StartsWith(prefix, StringComparison.Ordinal) && Valid(text.Substring(prefix.Length)) ? text.Substring(prefix.Length) : "";
            } catch {
                return "";
            }
        }
        /// <summary>
        /// Rejects an invalid key before touching disk, then writes the consent line and key as one
        /// DPAPI-protected blob.
        /// </summary>
        private static void Save(string path, string value) {
            if (!Valid(value)) {
                throw new InvalidOperationException("Enter your Gemini API key privately in this window.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(Consent + "\n" + value), entropy, DataProtectionScope.CurrentUser);
            // A unique temp name lets the full blob be written before the real file changes, so a
            // failed write leaves any earlier key file in place.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, protectedData);
                // File.Replace needs an existing destination, so the first save uses Move instead.
                if (File.Exists(path)) {
                    File.Replace(temp, path, null);
                } else {
                    File.Move(temp, path);
                }
            } finally {
                // The temp file remains only if the write, Replace or Move failed; deleting it
                // here keeps stray encrypted copies from piling up.
                if (File.Exists(temp)) {
                    File.Delete(temp);
                }
            }
        }
        /// <summary>
        /// Returns true when speech can start. Local needs nothing; the cloud provider needs a
        /// valid key from memory, then from disk, and failing both it opens the dialog and returns
        /// whether the user saved.
        /// </summary>
        internal static bool Ensure(IWin32Window parent) {
            if (Provider == "POCKET_TTS") {
                return true;
            }
            if (Provider != "GEMINI_LIVE_GUARDED") {
                throw new InvalidOperationException("Choose a speech output provider.");
            }
            if (Valid(key)) {
                return true;
            }
            key = Load(DataPath);
            return Valid(key) || Show(parent);
        }
        /// <summary>
        /// Controls are added in a fixed order (label, combo box, label, cloud panel, save,
        /// cancel); SelfTest finds the combo box, cloud panel and save button by index 1, 3 and 4,
        /// so reordering breaks it.
        /// </summary>
        private static Form CreateDialog() {
            Form form = new Form { Text = "ATLAS — Speech output", Width = 720, Height = 680, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, BackColor = Color.FromArgb(17, 35, 50), ForeColor = Color.White };
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            form.Controls.Add(panel);
            panel.Controls.Add(new Label { Text = "Choose how ATLAS speaks. Whisper recognition and Qwen/controller processing remain local with either choice. Stop ATLAS before changing speech output.", Width = 640, Height = 52 });
            ComboBox selection = new ComboBox { Name = "SpeechProvider", Width = 630, DropDownStyle = ComboBoxStyle.DropDownList };
            selection.Items.AddRange(new object[] { "Local (Pocket TTS) — Test25 voices", "Gemini — host API key and Internet" });
            selection.SelectedIndex = Provider == "GEMINI_LIVE_GUARDED" ? 1 : 0;
            panel.Controls.Add(selection);
            panel.Controls.Add(new Label { Text = "Local runs offline using the bundled Jane, Michael and Vera voices. No Gemini key, cloud consent or Google quota is needed. Kristine keeps a female voice.", Width = 640, Height = 55, Margin = new Padding(0, 12, 0, 0) });
            FlowLayoutPanel cloud = new FlowLayoutPanel { Name = "GeminiFields", Width = 645, Height = 370, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            panel.Controls.Add(cloud);
            cloud.Controls.Add(new Label { Text = "Your Gemini API key — protected by Windows for this user. Joining pilots do not need keys.", Width = 630, Height = 40 });
            // Prefilled with the stored key so that saving an unchanged key skips the consent
            // checks in the save handler.
            TextBox input = new TextBox { Name = "GeminiKey", Width = 620, UseSystemPasswordChar = true, Text = key };
            cloud.Controls.Add(input);
            cloud.Controls.Add(new Label { Text = "Gemini receives approved ATLAS reply text for speech generation. Pilot recordings stay local. Free-tier content may be used to improve Google products. Keep your key private.", Width = 630, Height = 65, Margin = new Padding(0, 12, 0, 0) });
            CheckBox adult = new CheckBox { Text = "I am 18 or older; this Gemini session is for adult participants.", Width = 630, Height = 35 };
            cloud.Controls.Add(adult);
            CheckBox share = new CheckBox { Text = "I consent to Google reply-text/voice processing and have participating pilots' permission.", Width = 630, Height = 45 };
            cloud.Controls.Add(share);
            cloud.Controls.Add(new Label { Text = "ATLAS does not enable billing or buy credits. Your Google project controls usage limits and charges. Gemini errors are reported without switching providers. Select Local explicitly to use offline speech.", Width = 630, Height = 70 });
            Button save = new Button { Name = "SaveSpeech", Text = "Save speech output", Width = 330, Height = 40 };
            panel.Controls.Add(save);
            Button cancel = new Button { Text = "Cancel", Width = 160, Height = 35, DialogResult = DialogResult.Cancel };
            panel.Controls.Add(cancel);
            form.CancelButton = cancel;
            // Shows the key and consent fields only for the cloud choice and resizes the form to
            // match; it is called once at build time so the initial layout follows Provider.
            Action update = () => {
                cloud.Visible = selection.SelectedIndex == 1;
                form.Height = selection.SelectedIndex == 1 ? 720 : 360;
            };
            selection.SelectedIndexChanged += (sender, eventArgs) => update();
            update();
            save.Click += (sender, eventArgs) => {
                // Choosing local clears the text box but leaves the stored key and file untouched,
                // so switching back later needs no re-entry.
                if (selection.SelectedIndex == 0) {
                    Provider = "POCKET_TTS";
                    input.Clear();
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                    return;
                }
                string typed = input.Text.Trim();
                // Consent and validation are required only when no valid key is stored or the
                // typed key differs from it; re-saving the same key goes straight to setting the
                // provider.
                if (!Valid(key) || typed != key) {
                    if (!adult.Checked || !share.Checked) {
                        MessageBox.Show(form, "Confirm adult eligibility and participating pilots' cloud text/voice permission.");
                        return;
                    }
                    if (!Valid(typed)) {
                        MessageBox.Show(form, "Enter a valid Gemini API key.");
                        return;
                    }
                    try {
                        // The cached key changes only after the file is written, so a failed save
                        // leaves memory and disk consistent.
                        Save(DataPath, typed);
                        key = typed;
                    } catch {
                        MessageBox.Show(form, "Windows could not save the protected key. No key was logged.");
                        return;
                    }
                }
                Provider = "GEMINI_LIVE_GUARDED";
                input.Clear();
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.AcceptButton = save;
            return form;
        }
        internal static bool Show(IWin32Window parent) {
            // Reloads from disk first so the dialog shows the current stored key rather than a
            // stale cached one.
            key = Load(DataPath);
            using (Form form = CreateDialog()) {
                return GoldDialogs.ShowDialog(form, parent) == DialogResult.OK;
            }
        }
        internal static void AttachController(ProcessStartInfo info) {
            // Removes values the child would otherwise inherit from this process, so a key can
            // reach it only through the branch below.
            string[] old = { "ATLAS_CLOUD_BETA_AUTH", "ATLAS_QWEN_ROOT", "ATLAS_GEMINI_API_KEY", "ATLAS_GEMINI_CONSENT", "ATLAS_SPEECH_OUTPUT" };
            foreach (string name in old) {
                info.EnvironmentVariables.Remove(name);
            }
            // Disabled voice or local speech always receives "pocket" and no key, whatever
            // Provider says.
            if (info.Arguments.Contains(" --no-voice") || Provider == "POCKET_TTS") {
                info.EnvironmentVariables["ATLAS_SPEECH_OUTPUT"] = "pocket";
                return;
            }
            // Throws rather than starting the controller without a key; callers are expected to
            // run Ensure first.
            if (Provider != "GEMINI_LIVE_GUARDED" || !Valid(key)) {
                throw new InvalidOperationException("Configure your Gemini key before starting Gemini speech.");
            }
            info.EnvironmentVariables["ATLAS_SPEECH_OUTPUT"] = "gemini";
            info.EnvironmentVariables["ATLAS_GEMINI_API_KEY"] = key;
            info.EnvironmentVariables["ATLAS_GEMINI_CONSENT"] = Consent;
        }
        /// <summary>
        /// Runs only when ATLAS_UI_SELF_TEST is "1". It resets static state, checks the environment
        /// rules, renders both dialog layouts to path and path plus ".gemini.png", and round-trips
        /// a synthetic key through DPAPI. It writes path plus ".json" only if every check passes.
        /// </summary>
        internal static void SelfTest(string path) {
            if (Environment.GetEnvironmentVariable("ATLAS_UI_SELF_TEST") != "1") {
                throw new InvalidOperationException("Use isolated UI test mode.");
            }
            key = "";
            Provider = "POCKET_TTS";
            ProcessStartInfo info = new ProcessStartInfo("unused");
            // Simulates a key inherited from the parent environment to prove AttachController
            // strips it in local mode.
            info.EnvironmentVariables["ATLAS_GEMINI_API_KEY"] = "inherited-fixture";
            AttachController(info);
            if (!Ensure(null) || info.EnvironmentVariables["ATLAS_SPEECH_OUTPUT"] != "pocket" || info.EnvironmentVariables.ContainsKey("ATLAS_GEMINI_API_KEY")) {
                throw new Exception("Key-free local start failed.");
            }
            Provider = "GEMINI_LIVE_GUARDED";
            bool blocked = false;
            try { AttachController(info); } catch (InvalidOperationException) { blocked = true; }
            if (!blocked) {
                throw new Exception("Missing Gemini key accepted.");
            }
            // The leading space matches the " --no-voice" test in AttachController.
            info.Arguments = " --no-voice";
            AttachController(info);
            if (info.EnvironmentVariables.ContainsKey("ATLAS_GEMINI_API_KEY")) {
                throw new Exception("Disabled speech received a key.");
            }
            info.Arguments = "";
            Provider = "POCKET_TTS";
            using (Form form = CreateDialog()) {
                // Index lookups depend on the add order in CreateDialog.
                FlowLayoutPanel panel = (FlowLayoutPanel)form.Controls[0];
                ComboBox selection = (ComboBox)panel.Controls[1];
                FlowLayoutPanel cloud = (FlowLayoutPanel)panel.Controls[3];
                if (selection.SelectedIndex != 0 || cloud.Visible) {
                    throw new Exception("Local default failed.");
                }
                int emptyKeys = 0;
                int uncheckedConsents = 0;
                foreach (Control control in cloud.Controls) {
                    TextBox text = control as TextBox;
                    if (text != null && text.UseSystemPasswordChar && text.Text.Length == 0) {
                        emptyKeys++;
                    }
                    CheckBox box = control as CheckBox;
                    if (box != null && !box.Checked) {
                        uncheckedConsents++;
                    }
                }
                if (emptyKeys != 1 || uncheckedConsents != 2) {
                    throw new Exception("Private key and consent defaults failed.");
                }
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Places the form far off-screen so it can be shown and laid out for DrawToBitmap
                // without appearing to the user.
                form.Location = new Point(-30000, -30000);
                form.Show();
                Application.DoEvents();
                using (Bitmap picture = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(picture, new Rectangle(0, 0, form.Width, form.Height));
                    picture.Save(path);
                }
                selection.SelectedIndex = 1;
                Application.DoEvents();
                if (!cloud.Visible) {
                    throw new Exception("Gemini fields not reachable.");
                }
                using (Bitmap picture = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(picture, new Rectangle(0, 0, form.Width, form.Height));
                    picture.Save(path + ".gemini.png");
                }
                selection.SelectedIndex = 0;
                ((Button)panel.Controls[4]).PerformClick();
                if (form.DialogResult != DialogResult.OK || Provider != "POCKET_TTS") {
                    throw new Exception("Local save required Gemini consent.");
                }
            }
            // Any string that passes Valid works here; the check after Save confirms it is absent
            // from the raw file bytes, which shows the file is encrypted.
            string syntheticKey = "dummy_not_a_real_google_key_123456789";
            string guarded = path + ".key.dpapi";
            try {
                Save(guarded, syntheticKey);
                if (Load(guarded) != syntheticKey || Encoding.UTF8.GetString(File.ReadAllBytes(guarded)).Contains(syntheticKey)) {
                    throw new Exception("DPAPI protection failed.");
                }
                key = Load(guarded);
                Provider = "GEMINI_LIVE_GUARDED";
                AttachController(info);
                if (info.Arguments.Contains(syntheticKey) || info.EnvironmentVariables.ContainsKey("ATLAS_CLOUD_BETA_AUTH") || info.EnvironmentVariables["ATLAS_GEMINI_API_KEY"] != syntheticKey || info.EnvironmentVariables["ATLAS_SPEECH_OUTPUT"] != "gemini") {
                    throw new Exception("Key boundary failed.");
                }
                Provider = "POCKET_TTS";
                AttachController(info);
                if (info.EnvironmentVariables.ContainsKey("ATLAS_GEMINI_API_KEY") || !Valid(key)) {
                    throw new Exception("Switching back to Local leaked or deleted the key.");
                }
            } finally {
                // Clears the key, provider, environment entries and test file even when a check
                // throws, so later code in the process doesn't see test state.
                key = "";
                Provider = "POCKET_TTS";
                info.EnvironmentVariables.Remove("ATLAS_GEMINI_API_KEY");
                info.EnvironmentVariables.Remove("ATLAS_GEMINI_CONSENT");
                File.Delete(guarded);
            }
            // Written only after every check above has passed, since any failure throws first.
            File.WriteAllText(path + ".json", "{\"status\":\"PASS\",\"local_without_key\":true,\"disabled_voice_without_key\":true,\"provider_choice\":true,\"key_dpapi\":true,\"cloud_requests\":0}");
        }
    }
}
