/*
 * Shows a rounded, captionless message window in black with white text, with either one OK button
 * or a pair of yes/no style buttons. The static Show methods build an instance through a private
 * constructor, which lays out the message as a centred label or, when scrolling is asked for, as a
 * read-only scrolling text box. They then add the buttons, run the window modally, map the result
 * to a bool and dispose the window. Buttons and keys both end the dialog by setting DialogResult,
 * and the dialogType field decides which keys ProcessCmdKey accepts. ShowPending instead shows the
 * window modelessly and returns it, so the caller can close it through Cancel.
 */
using Ixtelin.Core;
using Ixtelin.InGame;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;


namespace Ixtelin.Emily.Common
{
    public class RzMessageBox : RzUtilWin
    {
        /// <summary>
        /// Layout offsets in pixels for placing the message area and the buttons; the message area
        /// gives up two header heights, the footer and the caption from the client height.
        /// </summary>
        private const int DEFAULT_CAPTION_HEIGHT = 30;
        private const int DEFAULT_HEADER_HEIGHT = 20;
        private const int DEFAULT_FOOTER_HEIGHT = 47;

        /// <summary>
        /// Only one of these two is created: the label for plain messages, or the text box when
        /// scrolling is asked for.
        /// </summary>
        Label msgBoxL;
        TextBox msgBoxT;
        ButtonExImageB yesButton;
        /// <summary>
        /// Holds the OK button in OK dialogs and the right-hand, No-style button in yes/no dialogs,
        /// so the yes button can be placed relative to it.
        /// </summary>
        ButtonExImageB noOKButton;

        private enum RzDialogType
        {
            RzOKDialog,
            RzYESNODialog
        }

        /// <summary>
        /// Set by the factory methods right after construction and read by ProcessCmdKey to decide
        /// which keys close the window.
        /// </summary>
        private RzDialogType dialogType = RzDialogType.RzOKDialog;

        public static void ShowOK(string msg)
        {
            ShowOK(msg, false);
        }

        public static void ShowOK(string msg, bool sizeable)
        {
            ShowOK(msg, sizeable, false);
        }

        /// <summary>
        /// The bool from ShowDialog is dropped, since an OK dialog never yields DialogResult.Yes
        /// and would always report false.
        /// </summary>
        public static void ShowOK(string msg, bool sizeable, bool scroller)
        {
            ShowDialog(RzDialogType.RzOKDialog, msg, sizeable, scroller);
        }

        public static bool ShowYESNO(string msg)
        {
            return ShowYESNO(msg, false);
        }

        public static bool ShowYESNO(string msg, bool sizeable)
        {
            return ShowYESNO(msg, sizeable, false);
        }

        /// <summary>
        /// Returns true only when the user picks the yes button or presses Y or Enter; No, N,
        /// Escape and closing the window all give false.
        /// </summary>
        public static bool ShowYESNO(string msg, bool sizeable, bool scroller)
        {
            return ShowDialog(RzDialogType.RzYESNODialog, msg, sizeable, scroller);
        }

        /// <summary>
        /// Always sizeable and scrolling, with the two given captions; a null caption falls back to
        /// Yes or No.
        /// </summary>
        public static bool ShowButtons(string msg, string buttonYes, string buttonNo)
        {
            return ShowDialog(RzDialogType.RzYESNODialog, msg, true, true, buttonYes, buttonNo);
		}

        /// <summary>
        /// Lets whoever holds a ShowPending window close it from code; the window then reports
        /// Cancel.
        /// </summary>
        public DialogResult Cancel()
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
            return this.DialogResult;
        }

        /// <summary>
        /// Show is modeless, so the call returns at once; the caller owns the returned window and
        /// is expected to close it, for example through Cancel. This constructor gives a fixed-size
        /// window with a label.
        /// </summary>
        public static RzMessageBox ShowPending(string message)
        {
            RzMessageBox mbox = new RzMessageBox(message);
            
            mbox.dialogType = RzDialogType.RzOKDialog;
            mbox.AddOKButton(@"Working...");
            mbox.Show();
            return mbox; 
        }
        /// <summary>
        /// dlogType picks the buttons; in OK dialogs buttonYes becomes the caption of the single
        /// button.
        /// </summary>
        private static bool ShowDialog(RzDialogType dlogType, string msg, bool sizeable, bool scroller, string buttonYes = null, string buttonNo = null)
        {
            bool dialogResult = false;

            RzMessageBox mbox =  new RzMessageBox(msg,sizeable,scroller);
            
            mbox.dialogType = dlogType;

            switch (dlogType)
            {
                case RzDialogType.RzOKDialog:
                    // A caller that gives no caption gets the "OK" default.
                    mbox.AddOKButton(buttonYes ?? "OK");
                    break;
                case RzDialogType.RzYESNODialog:
                    // A caller that gives no captions gets the "Yes"/"No" defaults.
                    mbox.AddYesNoButtons(buttonYes ?? "Yes", buttonNo ?? "No");
                    break;
                default:
                    break;
            }
            // Blocks until a button or key sets DialogResult or the window is closed.
            DialogResult dr = mbox.ShowDialog();
            // Anything but Yes, including OK, No and Cancel, maps to false.
            dialogResult = DialogResult.Yes == dr;
            // A window shown with ShowDialog is hidden rather than disposed when it closes, so it
            // has to be disposed here.
            mbox.Dispose();
            mbox = null;
            return dialogResult;
        }

