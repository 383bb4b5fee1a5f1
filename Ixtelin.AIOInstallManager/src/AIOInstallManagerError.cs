/*
 * Shows a borderless failure window for an InstallManager. On load it picks the detail text from
 * the manager's completion status: the unsupported-OS message for that one status and a general
 * message for any other. It also localizes the title and both buttons. OK and Cancel do the same
 * thing: they close the form and end the process with exit code 0. The window can be dragged by
 * its top 60 pixels through the same three mouse handlers the entry form uses.
 */
using Ixtelin.AIOInstallManager.Resources.Cultures;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Ixtelin.AIOInstallManager {
    public class AIOInstallManagerError : Form {
        private InstallManager pManager;
        private Point _mouseOffset;
        private bool _isMouseInCaption;
        /// <summary>
        /// Height in pixels of the top drag strip; a press at Y 60 or lower does not start a drag.
        /// </summary>
        private int _captionHeight = 60;
        private System.ComponentModel.IContainer components;
        private Button btnCancel;
        private Button btnOK;
        private Label label1;
        private Label label2;
        /// <summary>
        /// class constructor
        /// </summary>
        public AIOInstallManagerError(InstallManager theManager) {
            // Must be set before the Load handler runs, which reads the manager's completion
            // status.
            pManager = theManager;
            InitializeComponent();


            // The C# and VS way to set the icon manually
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The icon file is looked for next to the executing assembly; if it is missing, the
            // default icon stays.
            string iconFile = Path.Combine(exeFolder, "Ixtelin_Application.ico");

            if(File.Exists(iconFile)) {
                Icon = Icon.ExtractAssociatedIcon(iconFile);
            }
        }


        /// <summary>
        /// Like btnOK_Click, this ends the whole process with code 0, so neither button returns
        /// control to a caller.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) {
            this.Close();
            Application.Exit();
            Environment.Exit(0);
        }

        private void btnOK_Click(object sender, EventArgs e) {
            this.Close();
            Application.Exit();
            Environment.Exit(0);
        }

        private void label2_Click(object sender, EventArgs e) {

        }

        private void AIOInstallManagerError_Load(object sender, EventArgs e) {
            label1.Text = Resources.Cultures.Resources.ErrorText1;
            // Only UnsupportedOS gets its own message; every other status, including success,
            // falls through to the general text.
            if(pManager.CompeletionStatus == AIOInstallCompeletionStatus.UnsupportedOS) {
                label2.Text = Resources.Cultures.Resources.ErrorText3;
            } else {
                label2.Text = Resources.Cultures.Resources.ErrorText2;
            }
            btnCancel.Text = Resources.Cultures.Resources.ButtonCancel;
            btnOK.Text = Resources.Cultures.Resources.ButtonOK;
            // Overrides the designer's Gray with a darker grey once the text is localized.
            btnCancel.BackColor = Color.FromArgb(68, 68, 68);
        }

        /// <summary>
        /// Implementation of window movement by using mouse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EntryWindow_MouseDown(object sender, MouseEventArgs e) {

            if(e.Button == System.Windows.Forms.MouseButtons.Left) {
                if(e.Y < _captionHeight) {
                    // The negated press point, e.g. (-120, -20) for a press at (120, 20), is added
                    // to later cursor positions to place the form.
                    _mouseOffset = new Point(-e.X, -e.Y);
                    _isMouseInCaption = true;
                }
            }
        }

        private void EntryWindow_MouseMove(object sender, MouseEventArgs e) {
            if(_isMouseInCaption) {
                // The screen cursor plus the stored offset gives the new top-left; cursor (800,
                // 300) with offset (-120, -20) puts the form at (680, 280).
                Point mousePos = MousePosition;
                mousePos.Offset(_mouseOffset.X, _mouseOffset.Y);
                Location = mousePos;
            }
        }

        private void EntryWindow_MouseUp(object sender, MouseEventArgs e) {
            // Any release ends the drag.
            _isMouseInCaption = false;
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
            btnCancel = new Button();
            btnOK = new Button();
            label1 = new Label();
            label2 = new Label();
            SuspendLayout();
            // 
            // btnCancel
            // 
            btnCancel.BackColor = Color.Gray;
            btnCancel.FlatStyle = FlatStyle.Popup;
            btnCancel.Location = new Point(424, 220);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(128, 28);
            btnCancel.TabIndex = 0;
            btnCancel.Text = "CANCEL";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnOK
            // 
            btnOK.BackColor = Color.LimeGreen;
            btnOK.FlatStyle = FlatStyle.Popup;
            btnOK.Location = new Point(562, 220);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(128, 28);
            btnOK.TabIndex = 1;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = false;
            btnOK.Click += btnOK_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.Transparent;
            label1.Font = new Font("Microsoft Sans Serif", 10.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            label1.Location = new Point(45, 40);
            label1.Name = "label1";
            label1.Size = new Size(145, 24);
            label1.TabIndex = 2;
            label1.Text = "Installation failed";
            // 
            // label2
            // 
            label2.BackColor = Color.Transparent;
            label2.Location = new Point(45, 94);
            label2.Name = "label2";
            label2.Size = new Size(623, 91);
            label2.TabIndex = 3;
            label2.Text = "detailed message";
            label2.Click += label2_Click;
            // 
            // AIOInstallManagerError
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            ClientSize = new Size(735, 270);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            Name = "AIOInstallManagerError";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "AIOInstallmanagerError";
            Load += AIOInstallManagerError_Load;
            MouseDown += EntryWindow_MouseDown;
            MouseMove += EntryWindow_MouseMove;
            MouseUp += EntryWindow_MouseUp;
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion


    }
}
