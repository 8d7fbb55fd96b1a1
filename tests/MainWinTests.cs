/*
 * Drives the program's main window through its private fields and its controls' protected On
 * methods, then checks what it shows and encodes when opening, dropping, changing quality,
 * searching by size, previewing, saving, panning, resizing and stopping a search. Each test gets a
 * new shown window. A timer on the UI thread answers each dialog a click opens, using the answers
 * the test queued before the click, and records what each dialog showed in dialogs. Background
 * size searches are awaited by waitFor, which pumps messages until a condition holds or a minute
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VJC.Tests {
	/// <summary>
	/// The jobs of the program, run through MainWin as Program opens it, under a display.
	/// </summary>
	public class MainWinTests : IDisposable {
        /// <summary>
        /// MainWin's fields and the controls' protected On methods are all looked up with these
        /// flags.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private MainWin win = new MainWin();
        /// <summary>
        /// Each entry is a path, or null, and the text of the button to click; one entry is taken
        /// per dialog, in the order the dialogs open.
        /// </summary>
        private Queue<string[]> answers = new Queue<string[]>();
        private List<string> dialogs = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it keeps answering while a modal dialog
        /// runs its own message loop inside a test's click.
        /// </summary>
        private System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer();

        public MainWinTests() {
            // Shown and pumped once so the window is created and laid out before a test reads its
            // controls.
            win.Show();
            Application.DoEvents();
            dialogTimer.Interval = 200;
            dialogTimer.Tick += answerDialogs;
            dialogTimer.Start();
        }

        public void Dispose() {
            // Stopping the timer before closing keeps a late tick from touching the closing
            // window.
            dialogTimer.Dispose();
            win.Close();
        }

        [Fact]
        public void startShowsTheEmptyWindow() {
            Assert.Equal("No image (Open or drag an image file below)", get<Label>("labelFilename").Text);
            // Both quality controls start at 90, the same value as JpegFuncts's default
            // CompressionLevel.
            Assert.Equal(90, get<NumericUpDown>("numericQuality").Value);
            Assert.Equal(90, get<TrackBar>("slideQuality").Value);
            Assert.True(get<CheckBox>("checkPreview").Checked);
            Assert.False(get<Button>("butSave").Enabled);
            Assert.NotNull(win.Icon);
        }

        [Fact]
        public void openShowsTheImageAndItsJpeg() {
            string path = Images.make("open.png", 640, 480);
            // The open dialog gets this path typed into its name box, and then its Open button is
            // clicked.
            answers.Enqueue(new[] { path, "Open" });
            get<Button>("butOpen").PerformClick();

            Assert.Equal(new[] { "Image files" }, dialogs);
            // The label gives the file's size in kB to one decimal, e.g. a 51,302-byte file gives
            // 50.1kB.
            Assert.Equal("Original (" + Math.Round(new FileInfo(path).Length / 1024.0, 1) + "kB)", get<Label>("labelFilename").Text);
            Assert.StartsWith("open.png - ", win.Text);
            Assert.Equal(new Size(640, 480), get<PictureBox>("pba").Image.Size);
            Assert.Equal(new Size(640, 480), get<PictureBox>("pbb").Image.Size);
            Assert.True(get<Button>("butSave").Enabled);

            Image first = get<PictureBox>("pba").Image;
            load(Images.make("next.png", 200, 150));
            // Loading another image disposes the one shown before, and reading a disposed Image's
            // Width throws ArgumentException.
            Assert.Throws<ArgumentException>(() => first.Width);
        }

        [Fact]
        public void dropTakesOnlyFilesWithAnImageExtension() {
            Panel panel = get<Panel>("panelLeft");
            string text = Path.Combine(Images.folder, "note.txt");
            File.WriteAllText(text, "not an image");

            // Drag enter leaves Effect at None for the text file, and dropping it still loads
            // nothing.
            Assert.Equal(DragDropEffects.None, drop(panel, "OnDragEnter", text));
            drop(panel, "OnDragDrop", text);
            Assert.False(get<bool>("imageloaded"));

            // An upper-case extension is accepted, so the extension check ignores case.
            string upper = Images.make("UPPER.PNG", 200, 150);
            Assert.Equal(DragDropEffects.Copy, drop(panel, "OnDragEnter", upper));
            drop(panel, "OnDragDrop", upper);
            Assert.StartsWith("UPPER.PNG - ", win.Text);
        }

        [Fact]
        public void qualityBoxAndSliderEncodeAtTheirQuality() {
            load(Images.make("quality.png", 320, 240));
            NumericUpDown box = get<NumericUpDown>("numericQuality");
            TrackBar slider = get<TrackBar>("slideQuality");

            box.Value = 60;
            // Enter applies the box's value, so the encoded stream must match a fresh encode at 60
            // by the window's own encoder.
            raise(box, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Equal(jpegLength(60), encoded().Length);
            // The stats label gives the compressed size in kB, then the change in kB, here a
            // decrease with a minus.
            Assert.Matches(@"^Compressed \(" + Math.Round(encoded().Length / 1024.0, 1) + @"kB, -[\d.]+kB\)$", get<Label>("labelStats").Text);

            slider.Value = 10;
            // Releasing the mouse on the slider applies its value and copies it into the box.
            raise(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal(10, box.Value);
            Assert.Equal(jpegLength(10), encoded().Length);
        }

        [Fact]
        public void aLargerJpegShowsItsGrowthWithPlus() {
            // A flat single-colour picture makes a PNG so small that its JPEG at quality 100 is
            // larger, so the change shows with a plus.
            load(Images.make("flat.png", 64, 64, false));
            get<NumericUpDown>("numericQuality").Value = 100;
            // Leaving the box also applies its value.
            raise(get<NumericUpDown>("numericQuality"), "OnLeave", EventArgs.Empty);

            Assert.Matches(@"^Compressed \([\d.]+kB, \+[\d.]+kB\)$", get<Label>("labelStats").Text);
        }

        [Fact]
        public void sizeSearchTakesTheHighestQualityThatFits() {
            load(Images.make("size.png", 320, 240));
            long limit = jpegLength(50);
            // The limit is typed in kB, e.g. 30,720 bytes becomes "30".
            search((limit / 1024.0).ToString());
            // The search runs on sizeThread, and its result is checked only once that thread has
            // ended.
            waitFor(() => !get<Thread>("sizeThread").IsAlive);

            int quality = (int)get<NumericUpDown>("numericQuality").Value;
            Assert.Equal(quality, get<TrackBar>("slideQuality").Value);
            Assert.True(encoded().Length <= limit);
            Assert.Equal(jpegLength(quality), encoded().Length);
            // The highest quality that fits means either the top value or one step up that would
            // go past the limit.
            Assert.True(quality == 100 || jpegLength(quality + 1) > limit);
            Assert.EndsWith(" - Unsaved", get<Label>("labelFilename").Text);
        }

        [Fact]
        public void sizeSearchRefusesASizeNoQualityReachesAndText() {
            load(Images.make("small.png", 320, 240));
            // 0.1 kB is about 102 bytes, below the JPEG of this picture at any quality, so no
            // quality is found.
            search("0.1");
            waitFor(() => !get<Thread>("sizeThread").IsAlive);
            Assert.Equal("Not compressed", get<Label>("labelStats").Text);
            Assert.Equal("No quality value is available for this size.", get<ErrorProvider>("sizeError").GetError(get<TextBox>("textSize")));

            Thread last = get<Thread>("sizeThread");
            // Text that is no number starts no new search thread and leaves the Open button
            // enabled.
            search("ten");
            Assert.Same(last, get<Thread>("sizeThread"));
            Assert.True(get<Button>("butOpen").Enabled);
        }

        [Fact]
        public void withoutAutoPreviewOnlyPreviewEncodes() {
            load(Images.make("preview.png", 320, 240));
            NumericUpDown box = get<NumericUpDown>("numericQuality");
            CheckBox auto = get<CheckBox>("checkPreview");

            // With auto preview off, the preview button shows and a quality change leaves encoded
            // as the very same stream object.
            auto.Checked = false;
            Assert.True(get<Label>("butPreview").Visible);
            MemoryStream before = encoded();
            box.Value = 20;
            raise(box, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Same(before, encoded());

            // butPreview is a Label, so it is clicked through OnClick.
            raise(get<Label>("butPreview"), "OnClick", EventArgs.Empty);
            Assert.Equal(jpegLength(20), encoded().Length);

            box.Value = 40;
            // Turning auto preview back on encodes at once at the box's current value.
            auto.Checked = true;
            Assert.False(get<Label>("butPreview").Visible);
            Assert.Equal(jpegLength(40), encoded().Length);
        }

        [Fact]
        public void saveWritesTheShownBytes() {
            load(Images.make("save.png", 320, 240));
            // A limit of 100000 kB lets every quality fit.
            search("100000");
            waitFor(() => !get<Thread>("sizeThread").IsAlive);
            string path = Path.Combine(Images.folder, "saved.jpg");
            File.WriteAllText(path, "old");
            // The file is held open without sharing, so the first save fails: after the file
            // dialog, a box titled Save and then an Error box are each answered OK.
            using(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) {
                answers.Enqueue(new[] { path, "Save" });
                answers.Enqueue(new[] { null, "OK" });
                answers.Enqueue(new[] { null, "OK" });
                get<Button>("butSave").PerformClick();
            }
            // A failed save leaves the file marked unsaved.
            Assert.EndsWith(" - Unsaved", get<Label>("labelFilename").Text);

            answers.Enqueue(new[] { path, "Save" });
            answers.Enqueue(new[] { null, "OK" });
            get<Button>("butSave").PerformClick();

            // The second save meets the Save box again but no Error box.
            Assert.Equal(new[] { "JPEG images", "Save", "Error", "JPEG images", "Save" }, dialogs);
            // The file holds exactly the bytes held in encoded.
            Assert.Equal(encoded().ToArray(), File.ReadAllBytes(path));
            Assert.DoesNotContain("Unsaved", get<Label>("labelFilename").Text);
        }

        [Fact]
        public void dragPansAndEitherPanelScrollsTheOther() {
            load(Images.make("pan.png", 900, 700));
            Panel left = get<Panel>("panelLeft"), right = get<Panel>("panelRight");
            PictureBox picture = get<PictureBox>("pba");

            // Dragging from (100,100) to (60,70) scrolls by the pointer's movement, 40 and 30
            // pixels, which AutoScrollPosition shows as negative.
            raise(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
            raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 60, 70, 0));
            Assert.Equal(new Point(-40, -30), left.AutoScrollPosition);
            // Past the edge and back to where the drag began: the picture is where it was.
            raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, -2000, 70, 0));
            // Mouse coordinates are relative to the picture, which moves as the panel scrolls, so
            // its Left and Top are taken off to point back at the start.
            raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 100 - picture.Left, 100 - picture.Top, 0));
            Assert.Equal(new Point(0, 0), left.AutoScrollPosition);

            // Scrolling one panel gives the other the same scroll value, both vertically and
            // horizontally.
            raise(left, "OnScroll", new ScrollEventArgs(ScrollEventType.ThumbPosition, 0, 50, ScrollOrientation.VerticalScroll));
            Assert.Equal(50, right.VerticalScroll.Value);
            raise(right, "OnScroll", new ScrollEventArgs(ScrollEventType.ThumbPosition, 0, 80, ScrollOrientation.HorizontalScroll));
            Assert.Equal(80, left.HorizontalScroll.Value);
        }

        [Fact]
        public void resizeKeepsThePanelsSideBySideAndEqual() {
            Panel left = get<Panel>("panelLeft"), right = get<Panel>("panelRight");
            int width = left.Width;
            // Widening the window by 200 widens each of the two panels by half, 100.
            win.Width += 200;
            Application.DoEvents();

            Assert.Equal(width + 100, left.Width);
            Assert.Equal(left.Width, right.Width);
            // The panels keep a gap between them, and the right one stays inside the client area.
            Assert.True(left.Right < right.Left);
            Assert.True(right.Right <= win.ClientSize.Width);
        }

        [Fact]
        public void anInvalidImageShowsTheErrorBox() {
            string path = Path.Combine(Images.folder, "broken.png");
            // A text file under a .png name fails to load: the error box is answered OK and no
            // image counts as loaded.
            File.WriteAllText(path, "not an image");
            answers.Enqueue(new[] { path, "Open" });
            answers.Enqueue(new[] { null, "OK" });
            get<Button>("butOpen").PerformClick();

            Assert.Equal(new[] { "Image files", "Error" }, dialogs);
            Assert.False(get<bool>("imageloaded"));
        }

        [Fact]
        public void aNewRequestOrExitStopsARunningSearch() {
            // A large picture makes each encode slow, so the search is still running when the next
            // request comes.
            load(Images.make("exit.png", 2400, 1800));
            search("100000");
            // dotsThread is set once a search runs, and a new search must end it within ten
            // seconds.
            waitFor(() => get<Thread>("dotsThread") != null);
            Thread dots = get<Thread>("dotsThread");
            search("90000");
            Assert.True(dots.Join(10000));

            // Switching back to quality mode stops the search without applying a result: encoded
            // stays the same object and the quality stays at 90.
            get<RadioButton>("radioQuality").Checked = true;
            MemoryStream before = encoded();
            waitFor(() => !get<Thread>("sizeThread").IsAlive);
            Assert.Same(before, encoded());
            Assert.Equal(90, get<NumericUpDown>("numericQuality").Value);

            search("100000");
            Thread running = get<Thread>("sizeThread");

            // Exit must end the running search within ten seconds and dispose the window, with no
            // search result applied.
            get<Button>("butExit").PerformClick();
            Assert.True(running.Join(10000));
            Assert.Same(before, encoded());
            Assert.True(win.IsDisposed);
        }

        private T get<T>(string name) {
            // GetField gives null for an unknown name, so a wrong name fails here with a
            // NullReferenceException.
            return (T)typeof(MainWin).GetField(name, Private).GetValue(win);
        }

        private MemoryStream encoded() {
            return get<MemoryStream>("encoded");
        }

        /// <summary>
        /// Raises a control's event through its protected On method, as Windows Forms does.
        /// </summary>
        private static void raise(Control control, string method, EventArgs e) {
            // The method is matched on the argument's runtime type, e.g. OnMouseUp with
            // MouseEventArgs.
            control.GetType().GetMethod(method, Private, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }

        private static DragDropEffects drop(Control control, string method, string file) {
            // The data holds the path as a file drop, with Copy allowed and Effect starting at
            // None, so only a handler's choice changes it.
            DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
            raise(control, method, e);
            return e.Effect;
        }

        private void load(string path) {
            // Calls the window's own loader directly, without the open dialog.
            typeof(MainWin).GetMethod("populateImage", Private).Invoke(win, new object[] { path });
        }

        /// <summary>
        /// Picks "by max size", types the text and presses Enter.
        /// </summary>
        private void search(string text) {
            get<RadioButton>("radioSize").Checked = true;
            get<TextBox>("textSize").Text = text;
            raise(get<TextBox>("textSize"), "OnKeyPress", new KeyPressEventArgs('\r'));
        }

        /// <summary>
        /// The JPEG length of the loaded image at this quality, from the window's own encoder.
        /// </summary>
        private long jpegLength(long quality) {
            // This sets CompressionLevel on the window's shared encoder, so its later
            // compressToMemory calls use this quality too.
            JpegFuncts jpf = get<JpegFuncts>("jpf");
            jpf.CompressionLevel = quality;
            return jpf.compressToMemory(get<Image>("workingimage")).Length;
        }

        private static void waitFor(Func<bool> done) {
            // After a minute the loop gives up, and the final assert fails instead of hanging.
            DateTime end = DateTime.Now.AddSeconds(60);
            while(!done() && DateTime.Now < end) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Answers the dialog that opened last, in the order of answers: types the path, when there
        /// is one, into the file name box and clicks the named button. dialogs records the file type
        /// each file dialog offered, or the title of a message box.
        /// </summary>
        private void answerDialogs(object sender, EventArgs e) {
            // Only the newest open form is answered, and a tick does nothing while the window is
            // the newest or no answer is queued.
            Form form = Application.OpenForms[Application.OpenForms.Count - 1];
            if(form == win || answers.Count == 0) return;
            string[] answer = answers.Dequeue();
            List<Control> controls = all(form);
            // A drop-down list marks a file dialog, and its text is the offered file type; without
            // one, the form's title is recorded.
            ComboBox type = controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDownList);
            dialogs.Add(type != null ? type.Text : form.Text);
            if(answer[0] != null)
                controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = answer[0];
            // Clicked after this tick ends, so that the timer can answer a dialog the click opens.
            form.BeginInvoke(new MethodInvoker(controls.OfType<Button>().First(c => c.Text == answer[1]).PerformClick));
        }

        /// <summary>
        /// Collects every control below parent, depth first, each one before its children.
        /// </summary>
        private static List<Control> all(Control parent) {
            List<Control> found = new List<Control>();
            foreach(Control c in parent.Controls) {
                found.Add(c);
                found.AddRange(all(c));
            }
            return found;
        }
    }
}