        private RzMessageBox(string msg)
        {
            Initialize(msg, false, false);
        }

        private RzMessageBox(string msg, bool sizeable, bool scroller)
        {
            Initialize(msg, sizeable, scroller);
        }

        /// <summary>
        /// Both constructors end here; this sets the window style, wires the events and builds the
        /// message control, but adds no buttons, which the caller adds afterwards.
        /// </summary>
        private void Initialize(string msg, bool sizeable, bool scroller)
        {
            this.FormStyle = CoreFormStyle.RoundedShadow;
            this.IsCaptionVisible = false;

            IsSizeable = sizeable;
            // The resize gripper is shown only when the window can be resized.
            IsGripperVisible = IsSizeable;
            StartPosition = FormStartPosition.CenterScreen;

            this.Activated += RzMessageBox_Activated;
            this.Deactivate += RzMessageBox_Deactivate;
            this.Load += RzMessageBox_Load;
            this.Validating += RzMessageBox_Validating;
            this.Validated += RzMessageBox_Validated;

          // The window icon is taken from the file of this assembly, read from its file path.
          string strFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
          this.Icon = Icon.ExtractAssociatedIcon(strFilePath);


            // Layout is held until every control is set up, so the window is laid out only once.
            SuspendLayout();

            if (scroller)
            {

                msgBoxT = new TextBox();
                msgBoxT.ReadOnly = true;
                msgBoxT.Multiline = true;
                msgBoxT.Text = msg;
                // Clearing the selection keeps the read-only text from opening highlighted.
                msgBoxT.SelectedText = "";
                msgBoxT.SelectionStart = 0;
                msgBoxT.SelectionLength = 0;
                msgBoxT.Cursor = null;
                msgBoxT.BackColor = System.Drawing.Color.Black;
                msgBoxT.ForeColor = System.Drawing.Color.White;
                msgBoxT.BorderStyle = BorderStyle.FixedSingle;
                // Anchoring to all four sides lets the message area grow and shrink with a
                // sizeable window.
                msgBoxT.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // Width leaves 20 pixels and height leaves 117; for a 379 by 322 client area the
                // box is 359 by 205, placed at (10, 60) below the caption and header.
                msgBoxT.Size = new System.Drawing.Size(this.ClientSize.Width - DEFAULT_HEADER_HEIGHT,
                                                         this.ClientSize.Height - DEFAULT_HEADER_HEIGHT - DEFAULT_HEADER_HEIGHT - DEFAULT_FOOTER_HEIGHT - DEFAULT_CAPTION_HEIGHT);
                msgBoxT.Location = new System.Drawing.Point(10, DEFAULT_HEADER_HEIGHT + DEFAULT_CAPTION_HEIGHT + 10);
                msgBoxT.TextAlign = HorizontalAlignment.Left;
                msgBoxT.ScrollBars = ScrollBars.Vertical;
                Controls.Add(msgBoxT);
            }
            else
            {
                msgBoxL = new Label();
                msgBoxL.Text = msg;
                msgBoxL.BackColor = System.Drawing.Color.Black;
                msgBoxL.ForeColor = System.Drawing.Color.White;
                msgBoxL.BorderStyle = BorderStyle.FixedSingle;
                msgBoxL.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                msgBoxL.Size = new System.Drawing.Size(this.ClientSize.Width - DEFAULT_HEADER_HEIGHT,
                                                         this.ClientSize.Height - DEFAULT_HEADER_HEIGHT - DEFAULT_HEADER_HEIGHT - DEFAULT_FOOTER_HEIGHT - DEFAULT_CAPTION_HEIGHT);
                msgBoxL.Location = new System.Drawing.Point(10, DEFAULT_HEADER_HEIGHT + DEFAULT_CAPTION_HEIGHT + 10);
                msgBoxL.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // Keeps the current font family, style and unit but sets the size to 14.
                msgBoxL.Font = new System.Drawing.Font(msgBoxL.Font.Name, 14, msgBoxL.Font.Style, msgBoxL.Font.Unit);
                Controls.Add(msgBoxL);
            }
            ResumeLayout();
        }

        /// <summary>
        /// Runs before the focused control sees the key; returning true consumes the key, while
        /// unhandled keys go on to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {

