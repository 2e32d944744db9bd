/*
 * Decodes a file of length-prefixed Base64 strings into a sortable, searchable list shown in a
 * Windows Forms window. Button1_Click walks the file record by record: it reads a compressed
 * length prefix, decodes that many Base64 characters as UTF-8 text, and adds a row holding the
 * record's start offset and text to LV. Selecting an LV row shows its full text in TextBox2.
 * Button3_Click fills LV2 with the rows whose text contains a search term, each tagged with its LV
 * item, so picking a hit selects and scrolls to that row. Clicking an LV column header toggles the
 * sort order, using Lv_Cols to remember each column's data type and current order; Form1_Load must
 * set the data types before the first click.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace SmartDecoder
{
    public class Form1 : Form
    {
        [STAThread()]
        public static void Main()
        {
            // Runs the form through the project's default Form1 instance, so the message loop ends
            // when that instance closes.
            Application.Run(SmartDecoder.My.MyProject.Forms.Form1);
        }

        public Form1()
        {
            // The handler is attached before InitializeComponent, so Form1_Load is wired before
            // the form can ever load.
            base.Load += new EventHandler(Form1_Load);
            __ENCList.Add(new WeakReference(this));
            // One ColData per LV column (ID, Value), indexed by column number. Being structs, the
            // elements start as Order None and DataType Text until Form1_Load sets them.
            Lv_Cols = new ColData[2];
            //This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Only the designer container is disposed here; the child controls are released
                // through the base Form disposal below.
                if (!(this.components == null))
                    this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        //Required by the Windows Form Designer
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.LV = new ListView();
            this.ColumnHeader1 = new ColumnHeader();
            this.ColumnHeader2 = new ColumnHeader();
            this.ProgressBar1 = new ProgressBar();
            this.Button1 = new Button();
            this.Button2 = new Button();
            this.GroupBox1 = new GroupBox();
            this.TextBox1 = new TextBox();
            this.TextBox2 = new TextBox();
            this.Label1 = new Label();
            this.GroupBox2 = new GroupBox();
            this.LV2 = new ListView();
            this.ColumnHeader3 = new ColumnHeader();
            this.ColumnHeader4 = new ColumnHeader();
            this.TextBox3 = new TextBox();
            this.Button3 = new Button();
            this.GroupBox1.SuspendLayout();
            this.GroupBox2.SuspendLayout();
            this.SuspendLayout();
            //
            //LV
            //
            this.LV.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.LV.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
		this.ColumnHeader1,
		this.ColumnHeader2
	});
            this.LV.Font = new System.Drawing.Font("Courier New", 9.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(178)));
            this.LV.FullRowSelect = true;
            this.LV.HideSelection = false;
            this.LV.Location = new System.Drawing.Point(6, 108);
            this.LV.MultiSelect = false;
            this.LV.Name = "LV";
            this.LV.Size = new System.Drawing.Size(402, 144);
            this.LV.TabIndex = 2;
            this.LV.UseCompatibleStateImageBehavior = false;
            this.LV.View = System.Windows.Forms.View.Details;
            //
            //ColumnHeader1
            //
            this.ColumnHeader1.Text = "ID";
            this.ColumnHeader1.Width = 81;
            //
            //ColumnHeader2
            //
            this.ColumnHeader2.Text = "Value";
            this.ColumnHeader2.Width = 366;
            //
            //ProgressBar1
            //
            this.ProgressBar1.Location = new System.Drawing.Point(90, 80);
            this.ProgressBar1.Name = "ProgressBar1";
            this.ProgressBar1.Size = new System.Drawing.Size(312, 18);
            this.ProgressBar1.TabIndex = 3;
            //
            //Button1
            //
            this.Button1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Button1.Location = new System.Drawing.Point(6, 72);
            this.Button1.Name = "Button1";
            this.Button1.Size = new System.Drawing.Size(75, 30);
            this.Button1.TabIndex = 4;
            this.Button1.Text = "Decode";
            //
            //Button2
            //
            this.Button2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.Button2.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Button2.Font = new System.Drawing.Font("Courier New", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(178)));
            this.Button2.Location = new System.Drawing.Point(588, 27);
            this.Button2.Name = "Button2";
            this.Button2.Size = new System.Drawing.Size(36, 21);
            this.Button2.TabIndex = 5;
            this.Button2.Text = "...";
            //
            //GroupBox1
            //
            this.GroupBox1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.GroupBox1.Controls.Add(this.TextBox1);
            this.GroupBox1.Controls.Add(this.Button2);
            this.GroupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.GroupBox1.Location = new System.Drawing.Point(6, 6);
            this.GroupBox1.Name = "GroupBox1";
            this.GroupBox1.Size = new System.Drawing.Size(636, 60);
            this.GroupBox1.TabIndex = 6;
            this.GroupBox1.TabStop = false;
            this.GroupBox1.Text = " Stream File ";
            //
            //TextBox1
            //
            this.TextBox1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.TextBox1.Location = new System.Drawing.Point(12, 27);
            this.TextBox1.Name = "TextBox1";
            this.TextBox1.ReadOnly = true;
            this.TextBox1.Size = new System.Drawing.Size(570, 21);
            this.TextBox1.TabIndex = 6;
            this.TextBox1.Text = "D:\\SmartAssembly  String Decoder\\decodeme.dat";
            //
            //TextBox2
            //
            this.TextBox2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.TextBox2.Font = new System.Drawing.Font("Courier New", 11.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(178)));
            this.TextBox2.Location = new System.Drawing.Point(6, 258);
            this.TextBox2.Multiline = true;
            this.TextBox2.Name = "TextBox2";
            this.TextBox2.ReadOnly = true;
            this.TextBox2.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TextBox2.Size = new System.Drawing.Size(402, 138);
            this.TextBox2.TabIndex = 7;
            //
            //Label1
            //
            this.Label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.Label1.Location = new System.Drawing.Point(408, 80);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(180, 19);
            this.Label1.TabIndex = 8;
            this.Label1.Text = "String found : ";
            this.Label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            //GroupBox2
            //
            this.GroupBox2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.GroupBox2.Controls.Add(this.LV2);
            this.GroupBox2.Controls.Add(this.TextBox3);
            this.GroupBox2.Controls.Add(this.Button3);
            this.GroupBox2.Location = new System.Drawing.Point(414, 102);
            this.GroupBox2.Name = "GroupBox2";
            this.GroupBox2.Size = new System.Drawing.Size(228, 294);
            this.GroupBox2.TabIndex = 9;
            this.GroupBox2.TabStop = false;
            this.GroupBox2.Text = " Search ";
            //
            //LV2
            //
            this.LV2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.LV2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
		this.ColumnHeader3,
		this.ColumnHeader4
	});
            this.LV2.FullRowSelect = true;
            this.LV2.HideSelection = false;
            this.LV2.Location = new System.Drawing.Point(12, 54);
            this.LV2.MultiSelect = false;
            this.LV2.Name = "LV2";
            this.LV2.Size = new System.Drawing.Size(204, 228);
            this.LV2.TabIndex = 2;
            this.LV2.UseCompatibleStateImageBehavior = false;
            this.LV2.View = System.Windows.Forms.View.Details;
            //
            //ColumnHeader3
            //
            this.ColumnHeader3.Text = "List Index";
            this.ColumnHeader3.Width = 101;
            //
            //ColumnHeader4
            //
            this.ColumnHeader4.Text = "ID";
            this.ColumnHeader4.Width = 77;
            //
            //TextBox3
            //
            this.TextBox3.Location = new System.Drawing.Point(12, 24);
            this.TextBox3.Name = "TextBox3";
            this.TextBox3.Size = new System.Drawing.Size(162, 21);
            this.TextBox3.TabIndex = 1;
            //
            //Button3
            //
            this.Button3.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Button3.Location = new System.Drawing.Point(180, 23);
            this.Button3.Name = "Button3";
            this.Button3.Size = new System.Drawing.Size(30, 23);
            this.Button3.TabIndex = 0;
            this.Button3.Text = "GO";
            //
            //Form1
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(8, 14);
            this.ClientSize = new System.Drawing.Size(646, 399);
            this.Controls.Add(this.GroupBox2);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.TextBox2);
            this.Controls.Add(this.GroupBox1);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.ProgressBar1);
            this.Controls.Add(this.LV);
            this.Font = new System.Drawing.Font("Courier New", 9.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(178)));
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MinimumSize = new System.Drawing.Size(654, 426);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Smart Decoder";
            this.GroupBox1.ResumeLayout(false);
            this.GroupBox1.PerformLayout();
            this.GroupBox2.ResumeLayout(false);
            this.GroupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        //Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Moving the SelectedIndexChanged and ColumnClick handlers from the old list to the new
        /// one means that InitializeComponent's assignment is what wires LV's events.
        /// </summary>
        internal virtual ListView LV {
            get { return _LV; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set {
                if ((_LV != null)) {
                    _LV.SelectedIndexChanged -= LV_SelectedIndexChanged;
                    _LV.ColumnClick -= LV_ColumnClick;
                }
                _LV = value;
                if ((_LV != null)) {
                    _LV.SelectedIndexChanged += LV_SelectedIndexChanged;
                    _LV.ColumnClick += LV_ColumnClick;
                }
            }
        }
        [AccessedThroughProperty("LV")]
        private ListView _LV;
        internal virtual ProgressBar ProgressBar1 {
            get { return _ProgressBar1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _ProgressBar1 = value; }
        }
        [AccessedThroughProperty("ProgressBar1")]
        private ProgressBar _ProgressBar1;
        internal virtual ColumnHeader ColumnHeader1 {
            get { return _ColumnHeader1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _ColumnHeader1 = value; }
        }
        [AccessedThroughProperty("ColumnHeader1")]
        private ColumnHeader _ColumnHeader1;
        internal virtual ColumnHeader ColumnHeader2 {
            get { return _ColumnHeader2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _ColumnHeader2 = value; }
        }
        [AccessedThroughProperty("ColumnHeader2")]
        private ColumnHeader _ColumnHeader2;
        /// <summary>
        /// The setter moves the Click handler to the new button, so the designer assignment in
        /// InitializeComponent wires Decode.
        /// </summary>
        internal virtual Button Button1 {
            get { return _Button1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set {
                if ((_Button1 != null)) {
                    _Button1.Click -= Button1_Click;
                }
                _Button1 = value;
                if ((_Button1 != null)) {
                    _Button1.Click += Button1_Click;
                }
            }
        }
        [AccessedThroughProperty("Button1")]
        private Button _Button1;
        internal virtual Button Button2 {
            get { return _Button2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set {
                if ((_Button2 != null)) {
                    _Button2.Click -= Button2_Click;
                }
                _Button2 = value;
                if ((_Button2 != null)) {
                    _Button2.Click += Button2_Click;
                }
            }
        }
        [AccessedThroughProperty("Button2")]
        private Button _Button2;
        internal virtual GroupBox GroupBox1 {
            get { return _GroupBox1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _GroupBox1 = value; }
        }
        [AccessedThroughProperty("GroupBox1")]
        private GroupBox _GroupBox1;
        internal virtual TextBox TextBox1 {
            get { return _TextBox1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _TextBox1 = value; }
        }
        [AccessedThroughProperty("TextBox1")]
        private TextBox _TextBox1;
        internal virtual TextBox TextBox2 {
            get { return _TextBox2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _TextBox2 = value; }
        }
        [AccessedThroughProperty("TextBox2")]
        private TextBox _TextBox2;
        internal virtual Label Label1 {
            get { return _Label1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _Label1 = value; }
        }
        [AccessedThroughProperty("Label1")]
        private Label _Label1;
        internal virtual GroupBox GroupBox2 {
            get { return _GroupBox2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _GroupBox2 = value; }
        }
        [AccessedThroughProperty("GroupBox2")]
        private GroupBox _GroupBox2;
        internal virtual Button Button3 {
            get { return _Button3; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set {
                if ((_Button3 != null)) {
                    _Button3.Click -= Button3_Click;
                }
                _Button3 = value;
                if ((_Button3 != null)) {
                    _Button3.Click += Button3_Click;
                }
            }
        }
        [AccessedThroughProperty("Button3")]
        private Button _Button3;
        internal virtual TextBox TextBox3 {
            get { return _TextBox3; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _TextBox3 = value; }
        }
        [AccessedThroughProperty("TextBox3")]
        private TextBox _TextBox3;
        internal virtual ColumnHeader ColumnHeader3 {
            get { return _ColumnHeader3; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _ColumnHeader3 = value; }
        }
        [AccessedThroughProperty("ColumnHeader3")]
        private ColumnHeader _ColumnHeader3;
        internal virtual ColumnHeader ColumnHeader4 {
            get { return _ColumnHeader4; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set { _ColumnHeader4 = value; }
        }
        [AccessedThroughProperty("ColumnHeader4")]
        private ColumnHeader _ColumnHeader4;
        /// <summary>
        /// Both selection changes and plain clicks in LV2 lead to the matching LV item, so a hit
        /// that is already selected can still be clicked to jump back to it.
        /// </summary>
        internal virtual ListView LV2 {
            get { return _LV2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set {
                if ((_LV2 != null)) {
                    _LV2.SelectedIndexChanged -= LV2_SelectedIndexChanged;
                    _LV2.Click -= LV2_Click;
                }
                _LV2 = value;
                if ((_LV2 != null)) {
                    _LV2.SelectedIndexChanged += LV2_SelectedIndexChanged;
                    _LV2.Click += LV2_Click;
                }
            }
        }
        [AccessedThroughProperty("LV2")]
        private ListView _LV2;
        /// <summary>
        /// Per-column sort state for LV, read and updated by LV_ColumnClick and reset by each new
        /// decode.
        /// </summary>
        private ColData[] Lv_Cols;

        private void Button2_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                this.TextBox1.Text = dialog.FileName;
            // The dialog is disposed whether or not a file was chosen; TextBox1 is read-only, so
            // this dialog is the only way to change the path.
            dialog.Dispose();
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            // Only the first two key bytes are ever read; their sum is what gets XORed into
            // keyOffset.
            byte[] cryptKey = new byte[] {
		0,
		0,
		0,
		0,
		0,
		0,
		0,
		0
	};
            // Declared outside the record loop, so keyOffset carries over from one record to the
            // next.
            int keyOffset = 0;
            int offset;
            StreamReader file;

            // A blank or whitespace-only path stops here, before any list or button state is
            // changed.
            if (Operators.CompareString(this.TextBox1.Text.Trim(), string.Empty, false) == 0) {
                Interaction.MsgBox("Select the stream file first !", MsgBoxStyle.Critical, null);
                return;
            }
            try {
                // Opening errors (missing file, no access) are caught and reported with a generic
                // message, leaving the form untouched.
                file = new StreamReader(this.TextBox1.Text);
            }
            catch (Exception ex) {
                ProjectData.SetProjectError(ex);
                Interaction.MsgBox("An error has occured !", MsgBoxStyle.Critical, null);
                ProjectData.ClearProjectError();
                return;
            }

            this.LV.BeginUpdate();
            this.LV.Items.Clear();
            // The buttons, LV and the search box stay disabled while Application.DoEvents runs in
            // the loop, so the user cannot start a second decode or sort halfway through.
            this.Button1.Enabled = false;
            this.Button2.Enabled = false;
            this.LV.Enabled = false;
            this.Label1.Text = string.Empty;
            this.TextBox2.Text = string.Empty;
            // Search hits point at LV items that were just cleared, so they are removed too.
            this.LV2.Items.Clear();
            this.GroupBox2.Enabled = false;
            // Each column's order is reset so that the next header click sorts ascending, and with
            // the sorter removed, rows stay in file order as they are added.
            this.Lv_Cols[0].Order = Form1.OrderStyle.None;
            this.Lv_Cols[1].Order = Form1.OrderStyle.None;
            this.LV.Sorting = SortOrder.None;
            this.LV.ListViewItemSorter = null;
            // Every byte position from 0 to the last one is a possible record start; the checked
            // cast throws for files longer than int range.
            int lastOffset = checked((int)(file.BaseStream.Length - 1L));
            offset = 0;
            while (offset <= lastOffset) {
                byte[] base64Bytes;
                ListViewItem item;
                string base64Text;

                try {
                    int keyIndex = 0;
                    // The sum is computed once, before the loop. With the eight-byte key the loop
                    // runs for keyIndex 0, 2, 4 and 6, XORing that same sum in four times, and an
                    // even number of XORs with one value leaves keyOffset as it was.
                    int keySum = cryptKey[keyIndex] + cryptKey[keyIndex + 1];
                    while (keyIndex < cryptKey.Length - 1) {
                        keyOffset ^= keySum;
                        keyIndex += 2;
                    }

                    // The read position is the offset minus keyOffset, and the next offset adds
                    // keyOffset back, so the offsets shown stay in the unshifted frame. A negative
                    // position throws and is swallowed below.
                    file.BaseStream.Position = checked(offset - keyOffset);

                    int firstByte = file.BaseStream.ReadByte();
                    int stringLength = 0;

                    // Compressed length: a top bit of 0 means a one-byte length from 0 to 127; for
                    // example, 0x2A gives 42.
                    if ((firstByte & 0x80) == 0) {
                        stringLength = firstByte;
                    } else if ((firstByte & 0xC0) == 0x80) {
                        // A top-bits pattern of 10 gives a 14-bit length over two bytes; for
                        // example, 0x81 0x02 gives (1 << 8) + 2 = 258.
                        stringLength = checked(((firstByte & 0x3F) << 8) + file.BaseStream.ReadByte());
                    } else {
                        // Any other lead byte is treated as four bytes, taking its low 5 bits as
                        // the top of a 29-bit length.
                        stringLength = checked(((firstByte & 0x1F) << 24) + (file.BaseStream.ReadByte() << 16) + (file.BaseStream.ReadByte() << 8) + file.BaseStream.ReadByte());
                    }

                    base64Bytes = new byte[stringLength];
                    // The stream's Read return value is not checked, so near the end of the file
                    // the buffer can be only partly filled, leaving zero bytes at its tail.
                    file.BaseStream.Read(base64Bytes, 0, stringLength);

                    base64Text = Encoding.ASCII.GetString(base64Bytes);

                    item = new ListViewItem();
                    item.Text = offset.ToString();
                    // Bytes that are not valid Base64 throw FormatException, which the catch turns
                    // into a silent skip of this position.
                    item.SubItems.Add(string.Intern(Encoding.UTF8.GetString(Convert.FromBase64String(base64Text))));

                    this.LV.Items.Add(item);
                    // Position now sits just past the string; subtracting 1 offsets the
                    // unconditional increment at the bottom of the loop, so the next scan starts
                    // exactly at the following record.
                    offset = checked((int)file.BaseStream.Position + keyOffset - 1);
                }

                catch (Exception ex) {
                    // A failed record leaves offset unchanged, so the scan retries one byte
                    // further on. The loop therefore resynchronises on any bytes that decode
                    // cleanly.
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                try {
                    // Progress is the percentage of the file already passed; for example, offset
                    // 500 of 2000 bytes gives 25. An out-of-range value is swallowed here.
                    this.ProgressBar1.Value = checked((int)Math.Round((double)offset / file.BaseStream.Length * 100d));
                }

                catch (Exception ex) {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                // Lets the window repaint and the progress bar update during the long loop, which
                // runs on the UI thread.
                Application.DoEvents();
                offset += 1;
            }
            file.Close();
            this.LV.EndUpdate();
            this.Button1.Enabled = true;
            this.Button2.Enabled = true;
            this.LV.Enabled = true;
            this.GroupBox2.Enabled = true;
            // The count includes every position that decoded without an exception.
            this.Label1.Text = "Strings found : " + this.LV.Items.Count.ToString();
        }

        private void LV_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.LV.SelectedItems.Count == 0)
                return;
            // Column 1 holds the decoded text; the ID column is not shown here.
            this.TextBox2.Text = this.LV.SelectedItems[0].SubItems[1].Text;
        }

        private void Button3_Click(object sender, EventArgs e)
        {
            ListViewItem result;
            int index;
            string searchText;

            // Nothing happens for an empty search term or before any strings have been decoded.
            if ((Operators.CompareString(this.TextBox3.Text.Trim(), string.Empty, false) == 0) | (this.LV.Items.Count == 0))
                return;
            this.LV2.Items.Clear();
            this.LV2.BeginUpdate();
            // Both sides are lower-cased, so the InStr test is case-insensitive even though it
            // uses binary comparison.
            searchText = Strings.LCase(this.TextBox3.Text.Trim());
            int lastIndex = checked(this.LV.Items.Count - 1);
            index = 0;
            while (index <= lastIndex) {
                // InStr returns 0 when the term is absent, so any other value is a hit.
                if (!(Strings.InStr(Strings.LCase(this.LV.Items[index].SubItems[1].Text), searchText, CompareMethod.Binary) == 0)) {
                    result = new ListViewItem();
                    // The list index is the row's position at search time; re-sorting LV
                    // afterwards makes it stale, while the Tag still points at the right item.
                    result.Text = index.ToString();
                    result.SubItems.Add(this.LV.Items[index].SubItems[0].Text);
                    // The LV item itself is kept so that LV2_Click and LV2_SelectedIndexChanged
                    // can select it directly.
                    result.Tag = this.LV.Items[index];
                    this.LV2.Items.Add(result);
                }
                index += 1;
            }
            this.LV2.EndUpdate();
        }

        /// <summary>
        /// Selecting the tagged LV item raises LV_SelectedIndexChanged, which puts its text into
        /// TextBox2; because HideSelection is false, the row stays highlighted while LV2 has focus.
        /// </summary>
        private void LV2_Click(object sender, EventArgs e)
        {
            if (this.LV2.SelectedItems.Count == 0)
                return;
            ((ListViewItem)this.LV2.SelectedItems[0].Tag).Selected = true;
            ((ListViewItem)this.LV2.SelectedItems[0].Tag).EnsureVisible();
        }

        private void LV2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.LV2.SelectedItems.Count == 0)
                return;
            ((ListViewItem)this.LV2.SelectedItems[0].Tag).Selected = true;
            ((ListViewItem)this.LV2.SelectedItems[0].Tag).EnsureVisible();
        }

        /// <summary>
        /// Sets the ID column to sort as numbers and Value as text; until this runs, both would
        /// sort as text.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Lv_Cols[0].DataType = Form1.ColDataType.Numeric;
            this.Lv_Cols[1].DataType = Form1.ColDataType.Text;
        }

        /// <summary>
        /// Each click flips the clicked column between ascending and descending, starting ascending
        /// from None. The other column's stored order is left as it was.
        /// </summary>
        private void LV_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            switch (this.Lv_Cols[e.Column].Order) {
                case Form1.OrderStyle.None:
                case Form1.OrderStyle.Decending:
                    switch (this.Lv_Cols[e.Column].DataType) {
                        case Form1.ColDataType.Text:
                            this.LV.ListViewItemSorter = new ListViewItemComparerText(e.Column);
                            this.Lv_Cols[e.Column].Order = Form1.OrderStyle.Ascending;
                            break;
                        case Form1.ColDataType.Numeric:
                            this.LV.ListViewItemSorter = new ListViewItemComparerNumeric(e.Column);
                            this.Lv_Cols[e.Column].Order = Form1.OrderStyle.Ascending;
                            break;
                    }
                    break;
                case Form1.OrderStyle.Ascending:
                    switch (this.Lv_Cols[e.Column].DataType) {
                        case Form1.ColDataType.Text:
                            this.LV.ListViewItemSorter = new ListViewItemComparerDESText(e.Column);
                            this.Lv_Cols[e.Column].Order = Form1.OrderStyle.Decending;
                            break;
                        case Form1.ColDataType.Numeric:
                            this.LV.ListViewItemSorter = new ListViewItemComparerDESNumeric(e.Column);
                            this.Lv_Cols[e.Column].Order = Form1.OrderStyle.Decending;
                            break;
                    }
                    break;
            }
            // Assigning ListViewItemSorter already re-sorts the list; the explicit Sort inside
            // Begin/EndUpdate repaints it once.
            this.LV.BeginUpdate();
            this.LV.Sort();
            this.LV.EndUpdate();
        }

        /// <summary>
        /// Culture-aware, case-sensitive ordering of one sub-item's text, used for the ascending
        /// text sort.
        /// </summary>
        public class ListViewItemComparerText : IComparer
        {

            private int col;
            public ListViewItemComparerText(int column)
            {
                this.col = column;
            }
            public int Compare(object x, object y)
            {
                return string.Compare(((ListViewItem)x).SubItems[this.col].Text, ((ListViewItem)y).SubItems[this.col].Text);
            }
        }

        public class ListViewItemComparerDESText : IComparer
        {

            private int col;
            public ListViewItemComparerDESText(int column)
            {
                this.col = column;
            }
            public int Compare(object x, object y)
            {
                // Negating the string comparison reverses the order; Compare only returns small
                // values, so the checked multiply cannot overflow.
                return checked(-1 * string.Compare(((ListViewItem)x).SubItems[this.col].Text, ((ListViewItem)y).SubItems[this.col].Text));
            }
        }

        public class ListViewItemComparerNumeric : IComparer
        {

            private int col;
            public ListViewItemComparerNumeric(int column)
            {
                this.col = column;
            }
            public int Compare(object x, object y)
            {
                int returnVal = -1;
                // Conversions.ToInteger parses the ID text, which Button1_Click always writes as a
                // decimal offset; text that is not a number would throw during the sort.
                int a = Conversions.ToInteger(((ListViewItem)x).SubItems[this.col].Text);
                int b = Conversions.ToInteger(((ListViewItem)y).SubItems[this.col].Text);
                returnVal = (a.CompareTo(b));
                return returnVal;
            }
        }

        public class ListViewItemComparerDESNumeric : IComparer
        {

            private int col;
            public ListViewItemComparerDESNumeric(int column)
            {
                this.col = column;
            }
            public int Compare(object x, object y)
            {
                int returnVal = -1;
                int a = Conversions.ToInteger(((ListViewItem)x).SubItems[this.col].Text);
                int b = Conversions.ToInteger(((ListViewItem)y).SubItems[this.col].Text);
                // Multiplying by -1 reverses the ascending comparison; CompareTo on int returns
                // -1, 0 or 1 here.
                returnVal = checked((a.CompareTo(b)) * -1);
                return returnVal;
            }
        }

        /// <summary>
        /// Holds one LV column's current sort direction and how its text is compared.
        /// </summary>
        private struct ColData
        {

            public Form1.OrderStyle Order;
            public Form1.ColDataType DataType;
        }

        private enum ColDataType : int
        {
            Text,
            Numeric
        }

        /// <summary>
        /// None is the state after a decode; LV_ColumnClick treats it the same as Decending, so the
        /// next click sorts ascending.
        /// </summary>
        private enum OrderStyle : int
        {
            None,
            Ascending,
            Decending
        }

        /// <summary>
        /// Every constructed Form1 adds a weak reference here, so the list never keeps a form
        /// alive.
        /// </summary>
        private static ArrayList __ENCList = new ArrayList();
    }
}
