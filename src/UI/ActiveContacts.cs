/*
 * Shows one row per ISite given to the constructor: the main contact is the row text, the site's
 * Name goes in the Type column, and the site object goes in the row's Tag. A mouse-down records
 * the row and point under the cursor. A double-click then uses them to lay a drop-down of
 * registered site names, or a text box, over the clicked cell. The multiline box holds the
 * selected row's additional contacts. The Sites property collects every row's Tag.
 */
namespace xJuick.UI {
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Drawing;
    using xJuick.Sites;

    public class ActiveContacts : Form {
        private System.ComponentModel.IContainer components;

        private ListView listContacts;

        private ColumnHeader columnName;

        private ColumnHeader columnType;

        private Label lblLine;

        private Button btnCancel;

        private Button btnOK;

        private Button btnAdd;

        private ImageList imageList;

        private TextBox tbContacts;

        private Label lblAdditionalContacts;

        /// <summary>
        /// Row under the last mouse-down, or null if the press missed every row; every editor
        /// handler writes to this row.
        /// </summary>
        private ListViewItem li;

        private int X;

        private int Y;

        private String subItemText;

        /// <summary>
        /// Column found by the hit-test in listContacts_DoubleClick; 0 is the Name column, whose
        /// sub-item 0 is the row text itself.
        /// </summary>
        private int subItemSelected;

        private TextBox editBox = new TextBox();

        private ComboBox cmbBox = new ComboBox();

        private ISite[] currentSites;

        /// <summary>
        /// Row whose additional contacts tbContacts currently shows, so its site can take the
        /// edited text when selection moves on.
        /// </summary>
        private ListViewItem prevItem;

        private String defaultName = "name@domain.com";

        public ActiveContacts(ISite[] currentSites) {
            this.InitializeComponent();

            this.currentSites = currentSites;

            // Both editors are children of listContacts, so their Location uses the list's client
            // coordinates, taken from column widths and item bounds.
            this.editBox.Size = new Size(0, 0);
            this.editBox.Location = new Point(0, 0);
            this.listContacts.Controls.AddRange(new Control[] { this.editBox });
            this.editBox.KeyPress += new KeyPressEventHandler(this.editBox_EditOver);
            this.editBox.LostFocus += new EventHandler(this.editBox_FocusOver);
            this.editBox.BackColor = Color.LightYellow;
            this.editBox.BorderStyle = BorderStyle.Fixed3D;
            this.editBox.Hide();
            this.editBox.Text = "";

            // These are the keys cmbBox_CmbSelected later looks up in SitesManager.Sites.
            foreach (KeyValuePair<String, ISite> key in SitesManager.Sites) {
                this.cmbBox.Items.Add(key.Key);
            }

            this.cmbBox.Size = new Size(0, 0);
            this.cmbBox.Location = new Point(0, 0);
            this.listContacts.Controls.AddRange(new Control[] { this.cmbBox });
            this.cmbBox.SelectedIndexChanged += new EventHandler(this.cmbBox_CmbSelected);
            this.cmbBox.LostFocus += new EventHandler(this.cmbBox_CmbFocusOver);
            this.cmbBox.KeyPress += new KeyPressEventHandler (this.cmbBox_CmbKeyPress);
            this.cmbBox.BackColor = Color.LightYellow;
            this.cmbBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbBox.Hide();

            this.listContacts.MouseDown += new MouseEventHandler(this.listContacts_MouseDown);
            this.listContacts.DoubleClick += new EventHandler(listContacts_DoubleClick);

            for (int x = 0, len = currentSites.Length; x < len; x++)
            {
                this.AddItem (currentSites[x]);
            }
        }

        private void AddItem(ISite site)
        {
            ListViewItem item = new ListViewItem (site.MainContact);
            item.SubItems.Add (site.Name);
            item.Tag = site;
            item.ImageIndex = 0;
            this.listContacts.Items.Add (item);
        }