            // KeyCode strips modifiers, so Shift+Y or Ctrl+Enter count the same as Y or Enter.
            KeyEventArgs kea = new KeyEventArgs(keyData);

            bool dialog_handled = false;

            switch (dialogType)
            {
                case RzDialogType.RzOKDialog:
                    if (kea.KeyCode == Keys.Enter)
                    {
                        // Setting DialogResult on a modal window closes it, just as the buttons
                        // do.
                        DialogResult = DialogResult.OK;    
                        dialog_handled = true;
                    }
                    break;
                case RzDialogType.RzYESNODialog:
                    if (kea.KeyCode == Keys.Y || kea.KeyCode == Keys.Enter)
                    {
                        DialogResult = DialogResult.Yes;
                        dialog_handled = true;
                    }

                    // Escape reports Cancel rather than No, but ShowDialog maps both to false.
                    if (kea.KeyCode == Keys.Escape || kea.KeyCode == Keys.Cancel)
                    {
                        DialogResult = DialogResult.Cancel;
                        dialog_handled = true;
                    }
                    if (kea.KeyCode == Keys.N)
                    {
                        DialogResult = DialogResult.No;
                        dialog_handled = true;
                    }
                    break;
                default:
                    break;
            }

            return dialog_handled ? dialog_handled : base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// AddNoButton has to run before the yes button is placed, because the yes button sits 8
        /// pixels left of the No button's left edge. Both buttons are anchored to the bottom right,
        /// so they stay together on resize.
        /// </summary>
        private void AddYesNoButtons(string buttonYes = "Yes", string buttonNo = "No")
        {
            yesButton = new ButtonExImageB();
            AddNoButton(buttonNo);

            yesButton.Text = buttonYes;
            yesButton.ForeColor = System.Drawing.Color.White;
            yesButton.Location = new System.Drawing.Point(noOKButton.Left - yesButton.Width - 8, this.ClientSize.Height - (DEFAULT_FOOTER_HEIGHT + yesButton.Height) / 2); 
            yesButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            yesButton.MouseClick += yesButton_Click;
            Controls.Add(yesButton);
        }

        private void AddNoButton(string buttonNo = "No")
        {
            noOKButton = new ButtonExImageB();

            noOKButton.Text = buttonNo;
            noOKButton.ForeColor = System.Drawing.Color.White;
            // Placed 10 pixels from the right edge and centred in the footer band; with a 322-high
            // client area and a 23-high button, y is 322 - (47 + 23) / 2 = 287, using integer
            // division.
            noOKButton.Location = new System.Drawing.Point(this.ClientSize.Width - noOKButton.Width - 10, this.ClientSize.Height - (DEFAULT_FOOTER_HEIGHT + noOKButton.Height) / 2); 
            noOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            noOKButton.MouseClick += noButton_Click;
            Controls.Add(noOKButton);
        }

        /// <summary>
        /// Gives the single button its caption and wires it to report OK; ShowPending uses this
        /// too, with its own caption.
        /// </summary>
        private void AddOKButton(string buttonText = "OK")
        {
            noOKButton = new ButtonExImageB();

            noOKButton.Text = buttonText;
            noOKButton.ForeColor = System.Drawing.Color.White;
            noOKButton.Location = new System.Drawing.Point(this.ClientSize.Width - noOKButton.Width - 10, this.ClientSize.Height - (DEFAULT_FOOTER_HEIGHT + noOKButton.Height) / 2); 
            noOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            noOKButton.MouseClick += okButton_Click;
            Controls.Add(noOKButton);
        }


        /// <summary>
        /// Each handler only sets DialogResult, which in a modal window ends ShowDialog.
        /// </summary>
        private void okButton_Click(object sender, MouseEventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void noButton_Click(object sender, MouseEventArgs e)
        {
            this.DialogResult = DialogResult.No;
        }

        private void yesButton_Click(object sender, MouseEventArgs e)
        {
            this.DialogResult = DialogResult.Yes;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RzMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.ClientSize = new System.Drawing.Size(379, 322);
            this.Name = "RzMessageBox";
            this.Activated += RzMessageBox_Activated;
            this.Deactivate += RzMessageBox_Deactivate;
            this.Load += RzMessageBox_Load;
            this.Validating += RzMessageBox_Validating;
            this.Validated += RzMessageBox_Validated;
            this.ResumeLayout(false);

        }

        private void RzMessageBox_Load(object sender, EventArgs e)
        {
            // Load and Activated mark the window and all its child controls for repainting.
            this.Invalidate(true);

        }

        private void RzMessageBox_Activated(object sender, EventArgs e)
        {
            this.Invalidate(true);
        }

        private void RzMessageBox_Deactivate(object sender, EventArgs e)
        {

        }

        private void RzMessageBox_Validated(object sender, EventArgs e)
        {

        }

        private void RzMessageBox_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }
    }
}
