/*
 * Provides custom-painted WinForms buttons, a recursive colour pass for modal dialogs, and
 * single-instance activation over a named pipe. Navigation buttons draw a cached embedded icon and
 * the add button draws a plus sign. GoldDialogs recolours a whole control tree before showing it
 * modally. WorkspaceActivation gives both processes the same pipe name: a second process calls
 * Forward to send an id, while the first process runs Listen, validates the id and activates it on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasDesktop
{
    internal sealed class GoldNavigationButton : Button
    {
        /// <summary>
        /// Shared by every navigation button and keyed by icon name plus state. A missing resource
        /// is not cached, so its lookup repeats on each paint.
        /// </summary>
        private static readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        internal string IconName;
        internal bool Selected;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string key = IconName + (Selected ? ".active" : ".normal");
            Image image;
            if (!images.TryGetValue(key, out image))
            {
                using (Stream stream = typeof(ControlWindow).Assembly.GetManifestResourceStream("Navigation." + key))
                    if (stream != null) using (Image source = Image.FromStream(stream)) { image = new Bitmap(source); images[key] = image; }
            }
            if (image != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The icon is 20x20 at x=24 and centred vertically; a 40-pixel-high button gives
                // y=10.
                e.Graphics.DrawImage(image, new Rectangle(24, (ClientSize.Height - 20) / 2, 20, 20));
            }
        }
    }

    internal sealed class GoldAddButton : Button
    {
        /// <summary>
        /// Width 30 gives X=14.5, the middle of pixels 0 through 29.
        /// </summary>
        internal static PointF Center(Size size) { return new PointF((size.Width - 1) / 2f, (size.Height - 1) / 2f); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            PointF center = Center(ClientSize);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Enabled ? Color.FromArgb(23, 23, 21) : Color.FromArgb(104, 102, 93), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // Each arm reaches 7 pixels from the centre, giving a 14-pixel cross.
                e.Graphics.DrawLine(pen, center.X - 7, center.Y, center.X + 7, center.Y);
                e.Graphics.DrawLine(pen, center.X, center.Y - 7, center.X, center.Y + 7);
            }
        }
    }
    internal static class GoldDialogs
    {
        internal static void Apply(Control control)
        {
            control.BackColor = control is Form ? Color.FromArgb(246, 244, 238) : Color.White;
            Color source = control.ForeColor;
            // Keeps the hue family of the old colour: green exceeding red and blue by more than 20
            // becomes dark green, red exceeding both by more than 30 becomes dark red, and
            // anything else, such as default black text, becomes near-black.
            if (source.G > source.R + 20 && source.G > source.B + 20) control.ForeColor = Color.FromArgb(40, 97, 70);
            else if (source.R > source.G + 30 && source.R > source.B + 30) control.ForeColor = Color.FromArgb(154, 64, 54);
            else control.ForeColor = Color.FromArgb(23, 23, 21);
            LinkLabel link = control as LinkLabel;
            if (link != null) link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = Color.FromArgb(121, 89, 21);
            Button button = control as Button;
            if (button != null)
            {
                button.UseMnemonic = false; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Color.FromArgb(215, 211, 201); button.FlatAppearance.MouseOverBackColor = Color.FromArgb(247, 240, 223);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(227, 223, 213);
            }
            // Only children present at this moment are styled; controls added later keep their own
            // colours.
            foreach (Control child in control.Controls) Apply(child);
        }
        internal static DialogResult ShowDialog(Form dialog, IWin32Window owner)
        {
            Apply(dialog);
            return dialog.ShowDialog(owner);
        }
        /// <summary>
        /// Common dialogs are shown as they are, without the colour pass.
        /// </summary>
        internal static DialogResult ShowDialog(CommonDialog dialog, IWin32Window owner) { return dialog.ShowDialog(owner); }
    }

    internal static class WorkspaceActivation
    {
        internal static string Identity
        {
            get
            {
                // Both Forward and Listen derive the pipe name from this, so only the same user
                // with the same data root can reach the listener. The first 24 hex digits (12
                // bytes) of the hash are kept.
                string source = InstanceStore.DataRoot + "|" + WindowsIdentity.GetCurrent().User.Value;
                using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "").Substring(0, 24); }
            }
        }
        internal static bool Forward(string id)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", "ATLAS-ControlCenter-" + Identity, PipeDirection.Out))
                {
                    // Waits up to 8 seconds for a listener; a timeout or IO failure makes Forward
                    // return false.
                    client.Connect(8000);
                    using (StreamWriter writer = new StreamWriter(client)) { writer.WriteLine(id); writer.Flush(); }
                }
                return true;
            }
            catch (IOException) { return false; } catch (TimeoutException) { return false; }
        }
        internal static void Listen(InstanceWorkspace workspace)
        {
            string name = "ATLAS-ControlCenter-" + Identity;
            PipeSecurity security = new PipeSecurity();
            // Drops inherited rules, so only the current user's rule below grants access.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            Task.Run(async () =>
            {
                while (!workspace.IsDisposed)
                {
                    try
                    {
                        // One instance at a time; a fresh server is created for each client after
                        // the previous one is disposed.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, security))
                        {
                            await Task.Factory.FromAsync(server.BeginWaitForConnection, server.EndWaitForConnection, null);
                            // A single read of up to 42 bytes; anything longer is cut off, and
                            // Trim removes the newline written by WriteLine.
                            byte[] buffer = new byte[42];
                            Task<int> read = server.ReadAsync(buffer, 0, buffer.Length);
                            // A client that sends nothing within 1.5 seconds is abandoned, and the
                            // loop opens a new server.
                            if (await Task.WhenAny(read, Task.Delay(1500)) != read) continue;
                            string id = Encoding.UTF8.GetString(buffer, 0, read.Result).Trim();
                            // BeginInvoke moves activation onto the workspace's UI thread.
                            if (InstanceStore.Valid(id) && !workspace.IsDisposed) workspace.BeginInvoke(new Action(() => workspace.ActivateInstance(id)));
                        }
                    }
                    catch (IOException) { Thread.Sleep(250); }
                    catch (ObjectDisposedException) { break; }
                    catch (InvalidOperationException) { break; }
                }
            });
        }
    }
}