        /// <summary>
        /// Compares the text ordinally with every other row's text, skipping li itself. For rows
        /// "a@x" and "b@x", renaming the second to "a@x" shows a warning and changes neither the
        /// cell nor the site.
        /// </summary>
        private void SetMainContact()
        {
            String text = editBox.Text;

            for (int x = 0, len = listContacts.Items.Count; x < len; x++) {
                if (listContacts.Items[x].Text.Equals(text) && listContacts.Items[x] != this.li)
                {
                    MessageBox.Show("Такой контакт уже есть. :P", "[xJuick] Редактирование контактов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            this.li.SubItems[this.subItemSelected].Text = text;
            ((ISite)li.Tag).MainContact = text;
        }

        /// <summary>
        /// Enter and Escape only close the drop-down; the choice was already applied on selection,
        /// so Escape does not undo it.
        /// </summary>
        private void cmbBox_CmbKeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == '\r' || e.KeyChar == 27) {
                this.cmbBox.Hide();
            }
        }

        /// <summary>
        /// The label changes before the same-type check, so re-picking the current type only
        /// relabels. Otherwise a fresh instance from CreateDefaultInstance takes over the old main
        /// contact and the same additional-contacts array. Because prevItem points at the row
        /// rather than the site, later tbContacts edits reach the new instance.
        /// </summary>
        private void cmbBox_CmbSelected(object sender, EventArgs e) {
            int index = cmbBox.SelectedIndex;

            if (index >= 0) {
                String txt = cmbBox.Items[index].ToString();

                if (!SitesManager.Sites.ContainsKey(txt))
                    return;

                this.li.SubItems[this.subItemSelected].Text = txt;

                ISite oldSite = (ISite)this.li.Tag;

                if (oldSite.Name.Equals(txt, StringComparison.InvariantCultureIgnoreCase))
                    return;

                String main = oldSite.MainContact;
                String[] other = oldSite.AdditionalContacts;
                ISite newSite = (ISite)SitesManager.Sites[txt].CreateDefaultInstance();
                newSite.AdditionalContacts = other;
                newSite.MainContact = main;

                this.li.Tag = newSite;
            }
        }

        private void cmbBox_CmbFocusOver(object sender, EventArgs e) {
            this.cmbBox.Hide();
        }

        private void editBox_FocusOver(object sender, EventArgs e)
        {
            this.SetMainContact();
            this.editBox.Hide();
        }

        private void editBox_EditOver(Object sender, KeyPressEventArgs e) {
            if (e.KeyChar == '\r') {
                this.SetMainContact();
                this.editBox.Hide();
            }
            // Escape puts the cell's text back before hiding, since hiding the focused box calls
            // SetMainContact through its lost-focus handler.
            if (e.KeyChar == 27) {
                this.editBox.Text = this.subItemText;
                this.editBox.Hide();
            }
        }

        /// <summary>
        /// Walks column edges against the X saved on mouse-down, using strict comparisons. With
        /// Name at 143 pixels, X = 50 gives column 0. X = 200 fails the first test, moves the range
        /// to (143, 286) and gives column 1. If no range matches, subItemSelected keeps its earlier
        /// value.
        /// </summary>
        private void listContacts_DoubleClick(Object sender, EventArgs e) {
            int width1 = this.X;
            int width2 = 0;
            int width3 = listContacts.Columns[0].Width;
            int i;
            for (i = 0; i < listContacts.Columns.Count; i++) {
                if (width1 > width2 && width1 < width3) {
                    this.subItemSelected = i;
                    break;
                }
                width2 = width3;
                width3 = width3 + listContacts.Columns[i].Width;
            }

            this.subItemText = li.SubItems[this.subItemSelected].Text;

            String columnText = this.listContacts.Columns[this.subItemSelected].Text;

            // The editor is chosen by header text, which must match columnType.Text from
            // InitializeComponent.
            if (columnText == "Type") {
                this.cmbBox.Size = new Size(this.listContacts.Columns[this.subItemSelected].Width, this.li.Bounds.Bottom - this.li.Bounds.Top);
                this.cmbBox.Location = new Point(width2, this.li.Bounds.Y);
                this.cmbBox.Show ();
                this.cmbBox.Text = this.subItemText;
                this.cmbBox.SelectAll ();
                this.cmbBox.Focus ();
            } else {
                this.editBox.Size = new Size(width3 - width2, this.li.Bounds.Bottom - this.li.Bounds.Top);
                this.editBox.Location = new Point(width2, this.li.Bounds.Y);
                this.editBox.Show();
                this.editBox.Text = this.subItemText;
                this.editBox.SelectAll();
                this.editBox.Focus();
            }
        }

        /// <summary>
        /// MouseDown fires before DoubleClick, which is how the double-click handler gets its row
        /// and point.
        /// </summary>
        private void listContacts_MouseDown(Object sender, MouseEventArgs e) {
            this.li = listContacts.GetItemAt(e.X, e.Y);

            this.X = e.X;
            this.Y = e.Y;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            this.AddItem (SitesManager.CreateDefaultSiteInstance ());
        }

        /// <summary>
        /// Delete acts only on the first selected row and refuses while fewer than two rows exist,
        /// so one main contact remains. The row is removed only on Yes.
        /// </summary>
        private void listContacts_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete && this.listContacts.SelectedItems.Count != 0) {
                if (listContacts.Items.Count < 2)
                {
                    MessageBox.Show("Нельзя удалить ВАЩЕ все главные контакты." + Environment.NewLine + "Ничего ж работать не будет :)", "[xJuick] Должен остаться хотя бы один", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                DialogResult result = MessageBox.Show("Ты уверен в том, что делаешь? Хочешь удалить этот контакт?" + Environment.NewLine + listContacts.SelectedItems[0].Text, "[xJuick] Подтверждение удаления одного из главных контактов", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Yes) {
                    listContacts.Items.Remove(listContacts.SelectedItems[0]);
                    this.tbContacts.Text = "";
                }
            }
        }

        /// <summary>
        /// Saves the box into prevItem's site before showing the new selection. Lines are split on
        /// Environment.NewLine, empty entries are dropped, and each entry is trimmed. For example,
        /// "a@x\r\n  b@y \r\n\r\n" becomes ["a@x", "b@y"]. A line of only spaces is not empty
        /// before trimming, so it stays as an empty string.
        /// </summary>
        private void listContacts_SelectedIndexChanged(object sender, EventArgs e) {
            if (prevItem != null) {
                String[] addedContacts = this.tbContacts.Text.Split (new String[] { Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

                for (int x = 0, len = addedContacts.Length; x < len; x++)
                {
                    addedContacts[x] = addedContacts[x].Trim ();
                }

                ((ISite)prevItem.Tag).AdditionalContacts = addedContacts;
            }

            if (listContacts.SelectedItems.Count == 0) {
                tbContacts.Text = "";
                prevItem = null;
                return;
            }

            ISite item = (ISite)this.listContacts.SelectedItems[0].Tag;

            tbContacts.Text = "";
            for (int x = 0, len = item.AdditionalContacts.Length; x < len; x++) {
                this.tbContacts.AppendText (item.AdditionalContacts[x] + Environment.NewLine);
            }

            prevItem = listContacts.SelectedItems[0];
        }

        /// <summary>
        /// Built from every row's Tag in list order, so added rows, removed rows and type swaps all
        /// show up here.
        /// </summary>
        public ISite[] Sites
        {
            get
            {
                int c = this.listContacts.Items.Count;
                ISite[] sites = new ISite[c];

                for (int x = 0; x < c; x++)
                {
                    sites[x] = (ISite)this.listContacts.Items[x].Tag;
                }

                return sites;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Saves the box into the shown row's site, as a selection change would.
            this.listContacts_SelectedIndexChanged(this, EventArgs.Empty);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ActiveContacts));
            this.listContacts = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnType = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.lblLine = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.tbContacts = new System.Windows.Forms.TextBox();
            this.lblAdditionalContacts = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listContacts
            // 
            this.listContacts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listContacts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnType});
            this.listContacts.FullRowSelect = true;
            this.listContacts.GridLines = true;
            this.listContacts.Location = new System.Drawing.Point(5, 4);
            this.listContacts.Name = "listContacts";
            this.listContacts.Size = new System.Drawing.Size(208, 176);
            this.listContacts.SmallImageList = this.imageList;
            this.listContacts.TabIndex = 0;
            this.listContacts.UseCompatibleStateImageBehavior = false;
            this.listContacts.View = System.Windows.Forms.View.Details;
            this.listContacts.SelectedIndexChanged += new System.EventHandler(this.listContacts_SelectedIndexChanged);
            this.listContacts.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listContacts_KeyDown);
            // 
            // columnName
            // 
            this.columnName.Text = "Name";
            this.columnName.Width = 143;
            // 
            // columnType
            // 
            this.columnType.Text = "Type";
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "jabberProtocol.ico");
            // 
            // lblLine
            // 
            this.lblLine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblLine.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblLine.Location = new System.Drawing.Point(-7, 207);
            this.lblLine.Name = "lblLine";
            this.lblLine.Size = new System.Drawing.Size(416, 2);
            this.lblLine.TabIndex = 1;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(316, 212);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(235, 212);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "APPLY";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAdd.Image = ((System.Drawing.Image)(resources.GetObject("btnAdd.Image")));
            this.btnAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAdd.Location = new System.Drawing.Point(146, 181);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(66, 23);
            this.btnAdd.TabIndex = 9;
            this.btnAdd.Text = "Add new";
            this.btnAdd.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // tbContacts
            // 
            this.tbContacts.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbContacts.Location = new System.Drawing.Point(219, 29);
            this.tbContacts.Multiline = true;
            this.tbContacts.Name = "tbContacts";
            this.tbContacts.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbContacts.Size = new System.Drawing.Size(172, 151);
            this.tbContacts.TabIndex = 10;
            // 
            // lblAdditionalContacts
            // 
            this.lblAdditionalContacts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAdditionalContacts.AutoSize = true;
            this.lblAdditionalContacts.Location = new System.Drawing.Point(218, 9);
            this.lblAdditionalContacts.Name = "lblAdditionalContacts";
            this.lblAdditionalContacts.Size = new System.Drawing.Size(100, 13);
            this.lblAdditionalContacts.TabIndex = 11;
            this.lblAdditionalContacts.Text = "Additional contacts:";
            // 
            // ActiveContacts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(396, 241);
            this.Controls.Add(this.lblAdditionalContacts);
            this.Controls.Add(this.tbContacts);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblLine);
            this.Controls.Add(this.listContacts);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActiveContacts";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Active Contacts";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
