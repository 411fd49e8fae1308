/*
 * Lists the names from DefinitionManager.Singleton and closes with DialogResult.OK once an action
 * is chosen, leaving the action in Result and the name in SelectedDefinition for the caller. The
 * buttons that need a selection follow it through UpdateButtons. After a yes/no confirmation,
 * Delete removes the definition here and then closes. Export writes the definition to a chosen
 * file and leaves the form open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter.Composer
{
    /// <summary>
    /// The document types dialog (File → Document types). It ends with the chosen action in
    /// Result; Export and Delete work here, the other actions are MainForm's.
    /// </summary>
    internal class DefinitionForm : Form
    {
        private ListBox listBoxDefinitions;
        private Label labelName;
        private TextBox textBoxName;
        private Button buttonAdd;
        private Button buttonApply;
        private Button buttonBrowse;
        private Button buttonTest;
        private Button buttonDelete;
        private Button buttonExport;
        private Button buttonClose;

        /// <summary>
        /// Fixed at construction; UpdateButtons reads it on every selection change.
        /// </summary>
        private readonly bool canApply;

        /// <summary>
        /// Add and Apply are enabled only when canApply is true: a document is open without a
        /// definition.
        /// </summary>
        internal DefinitionForm(bool canApply)
        {
            this.canApply = canApply;
            InitializeComponent();

            Result = DefinitionFormResult.None;
            foreach (string name in DefinitionManager.Singleton.DefinitionNames)
                listBoxDefinitions.Items.Add(name);
            buttonAdd.Enabled = canApply;
            // Nothing is selected yet, so Apply, Browse, Test, Delete and Export all start
            // disabled.
            UpdateButtons();

            this.Text = Dict.Singleton["document_types"];
            labelName.Text = Dict.Singleton["name"] + ":";
            buttonAdd.Text = Dict.Singleton["add"];
            buttonApply.Text = Dict.Singleton["apply"];
            buttonBrowse.Text = Dict.Singleton["browse"];
            buttonTest.Text = Dict.Singleton["test"];
            buttonDelete.Text = Dict.Singleton["delete"];
            buttonExport.Text = Dict.Singleton["export"] + "...";
            buttonClose.Text = Dict.Singleton["close"];
        }

        /// <summary>
        /// Stays None when the dialog is left with Close or Escape, since buttonClose only sets
        /// DialogResult.Cancel and never reaches End.
        /// </summary>
        internal DefinitionFormResult Result { get; private set; }

        /// <summary>
        /// The selected definition's name, or for Add the typed name.
        /// </summary>
        internal string SelectedDefinition { get; private set; }

        internal string RemovedDefinitionName { get; private set; }

        private void UpdateButtons()
        {
            bool selected = listBoxDefinitions.SelectedItem != null;
            buttonApply.Enabled = canApply && selected;
            buttonBrowse.Enabled = selected;
            buttonTest.Enabled = selected;
            buttonDelete.Enabled = selected;
            buttonExport.Enabled = selected;
        }

        /// <summary>
        /// Setting DialogResult on a form shown with ShowDialog closes it, so every call of End
        /// ends the dialog.
        /// </summary>
        private void End(DefinitionFormResult result, string definition)
        {
            Result = result;
            SelectedDefinition = definition;
            this.DialogResult = DialogResult.OK;
        }

        private void listBoxDefinitions_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            // The typed text is passed on as it is, with no check here for empty or existing
            // names.
            End(DefinitionFormResult.AddDefinition, textBoxName.Text);
        }

        private void buttonApply_Click(object sender, EventArgs e)
        {
            End(DefinitionFormResult.ApplyDefinition, (string)listBoxDefinitions.SelectedItem);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            End(DefinitionFormResult.BrowseDefinition, (string)listBoxDefinitions.SelectedItem);
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            End(DefinitionFormResult.TestDefinition, (string)listBoxDefinitions.SelectedItem);
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            string name = (string)listBoxDefinitions.SelectedItem;
            if (MessageBox.Show(string.Format(Dict.Singleton["delete_definition_question"], name), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The removal happens before the dialog closes, so the caller gets DeleteDefinition
            // for a name the manager no longer holds.
            DefinitionManager.Singleton.RemoveDefinition(name);
            RemovedDefinitionName = name;
            End(DefinitionFormResult.DeleteDefinition, name);
        }

        private void buttonExport_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.DefaultExt = "dat";
            saveFileDialog.Filter = "Data files (*.dat)|*.dat|All files (*.*)|*.*";
            // Suggests the definition's name as the file name; because DefaultExt is set, a name
            // typed without an extension gets .dat added.
            saveFileDialog.FileName = (string)listBoxDefinitions.SelectedItem;
            if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // A failing export only shows its message, and the form stays open because export
                // never calls End.
                Util.SaveJsonDataFile(saveFileDialog.FileName, DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton[(string)listBoxDefinitions.SelectedItem]));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
        }

        /// <summary>
        /// One loop lays out the five selection-dependent buttons 29 pixels apart at y = 12, 41,
        /// 70, 99 and 128, with tab indices 1 to 5. Each button is wired to the handler at the same
        /// array position, so the two arrays must keep the same order.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBoxDefinitions = new ListBox();
            this.labelName = new Label();
            this.textBoxName = new TextBox();
            this.buttonAdd = new Button();
            this.buttonApply = new Button();
            this.buttonBrowse = new Button();
            this.buttonTest = new Button();
            this.buttonDelete = new Button();
            this.buttonExport = new Button();
            this.buttonClose = new Button();
            this.SuspendLayout();
            // 
            // listBoxDefinitions
            // 
            this.listBoxDefinitions.Location = new Point(12, 12);
            this.listBoxDefinitions.Name = "listBoxDefinitions";
            this.listBoxDefinitions.Size = new Size(260, 199);
            this.listBoxDefinitions.TabIndex = 0;
            this.listBoxDefinitions.SelectedIndexChanged += new EventHandler(this.listBoxDefinitions_SelectedIndexChanged);
            // 
            // buttonApply, buttonBrowse, buttonTest, buttonDelete, buttonExport
            // 
            Button[] buttons = new Button[] { this.buttonApply, this.buttonBrowse, this.buttonTest, this.buttonDelete, this.buttonExport };
            EventHandler[] handlers = new EventHandler[] { this.buttonApply_Click, this.buttonBrowse_Click, this.buttonTest_Click, this.buttonDelete_Click, this.buttonExport_Click };
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Location = new Point(284, 12 + i * 29);
                buttons[i].Size = new Size(88, 23);
                buttons[i].TabIndex = 1 + i;
                buttons[i].UseVisualStyleBackColor = true;
                buttons[i].Click += handlers[i];
            }
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.Location = new Point(12, 225);
            this.labelName.Name = "labelName";
            this.labelName.TabIndex = 6;
            // 
            // textBoxName
            // 
            this.textBoxName.Location = new Point(80, 222);
            this.textBoxName.Name = "textBoxName";
            this.textBoxName.Size = new Size(192, 20);
            this.textBoxName.TabIndex = 7;
            // 
            // buttonAdd
            // 
            this.buttonAdd.Location = new Point(284, 220);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new Size(88, 23);
            this.buttonAdd.TabIndex = 8;
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new EventHandler(this.buttonAdd_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = DialogResult.Cancel;
            this.buttonClose.Location = new Point(284, 258);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new Size(88, 23);
            this.buttonClose.TabIndex = 9;
            this.buttonClose.UseVisualStyleBackColor = true;
            // 
            // DefinitionForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new Size(384, 293);
            this.Controls.Add(this.listBoxDefinitions);
            this.Controls.AddRange(buttons);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textBoxName);
            this.Controls.Add(this.buttonAdd);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DefinitionForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
