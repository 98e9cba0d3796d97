/*
 * Shows a fixed, centered, always-on-top dialog with read-only help on command placeholders and
 * actions, closed by its single OK button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace xJuick.UI
{
    public class OptionsHelp : Form
    {
        private IContainer components;
        protected TextBox tbInfo;
        private Button btnOk;
        private Label lblLine;

        public OptionsHelp()
        {
            InitializeComponent();
            // The text is filled only after InitializeComponent, because tbInfo is created there.
            // tbInfo is protected, so a derived form can change it.
            tbInfo.Text = "A little help about command syntax:" + Environment.NewLine +
                Environment.NewLine +
                "Variables:" + Environment.NewLine +
                "%NUMBER% will be replaced to post's number, ex: #1234" + Environment.NewLine +
                "%NICK% will be replaced to user's nick, ex: @someuser" + Environment.NewLine +
                "%COMMENT% will be replaced to full comments number, ex: #1234/56" + Environment.NewLine +
                Environment.NewLine +
                "Actions:" + Environment.NewLine +
                "By default all actions are 'simple text sending/inserting', but if you'll start them from" + Environment.NewLine +
                "'http://bla.com?action=%NUMBER%' — it'll open default browser" + Environment.NewLine +
                "'xJuick://' — some internal actions, for ex:" + Environment.NewLine +
                "'xJuick://Fork/%NUMBER%' — opens new chat window with comments for post named %NUMBER%." + Environment.NewLine +
                "'xJuick://AutoFork' — turn off/on autocreation of new chats for all posts" + Environment.NewLine +
                "'xJuick://ForkDel' — turn off/on delete all 'forked' contacts" + Environment.NewLine +
                "'xJuick://Avatars' — turn off/on avatars support";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK is both AcceptButton and CancelButton and returns DialogResult.Cancel, so Enter,
        /// Escape and a click all close with the same result. lblLine is a two-pixel sunken label
        /// starting at x -60 with width 608, wider than the 487 client area, so it draws an
        /// edge-to-edge separator above the button.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbInfo = new TextBox();
            this.btnOk = new Button();
            this.lblLine = new Label();
            this.SuspendLayout();
            // 
            // tbInfo
            // 
            this.tbInfo.Location = new Point(12, 8);
            this.tbInfo.Multiline = true;
            this.tbInfo.Name = "tbInfo";
            this.tbInfo.ReadOnly = true;
            this.tbInfo.ScrollBars = ScrollBars.Vertical;
            this.tbInfo.Size = new Size(463, 217);
            this.tbInfo.TabIndex = 8;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom;
            this.btnOk.DialogResult = DialogResult.Cancel;
            this.btnOk.Location = new Point(202, 241);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 7;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // lblLine
            // 
            this.lblLine.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblLine.BorderStyle = BorderStyle.Fixed3D;
            this.lblLine.Location = new Point(-60, 232);
            this.lblLine.Name = "lblLine";
            this.lblLine.Size = new Size(608, 2);
            this.lblLine.TabIndex = 6;
            // 
            // OptionsHelp
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnOk;
            this.ClientSize = new Size(487, 272);
            this.Controls.Add(this.tbInfo);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblLine);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsHelp";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Help";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
