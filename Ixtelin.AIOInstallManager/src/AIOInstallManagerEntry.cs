/*
 * Shows a borderless window that asks the user to confirm an install run by the InstallManager
 * passed in. The constructor stores the manager, builds the controls and swaps the minimize
 * button's image on hover. The Load handler then runs the manager's pre-install check. On success
 * it fills the labels and buttons from the culture resources; on failure it only disables Install.
 * The manager's device names are listed either way. Install hides the form and hands control to
 * the manager, and Cancel ends the process. Three mouse handlers share an offset and a flag so the
 * window can be dragged by its top strip.
 */
using Ixtelin.AIOInstallManager.Properties;
using Ixtelin.AIOInstallManager.Resources.Cultures;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Ixtelin.AIOInstallManager {
    public class AIOInstallManagerEntry : Form {
        private InstallManager pManager;
        /// <summary>
        /// Holds the negated client position of the press, so adding it to the screen cursor
        /// position gives the form's new top-left corner.
        /// </summary>
        private Point _mouseOffset;
        private bool _isMouseInCaption;
        /// <summary>
        /// Height in pixels of the top strip that acts as a drag area; a press at Y 60 or lower on
        /// the form does not start a drag.
        /// </summary>
        private int _captionHeight = 60;
        private System.ComponentModel.IContainer components;
        private Button btnMini;
        private PictureBox picIcon;
        private Label labelTitle;
        public Label labelContent;
        public Label labelPrompt;
        private ListBox listBoxItem;
        private Label labelDate;
        private Button btnInstall;
        private RichTextBox richTextBox1;
        private Button btnCancel;
        private Label labelContent2;
        /// <summary>
        /// class constructor
        /// </summary>
        public AIOInstallManagerEntry(InstallManager theManager) {
            // Stored before anything else because Form_Load dereferences it; a null manager would
            // throw there.
            pManager = theManager;
            InitializeComponent();

            // The C# and VS way to set the icon manually
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The icon is looked for next to the executing assembly; if the file is absent, the
            // form keeps its default icon.
            string iconFile = Path.Combine(exeFolder, "Ixtelin_Application.ico");

            if(File.Exists(iconFile)) {
                Icon = Icon.ExtractAssociatedIcon(iconFile);
            }

            // Both hover handlers cast the sender to Button, and setBackground would throw if that
            // cast gave null.
            btnMini.MouseEnter += (o, e) => {
                setBackground(o as Button, Properties.Resources.minimize_ON);
            };

            btnMini.MouseLeave += (o, e) => {
                setBackground(o as Button, Properties.Resources.ixtelin_minimize);
            };

        }

        /// <summary>
        /// Form loaded event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Form_Load(object sender, EventArgs e) {
            // The pre-install result picks the form's mode. True replaces the designer text with
            // localized text. False keeps the designer text and blocks installing, but the window
            // is still shown with its device list.
            if(pManager.PreInstall())//验证逻辑
            {
                Text = Resources.Cultures.Resources.IxtelinInstallManager;
                labelTitle.Text = Resources.Cultures.Resources.FormTitle;
                labelContent.Text = Resources.Cultures.Resources.EntryText1;
                labelPrompt.Text = Resources.Cultures.Resources.EntryText2;
                labelContent2.Text = Resources.Cultures.Resources.EntryText7;
                // Produces the localized prefix, one space, then CreationDate as formatted by its
                // ToString.
                labelDate.Text = string.Format("{0} {1}", Resources.Cultures.Resources.EntryText3, pManager.CreationDate);
                String preText = string.Format("{0} {1} {2}", Resources.Cultures.Resources.EntryText4, Resources.Cultures.Resources.EntryText5, Resources.Cultures.Resources.EntryText6);
                richTextBox1.Text = preText;
                btnCancel.Text = Resources.Cultures.Resources.ButtonCancel;
                btnInstall.Text = Resources.Cultures.Resources.ButtonInstall;
                // The darker grey is applied only on the success path; otherwise Cancel keeps the
                // designer's DarkGray.
                btnCancel.BackColor = Color.FromArgb(68, 68, 68);
            } else {
                btnInstall.Enabled = false;
            }

            // The picture is built from the handle of the embedded icon resource rather than from
            // the icon file loaded in the constructor.
            picIcon.Image = Bitmap.FromHicon(Properties.Resources.IxtelinIcon.Handle);
            foreach(string item in pManager.DeviceNames) {
                listBoxItem.Items.Add(item);
            }

            // The form is made visible from inside its own Load handler.
            Show();
        }

        /// <summary>
        /// Install button clicked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnInstall_Click(object sender, EventArgs e) {
            // Hiding first keeps the window off screen while the manager works. The form is only
            // hidden, not closed.
            Hide();
            pManager.ProceedInstall();
        }

        /// <summary>
        /// Mini button clicked, minimize the form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnMini_Click(object sender, EventArgs e) {
            WindowState = FormWindowState.Minimized;
        }
        /// <summary>
        /// Hover effect for the buttons
        /// </summary>
        /// <param name="btn"></param>
        /// <param name="image"></param>
        private void setBackground(Button btn, Image image) {
            btn.BackgroundImage = image;
        }

        /// <summary>
        /// Implementation of window movement by using mouse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EntryWindow_MouseDown(object sender, MouseEventArgs e) {

            if(e.Button == System.Windows.Forms.MouseButtons.Left) {
                // Only a left press inside the top strip starts a drag; for example, a press at
                // (200, 30) stores the offset (-200, -30).
                if(e.Y < _captionHeight) {
                    _mouseOffset = new Point(-e.X, -e.Y);
                    _isMouseInCaption = true;
                }
            }
        }

        private void EntryWindow_MouseMove(object sender, MouseEventArgs e) {
            if(_isMouseInCaption) {
                // Uses screen coordinates; with the cursor at (900, 430) and offset (-200, -30),
                // the form moves to (700, 400), so the pressed point stays under the cursor.
                Point mousePos = MousePosition;
                mousePos.Offset(_mouseOffset.X, _mouseOffset.Y);
                Location = mousePos;
            }
        }

        private void EntryWindow_MouseUp(object sender, MouseEventArgs e) {
            // Clears the flag on any button release, so moves without a button held never drag the
            // form.
            _isMouseInCaption = false;
        }

        private void OnLinkClicked(object sender, LinkClickedEventArgs e) {

        }

        private void btnCancel_Click(object sender, EventArgs e) {
            // Environment.Exit(0) ends the process with code 0 even if other windows or threads
            // remain, so nothing after it runs.
            this.Close();
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            btnMini = new Button();
            picIcon = new PictureBox();
            labelTitle = new Label();
            labelContent = new Label();
            labelPrompt = new Label();
            listBoxItem = new ListBox();
            labelDate = new Label();
            btnInstall = new Button();
            richTextBox1 = new RichTextBox();
            btnCancel = new Button();
            labelContent2 = new Label();
            ((System.ComponentModel.ISupportInitialize)(picIcon)).BeginInit();
            SuspendLayout();
            // 
            // btnMini
            // 
            btnMini.BackColor = Color.Black;
            btnMini.BackgroundImage = Properties.Resources.ixtelin_minimize;
            btnMini.BackgroundImageLayout = ImageLayout.Stretch;
            btnMini.FlatStyle = FlatStyle.Flat;
            btnMini.ForeColor = Color.Black;
            btnMini.Location = new Point(695, 13);
            btnMini.Margin = new Padding(0);
            btnMini.Name = "btnMini";
            btnMini.Size = new Size(31, 21);
            btnMini.TabIndex = 1;
            btnMini.UseVisualStyleBackColor = false;
            btnMini.Click += btnMini_Click;
            // 
            // picIcon
            // 
            picIcon.BackColor = Color.Transparent;
            picIcon.Location = new Point(45, 42);
            picIcon.Margin = new Padding(4);
            picIcon.Name = "picIcon";
            picIcon.Size = new Size(50, 50);
            picIcon.TabIndex = 2;
            picIcon.TabStop = false;
            // 
            // labelTitle
            // 
            labelTitle.AutoSize = true;
            labelTitle.BackColor = Color.Transparent;
            labelTitle.Font = new Font("Microsoft Sans Serif", 10.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            labelTitle.ForeColor = Color.White;
            labelTitle.Location = new Point(103, 52);
            labelTitle.Margin = new Padding(4, 0, 4, 0);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new Size(287, 20);
            labelTitle.TabIndex = 3;
            labelTitle.Text = "SYNAPSE TOURNAMENT DRIVERS";
            // 
            // labelContent
            // 
            labelContent.BackColor = Color.Transparent;
            labelContent.ForeColor = Color.White;
            labelContent.Location = new Point(45, 108);
            labelContent.Margin = new Padding(4, 0, 4, 0);
            labelContent.Name = "labelContent";
            labelContent.Size = new Size(649, 45);
            labelContent.TabIndex = 4;
            labelContent.Text = "This special version of Synapse does not require an internet connection to install drivers and saved settings for your Ixtelin devices.";
            labelContent.UseMnemonic = false;
            // 
            // labelPrompt
            // 
            labelPrompt.AutoSize = true;
            labelPrompt.BackColor = Color.Transparent;
            labelPrompt.ForeColor = Color.White;
            labelPrompt.Location = new Point(45, 225);
            labelPrompt.Margin = new Padding(4, 0, 4, 0);
            labelPrompt.Name = "labelPrompt";
            labelPrompt.Size = new Size(386, 17);
            labelPrompt.TabIndex = 5;
            labelPrompt.Text = "Components for the following will be installed on this system:";
            // 
            // listBoxItem
            // 
            listBoxItem.BackColor = SystemColors.ControlText;
            listBoxItem.BorderStyle = BorderStyle.FixedSingle;
            listBoxItem.ColumnWidth = 285;
            listBoxItem.ForeColor = Color.White;
            listBoxItem.FormattingEnabled = true;
            listBoxItem.ItemHeight = 16;
            listBoxItem.Location = new Point(60, 256);
            listBoxItem.Margin = new Padding(4);
            listBoxItem.Name = "listBoxItem";
            listBoxItem.Size = new Size(634, 146);
            listBoxItem.TabIndex = 6;
            // 
            // labelDate
            // 
            labelDate.AutoSize = true;
            labelDate.BackColor = Color.Transparent;
            labelDate.ForeColor = Color.White;
            labelDate.Location = new Point(45, 406);
            labelDate.Margin = new Padding(4, 0, 4, 0);
            labelDate.Name = "labelDate";
            labelDate.Size = new Size(231, 17);
            labelDate.TabIndex = 7;
            labelDate.Text = "Installer Created: 21:45 12/02/2015";
            // 
            // btnInstall
            // 
            btnInstall.BackColor = Color.FromArgb(0, 192, 0);
            btnInstall.DialogResult = DialogResult.Yes;
            btnInstall.FlatStyle = FlatStyle.Popup;
            btnInstall.ForeColor = Color.White;
            btnInstall.Location = new Point(566, 478);
            btnInstall.Margin = new Padding(4);
            btnInstall.Name = "btnInstall";
            btnInstall.Size = new Size(128, 28);
            btnInstall.TabIndex = 8;
            btnInstall.Text = "INSTALL";
            btnInstall.UseVisualStyleBackColor = false;
            btnInstall.Click += btnInstall_Click;
            // 
            // richTextBox1
            // 
            richTextBox1.BackColor = Color.Black;
            richTextBox1.BorderStyle = BorderStyle.None;
            richTextBox1.DetectUrls = false;
            richTextBox1.ForeColor = Color.White;
            richTextBox1.Location = new Point(45, 443);
            richTextBox1.Margin = new Padding(4);
            richTextBox1.Name = "richTextBox1";
            richTextBox1.ScrollBars = RichTextBoxScrollBars.None;
            richTextBox1.Size = new Size(380, 73);
            richTextBox1.TabIndex = 9;
            richTextBox1.Text = "By clicking INSTALL, I accept the Ixtelin Software License Agreement View at www.vendor.example/sw-eula";
            richTextBox1.LinkClicked += OnLinkClicked;
            // 
            // btnCancel
            // 
            btnCancel.BackColor = Color.DarkGray;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.FlatStyle = FlatStyle.Popup;
            btnCancel.Location = new Point(429, 478);
            btnCancel.Margin = new Padding(4);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(127, 28);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "CANCEL";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += btnCancel_Click;
            // 
            // labelContent2
            // 
            labelContent2.BackColor = Color.Transparent;
            labelContent2.Location = new Point(45, 162);
            labelContent2.Name = "labelContent2";
            labelContent2.Size = new Size(649, 53);
            labelContent2.TabIndex = 11;
            labelContent2.Text = "Note: Synapse Tournament Drivers can only be installed on any Windows 7 (or higher) system, and\u00A0 will replace any pre-existing Synapse on the system.";
            // 
            // AIOInstallManagerEntry
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = new Size(735, 528);
            Controls.Add(labelContent2);
            Controls.Add(btnCancel);
            Controls.Add(richTextBox1);
            Controls.Add(btnInstall);
            Controls.Add(labelDate);
            Controls.Add(listBoxItem);
            Controls.Add(labelPrompt);
            Controls.Add(labelContent);
            Controls.Add(labelTitle);
            Controls.Add(picIcon);
            Controls.Add(btnMini);
            DoubleBuffered = true;
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            Margin = new Padding(4);
            Name = "AIOInstallManagerEntry";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Ixtelin Install manager";
            Load += Form_Load;
            MouseDown += EntryWindow_MouseDown;
            MouseMove += EntryWindow_MouseMove;
            MouseUp += EntryWindow_MouseUp;
            ((System.ComponentModel.ISupportInitialize)(picIcon)).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

    }
}
