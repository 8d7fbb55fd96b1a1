/*
 * Loads an image file, shows it in the left panel and shows a JPEG re-encoding of it in the right
 * panel, with the two panels scrolled together. Compression runs in one of two modes. By quality,
 * a value from 1 to 100 is kept in step between a slider and a number box and compressed at once
 * on the UI thread. By maximum size, a background thread asks JpegFuncts for a quality, while a
 * second thread animates a "Working" label, and the result comes back through Invoke. Every
 * trigger goes through encode, which does nothing until populateImage has set imageloaded. The
 * latest JPEG bytes stay in encoded until Save writes them out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VJC {
	/// <summary>
	/// The main window.
	/// </summary>
	public class MainWin : System.Windows.Forms.Form {
        private Panel panelLeft;
        private Panel panelRight;
        private CheckBox checkPreview;
        private Label labelFilename;
        private Button butExit;
        private Button butSave;
        private Panel panel4;
        private Label label4;
        private TextBox textSize;
        private TrackBar slideQuality;
        private NumericUpDown numericQuality;
        private RadioButton radioSize;
        private RadioButton radioQuality;
        private Button butOpen;

        /// <summary>
        /// Both picture boxes are created in MainWin_Load rather than by the designer. pba shows a
        /// copy of the original and pbb shows the decoded result of the last compression.
        /// </summary>
        private PictureBox pba;
        private PictureBox pbb;
        /// <summary>
        /// A Bitmap copy of the opened file. It is the source for every compression, so the file
        /// itself is not held open.
        /// </summary>
        private Image workingimage;
        /// <summary>
        /// JPEG bytes of the latest compression. It is assigned on the UI thread in quality mode
        /// and on the size thread in size mode. pbb's image is read from this stream, and Save
        /// writes its first Length bytes.
        /// </summary>
        private MemoryStream encoded;
        /// <summary>
        /// CompressionLevel is set on this object before each compressToMemory call, because the
        /// call reads the level from the object rather than taking it as an argument.
        /// </summary>
        private JpegFuncts jpf;

        /// <summary>
        /// The required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// True if there's an image in the working area.
        /// </summary>
        private bool imageloaded = false;
        
        /// <summary>
        /// Size of the original image file in bytes.
        /// </summary>
        private long currentfilesize = 1;

        /// <summary>
        /// Holds only the name part of the path. It is used for the window title.
        /// </summary>
        private string currentfilename = "";

        private Label butPreview;
        private Label labelStats;
        private ErrorProvider errorProvider1;
        private Label label1;

        /// <summary>
        /// Index into dotsarray. It is reset to 0 before each size search and wraps after the
        /// fourth entry, so the label cycles through zero to three dots.
        /// </summary>
        private int numdots = 0;
        private string[] dotsarray = { "", " .", " . .", " . . ." };

        private bool saveWasEnabled = false;

        /// <summary>
        /// True after a file is opened or saved. updateOriginal flips it, and the "Unsaved" suffix
        /// is drawn only when it changes.
        /// </summary>
        private bool currentsaved = false;
        /// <summary>
        /// The size text last passed to encode. Enter or leaving the box starts a new search only
        /// when the text differs from this.
        /// </summary>
        private string sizelast = "";

		/// <summary>
		/// Standard constructor.
		/// </summary>
		public MainWin() {
			InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed.</param>
        protected override void Dispose(bool disposing) {
            // Only components registered with the container, such as errorProvider1, are disposed
            // here.
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Both quality controls span 1 to 100 and start at 90. Quality mode
        /// starts selected, the size box and Save start disabled, and auto-preview starts on with
        /// the Preview link hidden. Most event handlers are attached only here.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWin));
            this.panelLeft = new Panel();
            this.butExit = new Button();
            this.butSave = new Button();
            this.checkPreview = new CheckBox();
            this.panelRight = new Panel();
            this.labelFilename = new Label();
            this.panel4 = new Panel();
            this.butOpen = new Button();
            this.label4 = new Label();
            this.textSize = new TextBox();
            this.slideQuality = new TrackBar();
            this.numericQuality = new NumericUpDown();
            this.radioSize = new RadioButton();
            this.radioQuality = new RadioButton();
            this.butPreview = new Label();
            this.labelStats = new Label();
            this.errorProvider1 = new ErrorProvider(this.components);
            this.label1 = new Label();
            this.panel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.slideQuality)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericQuality)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // panelLeft
            // 
            this.panelLeft.AllowDrop = true;
            this.panelLeft.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left));
            this.panelLeft.AutoScroll = true;
            this.panelLeft.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.panelLeft.BorderStyle = BorderStyle.FixedSingle;
            this.panelLeft.Location = new Point(12, 26);
            this.panelLeft.Name = "panelLeft";
            this.panelLeft.Size = new Size(302, 236);
            this.panelLeft.TabIndex = 2;
            this.panelLeft.MouseMove += new MouseEventHandler(this.panelLeft_MouseMove);
            this.panelLeft.DragDrop += new DragEventHandler(this.panelLeft_DragDrop);
            this.panelLeft.Scroll += new ScrollEventHandler(this.panelLeft_Scroll);
            this.panelLeft.MouseDown += new MouseEventHandler(this.panelLeft_MouseDown);
            this.panelLeft.DragEnter += new DragEventHandler(this.panelLeft_DragEnter);
            // 
            // butExit
            // 
            this.butExit.Location = new Point(357, 3);
            this.butExit.Name = "butExit";
            this.butExit.Size = new Size(94, 23);
            this.butExit.TabIndex = 6;
            this.butExit.Text = "E&xit";
            this.butExit.UseVisualStyleBackColor = true;
            this.butExit.Click += new EventHandler(this.butExit_Click);
            // 
            // butSave
            // 
            this.butSave.Enabled = false;
            this.butSave.Location = new Point(257, 3);
            this.butSave.Name = "butSave";
            this.butSave.Size = new Size(94, 23);
            this.butSave.TabIndex = 5;
            this.butSave.Text = "&Save";
            this.butSave.UseVisualStyleBackColor = true;
            this.butSave.Click += new EventHandler(this.butSave_Click);
            // 
            // checkPreview
            // 
            this.checkPreview.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.checkPreview.AutoSize = true;
            this.checkPreview.CheckAlign = ContentAlignment.MiddleRight;
            this.checkPreview.Checked = true;
            this.checkPreview.CheckState = CheckState.Checked;
            this.checkPreview.Location = new Point(363, 68);
            this.checkPreview.Name = "checkPreview";
            this.checkPreview.Size = new Size(88, 17);
            this.checkPreview.TabIndex = 3;
            this.checkPreview.Text = "Auto-preview";
            this.checkPreview.UseVisualStyleBackColor = true;
            this.checkPreview.CheckedChanged += new EventHandler(this.checkPreview_CheckedChanged);
            // 
            // panelRight
            // 
            this.panelRight.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Right));
            this.panelRight.AutoScroll = true;
            this.panelRight.BorderStyle = BorderStyle.FixedSingle;
            this.panelRight.Location = new Point(320, 26);
            this.panelRight.Name = "panelRight";
            this.panelRight.Size = new Size(302, 236);
            this.panelRight.TabIndex = 3;
            this.panelRight.Scroll += new ScrollEventHandler(this.panelRight_Scroll);
            // 
            // labelFilename
            // 
            this.labelFilename.AutoEllipsis = true;
            this.labelFilename.AutoSize = true;
            this.labelFilename.Location = new Point(9, 9);
            this.labelFilename.MaximumSize = new Size(302, 15);
            this.labelFilename.Name = "labelFilename";
            this.labelFilename.Size = new Size(216, 13);
            this.labelFilename.TabIndex = 4;
            this.labelFilename.Text = "No image (Open or drag an image file below)";
            // 
            // panel4
            // 
            this.panel4.Anchor = AnchorStyles.Bottom;
            this.panel4.Controls.Add(this.butOpen);
            this.panel4.Controls.Add(this.butExit);
            this.panel4.Controls.Add(this.label4);
            this.panel4.Controls.Add(this.checkPreview);
            this.panel4.Controls.Add(this.textSize);
            this.panel4.Controls.Add(this.slideQuality);
            this.panel4.Controls.Add(this.numericQuality);
            this.panel4.Controls.Add(this.butSave);
            this.panel4.Controls.Add(this.radioSize);
            this.panel4.Controls.Add(this.radioQuality);
            this.panel4.Location = new Point(12, 268);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(610, 86);
            this.panel4.TabIndex = 10;
            // 
            // butOpen
            // 
            this.butOpen.Location = new Point(157, 3);
            this.butOpen.Name = "butOpen";
            this.butOpen.Size = new Size(94, 23);
            this.butOpen.TabIndex = 7;
            this.butOpen.Text = "&Open";
            this.butOpen.UseVisualStyleBackColor = true;
            this.butOpen.Click += new EventHandler(this.butOpen_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(314, 69);
            this.label4.Name = "label4";
            this.label4.Size = new Size(20, 13);
            this.label4.TabIndex = 9;
            this.label4.Text = "kB";
            // 
            // textSize
            // 
            this.textSize.Enabled = false;
            this.textSize.Location = new Point(239, 65);
            this.textSize.Name = "textSize";
            this.textSize.Size = new Size(73, 20);
            this.textSize.TabIndex = 8;
            this.textSize.TextChanged += new EventHandler(this.textSize_TextChanged);
            this.textSize.Leave += new EventHandler(this.textSize_Leave);
            this.textSize.KeyPress += new KeyPressEventHandler(this.textSize_KeyPress);
            // 
            // slideQuality
            // 
            this.slideQuality.Location = new Point(291, 32);
            this.slideQuality.Maximum = 100;
            this.slideQuality.Minimum = 1;
            this.slideQuality.Name = "slideQuality";
            this.slideQuality.Size = new Size(167, 45);
            this.slideQuality.TabIndex = 4;
            this.slideQuality.TickFrequency = 10;
            this.slideQuality.Value = 90;
            this.slideQuality.MouseLeave += new EventHandler(this.slideQuality_MouseLeave);
            this.slideQuality.ValueChanged += new EventHandler(this.slideQuality_ValueChanged);
            this.slideQuality.MouseUp += new MouseEventHandler(this.slideQuality_MouseUp);
            // 
            // numericQuality
            // 
            this.numericQuality.Location = new Point(239, 35);
            this.numericQuality.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericQuality.Name = "numericQuality";
            this.numericQuality.Size = new Size(46, 20);
            this.numericQuality.TabIndex = 2;
            this.numericQuality.Value = new decimal(new int[] { 90, 0, 0, 0 });
            this.numericQuality.ValueChanged += new EventHandler(this.numericQuality_ValueChanged);
            this.numericQuality.Leave += new EventHandler(this.numericQuality_Leave);
            this.numericQuality.KeyPress += new KeyPressEventHandler(this.numericQuality_KeyPress);
            this.numericQuality.MouseUp += new MouseEventHandler(this.numericQuality_MouseUp);
            // 
            // radioSize
            // 
            this.radioSize.AutoSize = true;
            this.radioSize.Location = new Point(159, 66);
            this.radioSize.Name = "radioSize";
            this.radioSize.Size = new Size(79, 17);
            this.radioSize.TabIndex = 1;
            this.radioSize.Text = "by max size";
            this.radioSize.UseVisualStyleBackColor = true;
            this.radioSize.CheckedChanged += new EventHandler(this.radioSize_CheckedChanged);
            // 
            // radioQuality
            // 
            this.radioQuality.AutoSize = true;
            this.radioQuality.Checked = true;
            this.radioQuality.Location = new Point(159, 35);
            this.radioQuality.Name = "radioQuality";
            this.radioQuality.Size = new Size(69, 17);
            this.radioQuality.TabIndex = 0;
            this.radioQuality.TabStop = true;
            this.radioQuality.Text = "by quality";
            this.radioQuality.UseVisualStyleBackColor = true;
            this.radioQuality.CheckedChanged += new EventHandler(this.radioQuality_CheckedChanged);
            // 
            // butPreview
            // 
            this.butPreview.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.butPreview.AutoSize = true;
            this.butPreview.Cursor = Cursors.Hand;
            this.butPreview.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Underline, GraphicsUnit.Point, ((byte)(0)));
            this.butPreview.ForeColor = Color.Blue;
            this.butPreview.Location = new Point(577, 9);
            this.butPreview.Name = "butPreview";
            this.butPreview.Size = new Size(45, 13);
            this.butPreview.TabIndex = 11;
            this.butPreview.Text = "Preview";
            this.butPreview.Visible = false;
            this.butPreview.Click += new EventHandler(this.butPreview_Click);
            // 
            // labelStats
            // 
            this.labelStats.AutoEllipsis = true;
            this.labelStats.AutoSize = true;
            this.labelStats.Location = new Point(317, 9);
            this.labelStats.MaximumSize = new Size(254, 15);
            this.labelStats.Name = "labelStats";
            this.labelStats.Size = new Size(65, 13);
            this.labelStats.TabIndex = 12;
            this.labelStats.Text = "Compressed";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
            this.label1.AutoSize = true;
            this.label1.ForeColor = SystemColors.ControlDarkDark;
            this.label1.Location = new Point(572, 349);
            this.label1.Name = "label1";
            this.label1.Size = new Size(63, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "fenrorix.example";
            this.label1.TextAlign = ContentAlignment.BottomRight;
            // 
            // MainWin
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(634, 366);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelStats);
            this.Controls.Add(this.butPreview);
            this.Controls.Add(this.panel4);
            this.Controls.Add(this.panelRight);
            this.Controls.Add(this.panelLeft);
            this.Controls.Add(this.labelFilename);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new Size(650, 404);
            this.Name = "MainWin";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FenroRix VJC";
            this.Load += new EventHandler(this.MainWin_Load);
            this.FormClosing += new FormClosingEventHandler(this.MainWin_FormClosing);
            this.Resize += new EventHandler(this.MainWin_Resize);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.slideQuality)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericQuality)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The picture boxes auto-size to their image, so the panels' AutoScroll shows scrollbars
        /// when a picture is larger than its panel.
        /// </summary>
        private void MainWin_Load(object sender, EventArgs e) {
            jpf = new JpegFuncts();
            pba = new PictureBox();
            pba.SizeMode = PictureBoxSizeMode.AutoSize;
            panelLeft.Controls.Add(pba);
            // The picture covers the panel, so its own mouse events drive the panning.
            pba.MouseDown += new MouseEventHandler(this.panelLeft_MouseDown);
            pba.MouseMove += new MouseEventHandler(this.panelLeft_MouseMove);
            pbb = new PictureBox();
            pbb.SizeMode = PictureBoxSizeMode.AutoSize;
            panelRight.Controls.Add(pbb);
            // Queued window messages are processed first. MainWin_Resize is then called directly
            // because its handler was attached after ClientSize was set, so the panels have not
            // yet been split by it.
            Application.DoEvents();
            MainWin_Resize(this, EventArgs.Empty);
            // This is a separate provider so its icon can sit 20 pixels past the size box, which
            // leaves room for the kB label just to its right.
            sizeError = new ErrorProvider();
            sizeError.BlinkStyle = ErrorBlinkStyle.NeverBlink;
            sizeError.SetIconAlignment(textSize, ErrorIconAlignment.MiddleRight);
            sizeError.SetIconPadding(textSize, 20);
        }

        private ErrorProvider sizeError;

        /// <summary>
        /// Mirrors the left panel's scroll onto the right one. Math.Min keeps the value within the
        /// right picture's width or height, since a scroll value past the scrollable range is
        /// rejected.
        /// </summary>
        private void panelLeft_Scroll(object sender, ScrollEventArgs e) {
            if(e.ScrollOrientation == ScrollOrientation.VerticalScroll) {
                panelRight.VerticalScroll.Value = Math.Min(e.NewValue, pbb.Height);
            }
            else {
                panelRight.HorizontalScroll.Value = Math.Min(e.NewValue, pbb.Width);
            }
        }

        /// <summary>
        /// Returns pointcount evenly spaced values that start at begin2 and stop short of end.
        /// begin is only tested against zero: 0 starts the series at 1, and any other value starts
        /// it at 0. For example, pointcount 4, begin 0 and end 9 give a step of 8/4 = 2 and the
        /// series 1, 3, 5, 7.
        /// </summary>
        private long[] spectrumCreate(int pointcount, int begin, int end) {
            long[] ret = new long[pointcount];

            long begin2;
            if(begin == 0) begin2 = 1;
            else begin2 = 0;

            for(int f = 0; f < pointcount; f++) {
                ret[f] = (long)(begin2 + f * ((float)(end - begin2) / pointcount));
            }

            return ret;
        }

        /// <summary>
        /// Scores how alike two bitmaps are, from 0 to 100. Both are locked over the first bitmap's
        /// bounds and the same byte count is copied from each, so the second must be at least as
        /// large and use the same pixel layout.
        /// </summary>
        private double imageCoefficient(Bitmap first, Bitmap second) {
            Rectangle bounds = new Rectangle(0, 0, first.Width, first.Height);
            BitmapData one = first.LockBits(bounds, ImageLockMode.ReadWrite, first.PixelFormat);
            BitmapData two = second.LockBits(bounds, ImageLockMode.ReadWrite, second.PixelFormat);

            // The byte count is the row stride times the height, so row padding bytes are compared
            // as well.
            Int32 imagebytes = Math.Abs(one.Stride) * first.Height;
            byte[] firstarray = new byte[imagebytes];
            byte[] secondarray = new byte[imagebytes];

            Marshal.Copy(one.Scan0, firstarray, 0, imagebytes);
            Marshal.Copy(two.Scan0, secondarray, 0, imagebytes);

            double sum = 0;
            for(int f = 0; f < firstarray.Length; f++) {                    
                sum += Math.Abs(firstarray[f] - secondarray[f]);
            }
            // With d as the mean difference scaled to 0..1, the following steps give 50 +
            // 50·cos(πd). So d = 0 gives 100, d = 0.5 gives 50, d = 1 gives 0, and d = 0.1 gives
            // 97.553.
            sum /= imagebytes * 255.0;
            sum *= Math.PI;
            sum -= Math.PI / 2;
            sum = Math.Sin(sum);
            sum += 1;
            sum *= 50;
            sum = 100 - sum;
            sum = Math.Round(sum, 3);

            first.UnlockBits(one);
            second.UnlockBits(two);

            return sum;
                }

        private void MainWin_Resize(object sender, EventArgs e) {
            // At the minimum width of 650, (650 − 17) / 2 = 316 in integer math, so each panel is
            // 301 wide and the right panel starts at 319. This leaves a gap of 6 after the left
            // panel, which ends at 313.
            panelLeft.Width = panelRight.Width = (Width - 17)/2-15;
            panelRight.Left = (Width - 17)/2+3;
            labelStats.Left = panelRight.Left - 3;
        }

        /// <summary>
        /// The reverse of panelLeft_Scroll: the right panel's scroll is copied to the left panel,
        /// clamped to the original picture's size.
        /// </summary>
        private void panelRight_Scroll(object sender, ScrollEventArgs e) {
            if(e.ScrollOrientation == ScrollOrientation.VerticalScroll)
                panelLeft.VerticalScroll.Value = Math.Min(e.NewValue, pba.Height);				
            else
                panelLeft.HorizontalScroll.Value = Math.Min(e.NewValue, pba.Width);				
        }

        /// <summary>
        /// The two ValueChanged handlers copy each other's value. Neither control raises
        /// ValueChanged when given its current value, so this does not loop. Neither handler
        /// encodes, so dragging the slider does not compress at every step.
        /// </summary>
        private void numericQuality_ValueChanged(object sender, EventArgs e) {
            slideQuality.Value = (int)numericQuality.Value;
        }

        private void slideQuality_ValueChanged(object sender, EventArgs e) {
            numericQuality.Value = slideQuality.Value;
        }

        /// <summary>
        /// Only this radio's handler encodes, and it runs on every switch. Switching to size mode
        /// therefore starts a search if the size box already holds a number.
        /// </summary>
        private void radioQuality_CheckedChanged(object sender, EventArgs e) {
            slideQuality.Enabled = radioQuality.Checked;
            numericQuality.Enabled = radioQuality.Checked;
            encode(false);
        }

        /// <summary>
        /// The unit index is the whole part of the base-1024 logarithm. For example, 1536 bytes
        /// gives log 1.058, so index 1, and 1536/1024 = 1.5 gives "1.5kB".
        /// </summary>
        private string bytesToReadable(long bytes) {
            string[] orders={"B", "kB", "MB", "GB", "TB", "PB"};
            int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double number = Math.Round(bytes / Math.Pow(1024, order), 1);
            return number.ToString()+orders[order];
        }

        private void radioSize_CheckedChanged(object sender, EventArgs e) {
            textSize.Enabled = radioSize.Checked;
        }

        private void panelLeft_MouseDown(object sender, MouseEventArgs e) {
            // The start point is taken in screen coordinates. AutoScrollPosition reports negative
            // offsets, so it is negated to store the scroll offset as a positive value.
            clickPosition = ((Control)sender).PointToScreen(e.Location);
            scrollPosition.X = -panelLeft.AutoScrollPosition.X;
            scrollPosition.Y = -panelLeft.AutoScrollPosition.Y;
        }

        private Point clickPosition;
        private Point scrollPosition;

        /// <summary>
        /// Moving with the left button held pans the left panel by the pointer's distance from
        /// where the drag started. Screen coordinates are used because the picture, and with it
        /// the coordinates of its events, moves as the panel scrolls.
        /// </summary>
        private void panelLeft_MouseMove(object sender, MouseEventArgs e) {
            if(e.Button == MouseButtons.Left) {
                Point mouse = ((Control)sender).PointToScreen(e.Location);
                panelLeft.AutoScrollPosition = new Point(scrollPosition.X + clickPosition.X - mouse.X, scrollPosition.Y + clickPosition.Y - mouse.Y);
            }
        }

        private void butExit_Click(object sender, EventArgs e) {
            // Application.Exit raises FormClosing, where the worker threads are stopped.
            Application.Exit();
        }

        private void checkPreview_CheckedChanged(object sender, EventArgs e) {
            // Unchecking shows the Preview link for manual encoding. Checking it again encodes
            // right away.
            butPreview.Visible = !checkPreview.Checked;
            if(checkPreview.Checked) encode(false);
        }

        /// <summary>
        /// overridepreview is true only from the Preview link. Quality mode compresses
        /// synchronously. In size mode, Open and Save are disabled until the search thread
        /// re-enables them, and text that does not parse as a number in the current culture does
        /// nothing.
        /// </summary>
        private void encode(bool overridepreview) {
            if(imageloaded && (checkPreview.Checked || overridepreview)) {
                try {
                    if(radioQuality.Checked) {
                        stopSearch();
                        encodeByQuality();
                    }
                    else {
                        double size;
                        if(Double.TryParse(textSize.Text, out size)) {
                            butOpen.Enabled = false;
                            butSave.Enabled = false;
                            numdots = 0;

                            stopSearch();
                            // ParameterizedThreadStart passes an object, so the lambda unboxes it
                            // back to the size in kB.
                            sizeThread = new Thread(new ParameterizedThreadStart((o) => encodeBySize((double)o)));
                            sizeThread.Start(size);
                        }
                    }
                }
                catch(NoValidCompressionException) {
                    sizeError.SetError(textSize, "No quality value is available for this size.");
                    butOpen.Enabled = true;
                    if(dotsThread != null && dotsThread.IsAlive)
                        dotsThread.Abort();
                    labelStats.Text = "Not compressed";
                }
                catch(Exception e) {
                    errorDisplay("There was a problem compressing the image." + Environment.NewLine +
                        "Message:" + Environment.NewLine +
                        e.Message);

                    sizeError.SetError(textSize, "");
                    Console.WriteLine(e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Only one encoding runs at a time, so a newer request stops a running size search and
        /// its dots before either can write encoded or the labels.
        /// </summary>
        private void stopSearch() {
            if(dotsThread != null && dotsThread.IsAlive)
                dotsThread.Abort();
            if(sizeThread != null && sizeThread.IsAlive) {
                sizeThread.Abort();
                sizeThread.Join();
            }
        }

        /// <summary>
        /// Runs on the UI thread. The previous preview is disposed before it is replaced. Because
        /// the image is read from encoded, that stream must stay open while pbb shows it.
        /// </summary>
        private void encodeByQuality() {
            jpf.CompressionLevel = (long)numericQuality.Value;
            encoded = jpf.compressToMemory(workingimage);
            if(pbb.Image != null) pbb.Image.Dispose();
            pbb.Image = Image.FromStream(encoded);

            updateStats(currentfilesize, encoded.Length);

            panelRight.BorderStyle = BorderStyle.None;
            butOpen.Enabled = true;
            butSave.Enabled = true;
        }

        /// <summary>
        /// A path that does not exist does nothing. The file is decoded, copied into a new Bitmap
        /// and closed by the using block, and the scroll bars are reset before the new picture
        /// appears.
        /// </summary>
        private void populateImage(string filename) {
            try {
                FileInfo fi = new FileInfo(filename);
                if(fi.Exists) {
                    using(Image file = Image.FromFile(filename))
                        workingimage = new Bitmap(file);
                    panelLeft.VerticalScroll.Value = 0;
                    panelLeft.HorizontalScroll.Value = 0;
                    panelRight.VerticalScroll.Value = 0;
                    panelRight.HorizontalScroll.Value = 0;
                    // The panel shows its own copy, so the file is not held open and the old
                    // picture is released.
                    if(pba.Image != null) pba.Image.Dispose();
                    pba.Image = new Bitmap(workingimage);
                    currentfilesize = fi.Length;
                    // For example, 153600 bytes is shown as "Original (150kB)".
                    double filesize = Math.Round(currentfilesize / 1024.0, 1);
                    currentfilename = fi.Name;
                    Text = currentfilename+" - FenroRix VJC";
                    labelFilename.Text = "Original (" + filesize + "kB)";
                    // Marking the image as saved means the first successful size search adds the
                    // "Unsaved" suffix. Encoding by quality does not change it.
                    currentsaved = true;
                    imageloaded = true;
                    panelLeft.BorderStyle = BorderStyle.None;
                    encode(false);
                }
            }
            catch(Exception e) {
                errorDisplay("Something went wrong opening that file." + Environment.NewLine +
                    "Make sure you have access to it and it is a valid image."+Environment.NewLine+
                    "Message:" + Environment.NewLine +
                    e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        private void errorDisplay(string message) {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        private void butOpen_Click(object sender, EventArgs e) {
            OpenFileDialog openfile = new OpenFileDialog();
            openfile.CheckFileExists = true;
            openfile.CheckPathExists = true;
            openfile.Filter = "Image files|*.bmp; *.gif; *.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi; *.png; *.tiff; *.tif|JPEG images|*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi|Bitmap images|*.bmp|GIF images|*.gif|PNG images|*.png|TIFF images|*.tiff; *.tif|All files|*.*";
            openfile.FilterIndex = 0;
            openfile.Multiselect = false;
            if(openfile.ShowDialog() == DialogResult.OK) populateImage(openfile.FileName);
        }

        /// <summary>
        /// Runs on its own thread until aborted. Each tick goes through Invoke, so the label and
        /// numdots are touched only on the UI thread, and the next tick comes 300 ms later.
        /// </summary>
        private void dots() {
            while(true) {
                this.Invoke(new MethodInvoker(() => {
                    labelStats.Text = "Working " + dotsarray[numdots];
                    numdots++;
                    numdots %= dotsarray.Length;
                }));
                Thread.Sleep(300);
            }
        }

        private System.Threading.Thread sizeThread;
        private System.Threading.Thread dotsThread;

        /// <summary>
        /// Runs on sizeThread. insize is in kB, so 150 becomes a 153600-byte target. Only a success
        /// re-enables Save. Either outcome re-enables Open.
        /// </summary>
        private void encodeBySize(double insize) {
            try {
                dotsThread = new Thread(dots);
                dotsThread.Start();

                long size = (long)(insize * 1024);

                // The cast holds because populateImage stores only Bitmaps in workingimage.
                long quality = jpf.sizeToQuality((Bitmap)workingimage, size);
                jpf.CompressionLevel = quality;
                encoded = jpf.compressToMemory(workingimage);
                // The dots thread ends first, so a "Working" update it queued cannot follow the
                // result.
                if(dotsThread != null && dotsThread.IsAlive)
                    dotsThread.Abort();
                dotsThread.Join();
                this.Invoke(new MethodInvoker(() => {
                    if(pbb.Image != null) pbb.Image.Dispose();
                    pbb.Image = Image.FromStream(encoded);
                    updateStats(currentfilesize, encoded.Length);
                    // Showing the quality that was found raises only ValueChanged, which does not
                    // encode, so no second compression starts.
                    numericQuality.Value = slideQuality.Value = (int)quality;
                    textSize.ForeColor = Color.Black;
                    panelRight.BorderStyle = BorderStyle.None;
                    butSave.Enabled = true;
                    updateOriginal(false);
                    sizeError.SetError(textSize, "");
                    butOpen.Enabled = true;
                    butSave.Enabled = true;
                }));
            }
            catch(NoValidCompressionException) {
                if(dotsThread!=null && dotsThread.IsAlive)
                    dotsThread.Abort();
                dotsThread.Join();
                this.Invoke(new MethodInvoker(() => {
                    sizeError.SetError(textSize, "No quality value is available for this size.");
                    butOpen.Enabled = true;
                    labelStats.Text = "Not compressed";
                }));
            }
        }

        /// <summary>
        /// Sizes are shown in kB to one decimal place, and the sign comes from the rounded
        /// difference. For example, 204800 bytes re-encoded to 51200 gives "Compressed (50kB,
        /// -150kB)".
        /// </summary>
        private void updateStats(long currentsize, long encodedsize) {
            double encodedsized = Math.Round(encodedsize / 1024.0, 1);
            double difference = Math.Round((encodedsize - currentsize) / 1024.0, 1);
            labelStats.Text = "Compressed (" + encodedsized + "kB, " + (difference > 0 ? "+" + Math.Abs(difference) : "-" + Math.Abs(difference)) + "kB)";
        }

        private void butPreview_Click(object sender, EventArgs e) {
            encode(true);
        }

        private void butSave_Click(object sender, EventArgs e) {
            SaveFileDialog savefile = new SaveFileDialog();
            savefile.AddExtension = true;
            savefile.DefaultExt = ".jpg";
            savefile.Filter = "JPEG images|*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi|All files|*.*";
            savefile.OverwritePrompt = true;
            savefile.Title = "Save image";
            if(savefile.ShowDialog() == DialogResult.OK) {
                try {
                    // FileMode.Create replaces any existing file. GetBuffer can return more bytes
                    // than were written, so the write is bounded by encoded.Length.
                    using(FileStream fs = new FileStream(savefile.FileName, FileMode.Create, FileAccess.Write)) {
                        fs.Write(encoded.GetBuffer(), 0, (int)encoded.Length);
                    }

                    // A successful write drops the "Unsaved" suffix.
                    updateOriginal(true);
                }
                catch(Exception ex) {
                    errorDisplay("There was a problem saving the image." + Environment.NewLine +
                        "Message:" + Environment.NewLine +
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// The label changes only when the saved state differs from currentsaved. A new image sets
        /// currentsaved to true, so the first search on it marks the label Unsaved.
        /// </summary>
        private void updateOriginal(bool saved) {
            if(saved != currentsaved) {
                double currentsized = Math.Round(currentfilesize / 1024.0, 1);
                labelFilename.Text = "Original (" + currentsized + "kB)" + (saved ? "" : " - Unsaved");
                // Flipping here is the same as storing saved, since the two were just found to
                // differ.
                currentsaved = !currentsaved;
            }
        }

        /// <summary>
        /// Quality is encoded when the user finishes changing it: on mouse release, on Enter, or
        /// when the box loses focus.
        /// </summary>
        private void slideQuality_MouseUp(object sender, MouseEventArgs e) {
            encode(false);
        }

        private void numericQuality_MouseUp(object sender, MouseEventArgs e) {
            encode(false);
        }

        private void numericQuality_KeyPress(object sender, KeyPressEventArgs e) {
            // '\r' is the character that the Enter key produces.
            if(e.KeyChar == '\r') encode(false);
        }

        private void numericQuality_Leave(object sender, EventArgs e) {
            encode(false);		
        }

        /// <summary>
        /// Enter starts a new search only when the size text differs from the last one searched.
        /// </summary>
        private void textSize_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == '\r')
                if (!textSize.Text.Equals(sizelast)){
                    sizelast = textSize.Text;
                    encode(false);
                }
        }

        private void textSize_Leave(object sender, EventArgs e) {
            if(!textSize.Text.Equals(sizelast)) {
                sizelast = textSize.Text;
                encode(false);
            }
        }

        /// <summary>
        /// Only the first dropped file is used, and its extension is checked again before loading.
        /// </summary>
        private void panelLeft_DragDrop(object sender, DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] files=(string[])e.Data.GetData(DataFormats.FileDrop);
                if(validateExtension(files[0]))
                    populateImage(files[0]);				
            }
        }

        /// <summary>
        /// Checks if the extension belongs to a supported format.
        /// </summary>
        /// <param name="filename">Filename string.</param>
        /// <returns>True if supported.</returns>
        private bool validateExtension(string filename) {
            // Path.GetExtension returns the extension with its leading dot, for example ".PNG",
            // which is matched case-insensitively against the listed formats.
            string extension=Path.GetExtension(filename);
            return Regex.IsMatch(extension, ".bmp|.gif|.jpg|.jpeg|.jpe|.jif|.jfif|.jfi|.png|.tiff|.tif", RegexOptions.IgnoreCase);
        }

        private void panelLeft_DragEnter(object sender, DragEventArgs e) {
            // The effect is left unset for other data, so the drop is refused and DragDrop does
            // not fire.
            if(e.Data.GetDataPresent(DataFormats.FileDrop) && validateExtension(((string[])e.Data.GetData(DataFormats.FileDrop))[0])) {
                e.Effect = DragDropEffects.Copy;
            }
        }

        private void slideQuality_MouseLeave(object sender, EventArgs e) {
            Focus();
        }

        /// <summary>
        /// Both threads are foreground threads, and dots loops until aborted. They are stopped here
        /// so that neither keeps the process alive or calls Invoke on a closing form.
        /// </summary>
        private void MainWin_FormClosing(object sender, FormClosingEventArgs e) {
            if(sizeThread != null && sizeThread.IsAlive)
                sizeThread.Abort();
            if(dotsThread != null && dotsThread.IsAlive)
                dotsThread.Abort();
        }

        private void textSize_TextChanged(object sender, EventArgs e) {

        }
    }
}
