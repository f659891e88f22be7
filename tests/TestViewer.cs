/*
 * A Viewer that shows itself on creation and takes keys and mouse input by calling its protected
 * handlers; reflection reaches Viewer's private fields and methods by name. Pics makes temporary
 * folders and solid pictures. The assembly attribute runs every test in sequence, since the window
 * tests share the clipboard and the edit settings file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriTia.Tests
{
    // The viewer as Main makes it, shown, with the keys and mouse a user gives it.
    class TestViewer : Viewer
    {
        /// <summary>
        /// Showing the form creates its handle and lays it out, so sizes and child controls are
        /// real before a test acts.
        /// </summary>
        public TestViewer() { Show(); }

        public void Key(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
        public void Down(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        public void Hover(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
        public void Up(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }

        // What OnPaint draws, without the child controls
        public Bitmap Shot()
        {
            var b = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var g = Graphics.FromImage(b)) OnPaint(new PaintEventArgs(g, ClientRectangle));
            return b;
        }

        public object Get(string name)
        {
            // Only fields declared on Viewer itself are found; an unknown name makes GetField
            // return null, which then throws NullReferenceException.
            return typeof(Viewer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(this);
        }
        public void Set(string name, object v)
        {
            // Unlike Get, this does not search static fields.
            typeof(Viewer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, v);
        }
        public object Call(string name, params object[] args)
        {
            // An exception thrown inside the method arrives wrapped in TargetInvocationException,
            // and an overloaded name throws AmbiguousMatchException.
            return typeof(Viewer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);
        }

        public string Msg { get { return (string)Get("msg"); } }
        public Bitmap Img { get { return (Bitmap)Get("img"); } }
        public Bitmap Base { get { return (Bitmap)Get("ebase"); } }

        /// <summary>
        /// Searches depth-first through all nested controls and returns the first exact Text match,
        /// or null when there is none.
        /// </summary>
        public T Find<T>(string text) where T : Control { return All(this).OfType<T>().FirstOrDefault(c => c.Text == text); }

        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in All(k)) yield return d; }
        }

        // The panel's buttons take no focus, so PerformClick would skip them: click as the mouse does.
        public void Press(string text)
        {
            var b = Find<Button>(text);
            Assert.True(b != null, "no button " + text);
            // Calls the protected Control.OnClick, so the button's Click handlers run.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        }

        // Screen point of a picture point (fit mode, as shown)
        public Point At(int x, int y)
        {
            var off = (Point)Get("off"); double z = (double)Get("zoom");
            // For example, zoom 0.5, off (10, 20) and picture point (20, 5) give (20, 23); Ceiling
            // rounds a partial pixel up.
            return new Point(off.X + (int)Math.Ceiling(x * z), off.Y + (int)Math.Ceiling(y * z));
        }
    }

    static class Pics
    {
        public static string Dir()
        {
            // A new GUID-named folder for each call keeps tests from seeing each other's files;
            // the folders are not removed.
            string d = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Make(string dir, string name, int w, int h, Color c)
        {
            string p = Path.Combine(dir, name);
            using (var b = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(c);
                // Only names ending in ".jpg" are saved as JPEG; any other, even .ico, is written
                // as PNG.
                b.Save(p, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return p;
        }
    }
}
