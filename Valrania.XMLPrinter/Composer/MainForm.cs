/*
 * Shows one XML document at a time in a DocumentCtrl view, with paging, zoom, justify, printing
 * and PDF export, and lets the user build a document type (a Definition) by binding its fields to
 * elements of sample documents. When a type is applied or browsed, a DefinitionMapper holds the
 * samples, the left panel shows the field tree, and DefinitionDocumentIndex swaps samples in and
 * out of the view. Binding works by clicking: a single field waits in selectedField until the next
 * element click, while a structure walk in NextFieldOnStruct prompts field after field and stamps
 * group numbers on the elements. The shared fields document, definition, mapper and the selection
 * fields tie these handlers together. The current sample is handed back to the mapper before the
 * view switches or closes, and the document is saved on close. Three 10 ms timers animate the
 * panel width and fade the prompt label.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using System.Resources;
using System.Threading;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Properties;
using Valrania.XMLPrinter.Utils;

#endregion

namespace Valrania.XMLPrinter.Composer
{
    /// <summary>
    /// Holds at most one open document. The Document Types handler sets definition and mapper
    /// together, and the structure-walk fields are non-null only while a walk runs.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Fixed suffix of the window title; UpdateTitle puts the document name in front of it.
        /// </summary>
        readonly string baseName;

        /// <summary>
        /// Null when nothing is open; UpdateMenuItems enables the document commands from this
        /// field.
        /// </summary>
        Document document;
        /// <summary>
        /// The active document type. When it is non-null, CloseDocument hands the sample back to
        /// the mapper and PDF export names the file after the type.
        /// </summary>
        Definition definition;
        /// <summary>
        /// Owns the sample documents of definition; DefinitionDocumentIndex picks which one is in
        /// the view.
        /// </summary>
        DefinitionMapper mapper;

        /// <summary>
        /// LocalName of the field waiting to be bound. While it is empty, an element click only
        /// selects the element or opens its menu.
        /// </summary>
        string selectedField = string.Empty;

        /// <summary>
        /// Kept between prints, so the choices made in the print dialog also apply to the toolbar
        /// Print button, which shows no dialog.
        /// </summary>
        PrinterSettings printerSettings;
        /// <summary>
        /// Target width for the show animation. It is captured before the hide timer first shrinks
        /// the splitter.
        /// </summary>
        int defPanelWidth;
        /// <summary>
        /// Step counter of the label fade, from 0 up to the 50 steps in timerInfoText_Tick.
        /// </summary>
        int infoTextIndex;
        /// <summary>
        /// Target state of the fade: true fades the label in, false fades it into the background.
        /// </summary>
        bool showInfoText;
        /// <summary>
        /// Backing field of DefinitionDocumentIndex; set it only through the property, which also
        /// swaps the document.
        /// </summary>
        int definitionDocumentIndex;
        /// <summary>
        /// Root node of the definition tree, tagged with definition.RootField. Handlers compare
        /// SelectedNode with it to tell the root apart.
        /// </summary>
        TreeNode definitionNode;

        /// <summary>
        /// Group number written to elements bound inside a structure. It grows by one for each
        /// nested structure entered and for each new repetition.
        /// </summary>
        int structGroupIndex;
        /// <summary>
        /// First group index of the current walk; Cancel and RestartElementSelection remove
        /// bindings from this index on.
        /// </summary>
        int startStructGIndex;
        /// <summary>
        /// Node the structure walk started from. The walk ends when Done is pressed at this level.
        /// </summary>
        TreeNode selectedBaseStruct;
        /// <summary>
        /// Structure node whose children are being prompted now; null when no structure walk is
        /// running.
        /// </summary>
        TreeNode selectedStruct;

        private IContainer components;
        private DocumentCtrl view;
        private ToolStripStatusLabel toolStripStatusLabelPosition;
        private ToolStripStatusLabel toolStripStatusLabelStatus;
        private ToolStripComboBox toolStripComboBoxZoom;
        private ToolStripSeparator toolStripSeparator4;
        private PrintDialog printDialog;
        private StatusStrip statusBar;
        private ToolStrip toolBar;
        private ToolStripButton toolStripButtonPrint;
        private ToolStripButton toolStripButtonAbout;
        private ToolStripContentPanel ContentPanel;
        private ToolStripPanel LeftToolStripPanel;
        private ToolStripPanel RightToolStripPanel;
        private ToolStripPanel TopToolStripPanel;
        private ToolStripPanel BottomToolStripPanel;
        private ToolStripMenuItem menuItemFilePrint;
        private ToolStripMenuItem menuItemFileOpen;
        private ToolStripMenuItem menuItemFileDocumentTypes;
        private ToolStripContainer toolStripContainer1;
        private ToolStripMenuItem menuItemHelpAbout;
        private ToolStripMenuItem menuItemHelp;
        private ToolStripMenuItem menuItemFileExit;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator;
        private ToolStripMenuItem menuItemFile;
        private MenuStrip menuStrip1;
        private SplitContainer splitContainer1;
        private ToolStripButton toolStripButtonPageUp;
        private ToolStripButton toolStripButtonPageDown;
        private ToolStripButton toolStripButtonOpen;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripButton toolStripButtonZoomIn;
        private ToolStripButton toolStripButtonZoomOut;
        private ToolStripSeparator toolStripSeparator9;
        private TableLayoutPanel tableLayoutPanel1;
        private ToolStripMenuItem menuItemFileSave;
        private ContextMenuStrip fieldContextMenuStrip;
        private ToolStripMenuItem menuItemDefinitionSelectItem;
        private Label labelDescription;
        private TreeView treeView1;
        private ToolStripMenuItem menuItemDefinitionAddField;
        private ToolStripMenuItem menuItemDefinitionProperties;
        private ToolStripButton toolStripButtonPrevDocument;
        private ToolStripButton toolStripButtonNextDocument;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripLabel toolStripLabel1;
        private ToolStripLabel toolStripLabel2;
        private ToolStripLabel toolStripLabelDocuments;
        private ToolStrip toolBarDefinition;
        private ToolStripButton toolStripButton1;
        private ToolStripButton toolStripButtonDeleteDocument;
        private ToolStripMenuItem menuItemFileExportToPdf;
        private ToolStripMenuItem menuItemFileSettings;
        private ToolStripButton toolStripButtonExportToPdf;
        private ToolStripLabel toolStripLabelValidation;
        private ToolStripButton toolStripButtonTrain;
        private ToolStripTextBox toolStripTextBoxPages;
        private ToolStripLabel toolStripLabelPages;
        private ToolStripMenuItem menuItemDefinitionRemoveField;
        private ToolStripMenuItem menuItemDefinitionSelectElements;
        private Panel panelStruct;
        private Button buttonStructSkip;
        private Button buttonStructCancel;
        private ToolStripMenuItem menuItemFileClose;
        private ToolStripButton toolStripButtonJustify;
        private ToolStripSeparator toolStripSeparator2;
        /// <summary>
        /// Runs the fade of labelDescription one step per 10 ms tick; SetInfoText starts it.
        /// </summary>
        private System.Windows.Forms.Timer timerInfoText;
        /// <summary>
        /// Grows the definition panel back to defPanelWidth, and turns itself off once it gets
        /// there.
        /// </summary>
        private System.Windows.Forms.Timer timerShowDefPanel;
        private System.Windows.Forms.Timer timerHideDefPanel;
        /// <summary>
        /// Element context menu; its Tag carries the element that was right-clicked.
        /// </summary>
        private ContextMenuStrip contextMenuStripElement;
        private ToolStripMenuItem menuItemElementRemoveFieldBinding;

        internal MainForm()
        {
            // Every control must exist before the lines below touch them.
            InitializeComponent();
            // Mono gives an auto-sized ToolStripPanel the height of one row, so the tool bar would
            // hide under the content; the panel's own layout still sizes it to its rows.
            toolStripContainer1.TopToolStripPanel.AutoSize = false;
            // Mono lays a ToolStripTextBox out at its text box's width, which drops to 0 in a tool bar.
            toolStripTextBoxPages.TextBox.MinimumSize = new Size(30, 0);

            baseName = "Composer";
            // Starts from the dialog's default printer settings.
            printerSettings = printDialog.PrinterSettings;
            showInfoText = false;
            // The designer splitter distance is saved as the width the show animation grows back
            // to.
            defPanelWidth = splitContainer1.SplitterDistance;
            // Must come after defPanelWidth is read, because the hide timer shrinks the splitter
            // down to Panel1MinSize.
            ShowDefinitionPanel(false);

            // The Save item stays hidden; UpdateMenuItems still toggles its Enabled state, and
            // CloseDocument saves anyway.
            menuItemFileSave.Visible = false;

            // Set languages for menus
            SetLanguages();

            // Add images
            labelDescription.Text = string.Empty;
            infoTextIndex = 0;

            ImageList imgList = new ImageList();
            // Index 0 is a blank 16x16 image, so nodes that get no index, such as the definition
            // root, show no icon.
            imgList.Images.Add(new Bitmap(16, 16));
            // These images get indexes 1, 2 and 3, which RefreshDefinitionChildFields uses for
            // elements, structures and functions.
            imgList.Images.Add(Resources.circle_blue_16);
            imgList.Images.Add(Resources.box_16);
            imgList.Images.Add(Resources.function_16);
            treeView1.ImageList = imgList;

            selectedStruct = null;
        }

        /// <summary>
        /// Reads each caption from Dict.Singleton by key. Items that open a dialog get "..."
        /// appended, and image-only tool buttons show their text as a tooltip.
        /// </summary>
        private void SetLanguages()
        {
            // File menu
            menuItemFile.Text = Dict.Singleton["file"];
            menuItemHelp.Text = Dict.Singleton["help"];
            menuItemFileOpen.Text = Dict.Singleton["open"] + "...";
            toolStripButtonOpen.Text = Dict.Singleton["open"];
            menuItemFileSave.Text = Dict.Singleton["save"];
            menuItemFileExportToPdf.Text = Dict.Singleton["export_to_pdf"] + "...";
            toolStripButtonExportToPdf.Text = Dict.Singleton["export_to_pdf"];
            menuItemFilePrint.Text = Dict.Singleton["print"] + "...";
            toolStripButtonPrint.Text = Dict.Singleton["print"] + "...";
            toolStripButtonAbout.Text = Dict.Singleton["about_composer"];
            menuItemFileExit.Text = Dict.Singleton["exit"];
            menuItemHelpAbout.Text = Dict.Singleton["about_composer"] + "...";

            // Toolbar
            toolStripButtonPageUp.Text = Dict.Singleton["page_up"];
            toolStripButtonPageDown.Text = Dict.Singleton["page_down"];
            toolStripButtonZoomIn.Text = Dict.Singleton["zoom_in"];
            toolStripButtonZoomOut.Text = Dict.Singleton["zoom_out"];

            // File MenuItem
            menuItemFileClose.Text = Dict.Singleton["close_document"];
            menuItemFileDocumentTypes.Text = Dict.Singleton["document_types"] + "...";
            menuItemFileSettings.Text = Dict.Singleton["settings"] + "...";

            // Toolbar
            toolStripLabel1.Text = Dict.Singleton["page"];

            // Toolbar Definition
            toolStripButtonPrevDocument.Text = Dict.Singleton["previous_document"];
            toolStripButtonNextDocument.Text = Dict.Singleton["next_document"];
            toolStripButtonDeleteDocument.Text = Dict.Singleton["remove_sample_document"];
            toolStripButtonTrain.Text = Dict.Singleton["teach_networks"] + "...";
            menuItemDefinitionSelectItem.Text = Dict.Singleton["select_element"];
            menuItemDefinitionSelectElements.Text = Dict.Singleton["select_elements"];
            menuItemDefinitionAddField.Text = Dict.Singleton["add_field"] + "...";
            menuItemDefinitionRemoveField.Text = Dict.Singleton["remove_field"];
            menuItemDefinitionProperties.Text = Dict.Singleton["properties"] + "...";

            // Element Structure
            buttonStructSkip.Text = Dict.Singleton["skip"];

            // Other
            this.toolStripButtonJustify.Text = Dict.Singleton["justify_text"];
        }

        /// <summary>
        /// Closes, and so saves, the current document first. A string is opened as a file path
        /// through the current plugin, and a Document is used as given. Load errors are shown in a
        /// message box instead of being thrown.
        /// </summary>
        internal void LoadDocument(object doc)
        {
            // First, close current document
            CloseDocument();

            try
            {
                if (doc is string)
                {
                    // CloseDocument has already cleared document, so a failed open leaves the form
                    // with no document.
                    this.document = Plugin.Current.OpenDocument((string)doc);
                }
                else if (doc is Document)
                {
                    this.document = (Document)doc;
                }

                view.LoadDocument(document);
                // Fit-width is applied after loading, because ZoomFitWidth depends on the loaded
                // document.
                view.Zoom = view.ZoomFitWidth;

                // Calling the combo handler directly reapplies whatever zoom text is shown, which
                // may override the fit-width set just above.
                toolStripComboBoxZoom_SelectedIndexChanged(null, EventArgs.Empty);
                // Runs after the load, so the page count and command states describe the new
                // document.
                UpdateMenuItems();
                UpdateTitle();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load document.\nAn error ocured:\n" + ex.Message, "Load Error");
            }
        }

        /// <summary>
        /// Does nothing when no document is open. Otherwise it hides the definition UI, hands the
        /// sample back, saves, and clears the type, in that order.
        /// </summary>
        private void CloseDocument()
        {
            if (document == null)
                return;

            ShowDefinitionToolbar(false);
            ShowDefinitionPanel(false);

            // The sample is handed back to the mapper before the document itself is saved, so both
            // sets of changes are written when a type is open.
            if (definition != null)
            {
                mapper.SaveDocument(document);
                // Dropping the mapper and the type means a later open starts outside type mode.
                mapper = null;
                definition = null;
            }

            // The view lets go of the document before it is saved and cleared.
            view.CloseDocument();
            // Closing always saves the document, so Exit and drag-and-drop loading also write any
            // pending changes.
            document.Save();
            document = null;

            // Refreshes the commands and title so they match the empty state.
            UpdateMenuItems();
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            // For example, a document named Invoice gives "Invoice - Composer"; with no document
            // the title is just the base name.
            this.Text = (document == null ? string.Empty : document.Name + " - ") + baseName;
        }

        /// <summary>
        /// Sets each document command from whether a document is open, and sets the page controls
        /// from the view's current page and page count.
        /// </summary>
        private void UpdateMenuItems()
        {
            this.menuItemFileSave.Enabled = document != null;
            this.menuItemFileExportToPdf.Enabled = document != null;
            this.menuItemFilePrint.Enabled = document != null;
            this.menuItemFileClose.Enabled = document != null;

            this.toolStripButtonExportToPdf.Enabled = document != null;
            this.toolStripButtonPrint.Enabled = document != null;
            // The box shows 1-based page numbers, while view.CurrentPage is 0-based.
            this.toolStripTextBoxPages.Text = (view.CurrentPage + 1).ToString();
            this.toolStripLabelPages.Text = "/ " + view.PageCount.ToString();
            // Each button is set from the current page, as view_PageChanged does later.
            this.toolStripButtonPageDown.Enabled = view.CurrentPage < (view.PageCount - 1);
            this.toolStripButtonPageUp.Enabled = view.CurrentPage > 0;
            this.toolStripButtonZoomIn.Enabled = document != null;
            this.toolStripButtonZoomOut.Enabled = document != null;
        }

        /// <summary>
        /// Selects the root node and starts a structure walk from it, so every field of the type is
        /// prompted in tree order.
        /// </summary>
        internal void SelectAllElements()
        {
            treeView1.SelectedNode = treeView1.Nodes[0];
            menuItemDefinitionSelectElements_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Needs a walk in progress, since selectedBaseStruct is read. It removes the bindings made
        /// since the walk began, then starts over from the root.
        /// </summary>
        internal void RestartElementSelection()
        {
            RemoveIdsAndGroupsFromDocument(selectedBaseStruct, startStructGIndex);
            selectedField = string.Empty;
            selectedBaseStruct = null;
            selectedStruct = null;
            SelectAllElements();
        }

        #region Definition Tree
        /// <summary>
        /// Rebuilds the whole tree from definition, so the previous node selection is lost; every
        /// branch is then expanded.
        /// </summary>
        private void RefreshDefinitionFields()
        {
            treeView1.Nodes.Clear();
            definitionNode = new TreeNode(definition.Name);
            definitionNode.Tag = definition.RootField;
            treeView1.Nodes.Add(definitionNode);
            RefreshDefinitionChildFields(definitionNode);
            treeView1.ExpandAll();
        }

        /// <summary>
        /// Node keys are field LocalNames. IndexOfKey, RemoveByKey and
        /// GetNextGroupIndex(SelectedNode.Name) depend on this.
        /// </summary>
        private void RefreshDefinitionChildFields(TreeNode node)
        {
            Definition.Field field = (Definition.Field)node.Tag;

            // Child fields of any other type get no node.
            foreach (Definition.Field subField in field.ChildFields)
            {
                if (subField.Type == Definition.FieldType.Element)
                {
                    // The image index picks the icon from the list built in the constructor: 1 for
                    // an element, 2 for a structure, 3 for a function; 0 is the blank image.
                    node.Nodes.Add(subField.LocalName, subField.Name + (subField.Optional ? " (" + Dict.Singleton["composer_optional"] + ")" : string.Empty), 1, 1);
                    node.LastNode.Tag = subField;
                }
                else if (subField.Type == Definition.FieldType.Structure)
                {
                    node.Nodes.Add(subField.LocalName, subField.Name + (subField.Optional ? " (" + Dict.Singleton["composer_optional"] + ")" : string.Empty), 2, 2);
                    node.LastNode.Tag = subField;

                    // Only structures are descended into; elements and functions are leaves.
                    RefreshDefinitionChildFields(node.LastNode);
                }
                else if (subField.Type == Definition.FieldType.Function)
                {
                    node.Nodes.Add(subField.LocalName, subField.Name + (subField.Optional ? " (" + Dict.Singleton["composer_optional"] + ")" : string.Empty), 3, 3);
                    node.LastNode.Tag = subField;
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets the collapse state at once and enables exactly one of the two animation timers.
        /// </summary>
        internal void ShowDefinitionPanel(bool show)
        {
            splitContainer1.Panel1Collapsed = !show;
            timerHideDefPanel.Enabled = !show;
            timerShowDefPanel.Enabled = show;
        }

        private void ShowDefinitionToolbar(bool show)
        {
            toolBarDefinition.Visible = show;
        }

        /// <summary>
        /// Resetting the counter makes each call restart the fade from the label's current colours.
        /// </summary>
        internal void SetInfoText(string text)
        {
            infoTextIndex = 0;

            // An empty text fades the label out and keeps the old text, so the colours reach the
            // background before the text disappears.
            if (text != string.Empty)
                labelDescription.Text = text;

            showInfoText = (text != string.Empty);
            timerInfoText.Enabled = true;
        }

        /// <summary>
        /// The only place that switches the sample shown in the view; it requires mapper to be set.
        /// </summary>
        private int DefinitionDocumentIndex
        {
            get { return definitionDocumentIndex; }
            set
            {
                // Loading a sample can take time, so the wait cursor stays until the end of the
                // setter.
                Cursor = Cursors.WaitCursor;

                // The current sample is handed back to the mapper before the index moves, so edits
                // to its field bindings are stored before another sample replaces it in the view.
                mapper.SaveDocument(document);

                // Clamped to 0..Documents.Count, not Count-1, so stepping past the last sample can
                // still pass an index of Count to GetDocument; the Next button is disabled at
                // Count-1 to keep the user from reaching it.
                definitionDocumentIndex = Math.Max(0, Math.Min(mapper.Documents.Count, value));

                // The view is closed before the document field is replaced, so the view never
                // holds a document that the form no longer tracks.
                view.CloseDocument();
                document = mapper.GetDocument(definitionDocumentIndex);
                view.LoadDocument(document);
                view.Zoom = view.ZoomFitWidth;

                UpdateMenuItems();
                UpdateTitle();

                // For example, index 0 with three samples shows 1 of 3.
                toolStripLabelDocuments.Text = string.Format(Dict.Singleton["sample_document_x_of_y"], definitionDocumentIndex + 1, mapper.Documents.Count);
                toolStripButtonPrevDocument.Enabled = (definitionDocumentIndex > 0);
                toolStripButtonNextDocument.Enabled = (definitionDocumentIndex < (mapper.Documents.Count - 1));
                // Removing is disabled while only one sample is left.
                toolStripButtonDeleteDocument.Enabled = (mapper.Documents.Count > 1);

                // Every switch re-runs the consistency check, so the validation icon always
                // reflects the sample now on screen.
                CheckConsistency();

                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Walks the field tree and removes the ids of element fields from the document, going down
        /// into structures; functions are skipped. A start index of -1 is passed when a
        /// field was added or removed.
        /// </summary>
        private void RemoveIdsAndGroupsFromDocument(TreeNode parent, int startGroupIndex)
        {
            // A leaf returns before the view is repainted.
            if (parent.Nodes.Count == 0)
                return;

            foreach (TreeNode node in parent.Nodes)
            {
                Definition.Field field = (Definition.Field)node.Tag;

                if (field.Type == Definition.FieldType.Element)
                {
                    // startGroupIndex restricts the removal to groups from that index on, so
                    // earlier repetitions stay bound.
                    document.RemoveId(field.LocalName, startGroupIndex);
                }
                else if (field.Type == Definition.FieldType.Structure)
                {
                    RemoveIdsAndGroupsFromDocument(node, startGroupIndex);
                }
            }

            // Repaints the view so elements whose ids were removed are drawn as unbound.
            view.Invalidate();
        }

        /// <summary>
        /// definition.CheckConsistency reports a problem by throwing. Its message becomes the
        /// tooltip of the validation icon, and success shows the accepted icon.
        /// </summary>
        private void CheckConsistency()
        {
            try
            {
                definition.CheckConsistency(document);

                toolStripLabelValidation.Image = Resources.accepted_16;
                toolStripLabelValidation.ToolTipText = "This document is consistent";
            }
            catch (Exception ex)
            {
                toolStripLabelValidation.Image = Resources.warning_16;
                toolStripLabelValidation.ToolTipText = ex.Message;
            }
        }

        #region MenuItem Events
        /// <summary>
        /// Also bound to the Open toolbar button. The chosen path goes to LoadDocument, which
        /// closes the current document first.
        /// </summary>
        private void menuItemFileOpen_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = "xml";
            ofd.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                LoadDocument(ofd.FileName);
            }
        }

        /// <summary>
        /// Saves the open document directly; the mapper is not involved.
        /// </summary>
        private void menuItemFileSave_Click(object sender, EventArgs e)
        {
            if (document != null)
            {
                document.Save();
            }
        }

        /// <summary>
        /// Also bound to the Export toolbar button; without a document it returns before any dialog
        /// opens.
        /// </summary>
        private void menuItemFileExportToPdf_Click(object sender, EventArgs e)
        {
            if (document == null)
                return;

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = "pdf";
            sfd.Filter = "PDF Files (*.pdf)|*.pdf";

            // The suggested file name is the type name followed by the sample index, e.g.
            // "Invoice2.pdf".
            if (definition != null)
                sfd.FileName = definition.Name + DefinitionDocumentIndex + ".pdf";
            else
                sfd.FileName = document.Name + ".pdf";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                document.ConvertToPdf(sfd.FileName);
            }
        }

        /// <summary>
        /// view.OnPrintPage draws each page. The settings chosen in the dialog are kept for later
        /// prints.
        /// </summary>
        private void menuItemFilePrint_Click(object sender, EventArgs e)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = document.Name;
            pd.PrintPage += new PrintPageEventHandler(view.OnPrintPage);
            pd.PrinterSettings = printerSettings;

            printDialog.Document = pd;

            if (printDialog.ShowDialog(this) == DialogResult.OK)
            {
                // Stored before printing, so the toolbar Print button reuses the printer chosen
                // here.
                printerSettings = pd.PrinterSettings;
                pd.Print();
            }
        }

        private void menuItemFileClose_Click(object sender, EventArgs e)
        {
            CloseDocument();
        }

        /// <summary>
        /// Stores the current sample in the mapper before the dialog runs. The flag passed to
        /// DefinitionForm is true only when a document is open without a type.
        /// </summary>
        private void menuItemFileDocumentTypes_Click(object sender, EventArgs e)
        {
            if (document != null && definition != null)
                mapper.SaveDocument(document);

            DefinitionForm df = new DefinitionForm(document != null && definition == null);
            df.ShowDialog();

            if (df.Result == DefinitionFormResult.AddDefinition)
            {
                try
                {
                    // Check document name.
                    Regex regEx = new Regex("^[A-Za-z0-9_]+$", RegexOptions.Singleline | RegexOptions.Compiled);

                    if (!regEx.IsMatch(df.SelectedDefinition))
                        throw new Exception("Document name contains bad characters.");

                    // Create definition
                    definition = DefinitionManager.Singleton.AddDefinition(df.SelectedDefinition);
                    // The new type is saved at once, before any sample is attached.
                    DefinitionManager.Singleton.SaveDefinition(definition);

                    mapper = new DefinitionMapper(definition);

                    if (document != null && definition != null)
                    {
                        // The open document becomes the first sample, and index 0 shows it.
                        mapper.AddDocument(document);

                        // Switch to definition document index
                        DefinitionDocumentIndex = 0;
                        ShowDefinitionPanel(true);
                        ShowDefinitionToolbar(true);
                        RefreshDefinitionFields();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else if (df.Result == DefinitionFormResult.ApplyDefinition)
            {
                // Switches to an existing type and appends the open document to its samples.
                definition = DefinitionManager.Singleton[df.SelectedDefinition];
                mapper = new DefinitionMapper(definition);

                if (document != null && definition != null)
                {
                    mapper.AddDocument(document);

                    // Switch to definition document index
                    DefinitionDocumentIndex = mapper.Documents.Count - 1;
                    ShowDefinitionPanel(true);
                    ShowDefinitionToolbar(true);
                    RefreshDefinitionFields();
                }
            }
            else if (df.Result == DefinitionFormResult.BrowseDefinition)
            {
                // Browsing shows the type's samples without adding the open document.
                definition = DefinitionManager.Singleton[df.SelectedDefinition];
                mapper = new DefinitionMapper(definition);

                // With no samples the index setter is skipped, since it would save and load a
                // document that does not exist.
                if (mapper.Documents.Count > 0)
                {
                    // Switch to definition document index
                    DefinitionDocumentIndex = 0;
                }

                ShowDefinitionPanel(true);
                ShowDefinitionToolbar(true);
                RefreshDefinitionFields();
            }
            else if (df.Result == DefinitionFormResult.DeleteDefinition)
            {
                // The open document is closed only when the removed type is the one in use; its samples
                // went with the type, so the sample is not saved back (a later type would inherit it).
                if (definition != null && df.RemovedDefinitionName == definition.Name)
                {
                    definition = null;
                    CloseDocument();
                }
            }
            else if (df.Result == DefinitionFormResult.TestDefinition)
            {
                // Testing needs an open document to map.
                if (document == null)
                {
                    MessageBox.Show("There is no opened document to test the definition on", Text);
                    return;
                }

                Definition d = DefinitionManager.Singleton[df.SelectedDefinition];

                if (d != null)
                {
                    // A separate mapper is used, so the active definition and mapper stay as they
                    // are.
                    DefinitionMapper m = new DefinitionMapper(d);

                    // The score is a fraction between 0 and 1 and is shown as a percent, e.g.
                    // 0.8734 shows as 87.34%.
                    double score = m.MapDocument(document);
                    // Repaints the view so it draws the document after mapping.
                    view.Invalidate();

                    MessageBox.Show(d.Name + " definition matched this document to " + Math.Round(score * 100, 2) + "%", Text);
                }
            }
        }

        private void menuItemFileSettings_Click(object sender, EventArgs e)
        {
            Util.OpenUrl("http://127.0.0.1:57823/settings");
        }

        /// <summary>
        /// Close raises FormClosing, whose handler closes and saves the document.
        /// </summary>
        private void menuItemFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void menuItemHelpAbout_Click(object sender, EventArgs e)
        {
            AboutDlg aboutDlg = new AboutDlg();
            aboutDlg.ShowDialog(this);
        }

        /// <summary>
        /// Prints at once with the kept printerSettings, without showing the dialog.
        /// </summary>
        private void toolStripButtonPrint_Click(object sender, EventArgs e)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = document.Name;
            pd.PrintPage += new PrintPageEventHandler(view.OnPrintPage);
            pd.PrinterSettings = printerSettings;
            pd.Print();
        }

        private void toolStripButtonPageUp_Click(object sender, EventArgs e)
        {
            // The button is disabled on the first page by UpdateMenuItems and view_PageChanged.
            view.CurrentPage--;
        }

        private void toolStripButtonPageDown_Click(object sender, EventArgs e)
        {
            view.CurrentPage++;
        }

        /// <summary>
        /// Only Enter applies the typed number. For example, "3" selects page index 2, and text
        /// that int.Parse rejects puts the current page number back in the box.
        /// </summary>
        private void toolStripTextBoxPages_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                try
                {
                    int pageNo = int.Parse(toolStripTextBoxPages.Text) - 1;

                    view.CurrentPage = pageNo;
                }
                catch
                {
                    toolStripTextBoxPages.Text = (view.CurrentPage + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Also called directly, with a null sender, by LoadDocument and on Enter by the KeyUp
        /// handler.
        /// </summary>
        private void toolStripComboBoxZoom_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the leading digits count, so "150 %" and typed "150" both give 150; text
            // without digits leaves the zoom as it is.
            Regex regEx = new Regex("^[0-9]+");
            Match match = regEx.Match(toolStripComboBoxZoom.Text);

            if (match.Success)
            {
                // For example, "75 %" gives 75, which becomes a zoom of 0.75.
                double zoom = double.Parse(match.Groups[0].Value);

                // The zoom is clamped between 10% and 1000%, e.g. 2000 becomes 10.0.
                view.Zoom = Math.Max(0.1, Math.Min(10, zoom / 100));
            }
        }

        /// <summary>
        /// Pressing Enter applies typed text, which does not change SelectedIndex and so raises no
        /// selection event.
        /// </summary>
        private void toolStripComboBoxZoom_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                toolStripComboBoxZoom_SelectedIndexChanged(sender, e);
            }
        }

        /// <summary>
        /// Setting SelectedIndex raises SelectedIndexChanged, which applies the zoom. For example,
        /// at 0.8 the scan passes 25, 33, 50 and 75 and picks "100 %". At 500% nothing is larger,
        /// so nothing changes.
        /// </summary>
        private void toolStripButtonZoomIn_Click(object sender, EventArgs e)
        {
            Regex regEx = new Regex("^[0-9]+");

            // The items are listed from largest to smallest, so the scan starts at the
            // second-to-last item and goes upward to find the smallest preset above the current
            // zoom. The last item, 10%, is never used here.
            for (int i = toolStripComboBoxZoom.Items.Count - 2; i >= 0; i--)
            {
                Match match = regEx.Match((string)toolStripComboBoxZoom.Items[i]);

                if (match.Success)
                {
                    double zoom = double.Parse(match.Groups[0].Value);

                    if (zoom > (view.Zoom * 100))
                    {
                        toolStripComboBoxZoom.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// For example, at 0.8 the scan passes 500 down to 100 and picks "75 %"; at 10% nothing is
        /// smaller and nothing changes.
        /// </summary>
        private void toolStripButtonZoomOut_Click(object sender, EventArgs e)
        {
            Regex regEx = new Regex("^[0-9]+");

            // The scan goes downward in size to find the largest preset below the current zoom.
            for (int i = 0; i < toolStripComboBoxZoom.Items.Count; i++)
            {
                Match match = regEx.Match((string)toolStripComboBoxZoom.Items[i]);

                if (match.Success)
                {
                    double zoom = double.Parse(match.Groups[0].Value);

                    if (zoom < (view.Zoom * 100))
                    {
                        toolStripComboBoxZoom.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        private void toolStripButtonJustify_Click(object sender, EventArgs e)
        {
            // The button state is toggled here and pushed to the view; view_JustifyChanged mirrors
            // changes made from the view.
            toolStripButtonJustify.Checked = !toolStripButtonJustify.Checked;
            view.Justify = toolStripButtonJustify.Checked;
        }

        private void toolStripButtonPrevDocument_Click(object sender, EventArgs e)
        {
            // The setter clamps at 0 and reloads the view.
            DefinitionDocumentIndex--;
        }

        private void toolStripButtonNextDocument_Click(object sender, EventArgs e)
        {
            DefinitionDocumentIndex++;
        }

        private void toolStripButtonDeleteDocument_Click(object sender, EventArgs e)
        {
            // The mapper removes the sample shown in the view.
            if (MessageBox.Show("Are you sure you want to remove this document?", "Remove document", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                mapper.RemoveDocument(document);
                // The document is removed first and the index then steps back one, so the view
                // moves to the previous sample; from index 0 the clamp keeps it at 0.
                DefinitionDocumentIndex--;
            }
        }

        /// <summary>
        /// Trains only when every sample passes CheckConsistency, then saves the type.
        /// </summary>
        private void toolStripButtonTrain_Click(object sender, EventArgs e)
        {
            int index = 0;

            // Training stops at the first inconsistent sample and opens it; index counts the
            // position in the order Documents is enumerated.
            foreach (KeyValuePair<long, Document> pair in mapper.Documents)
            {
                try
                {
                    definition.CheckConsistency(pair.Value);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("One or more documents are still inconsistent.\r\nFix the following problem and try again:\r\n" + ex.Message, "Error");

                    // Jumps the view to the failing sample so the user can fix its bindings.
                    DefinitionDocumentIndex = index;
                    return;
                }

                index++;
            }

            Cursor = Cursors.WaitCursor;
            // The definition is saved after Learn, so the result of training is stored with it.
            mapper.Learn();
            DefinitionManager.Singleton.SaveDefinition(definition);
            Cursor = Cursors.Default;

            MessageBox.Show("Training completed successfully", Text);
        }

        #endregion

        #region Timer Events
        /// <summary>
        /// For example, with defPanelWidth 220, a splitter at 190 would reach 220 on the next tick,
        /// so it is set to 220 and the timer stops.
        /// </summary>
        private void timerShowDefPanel_Tick(object sender, EventArgs e)
        {
            // The panel grows by 30 px per 10 ms tick and snaps to defPanelWidth, so it never goes
            // past the width it had at start-up.
            if (splitContainer1.SplitterDistance + 30 >= defPanelWidth)
            {
                splitContainer1.SplitterDistance = defPanelWidth;
                timerShowDefPanel.Enabled = false;
                // Fit-width is recomputed once the panel stops moving, because the view has become
                // narrower.
                view.Zoom = view.ZoomFitWidth;
            }
            else
            {
                splitContainer1.SplitterDistance += 30;
            }
        }

        /// <summary>
        /// Panel1Collapsed is already set by ShowDefinitionPanel, so this only brings the splitter
        /// distance back down for the next show animation.
        /// </summary>
        private void timerHideDefPanel_Tick(object sender, EventArgs e)
        {
            // The panel shrinks by 30 px per tick and stops at Panel1MinSize, which is the
            // smallest splitter distance allowed.
            if (splitContainer1.SplitterDistance - 30 < splitContainer1.Panel1MinSize)
            {
                splitContainer1.SplitterDistance = splitContainer1.Panel1MinSize;
                timerHideDefPanel.Enabled = false;
            }
            else
            {
                splitContainer1.SplitterDistance -= 30;
            }
        }

        /// <summary>
        /// At a 10 ms interval, the 50 steps give a fade of about half a second.
        /// </summary>
        private void timerInfoText_Tick(object sender, EventArgs e)
        {
            int step = 50;
            Color backColor = labelDescription.BackColor;
            // Colours of the shown state; when hiding, both are replaced by the control colour
            // below.
            Color backColorFinalState = Color.FromArgb(56, 87, 106);
            Color foreColor = labelDescription.ForeColor;
            Color foreColorFinalState = Color.White;

            // Hiding fades the text into the background colour, so the label looks empty while its
            // text is kept.
            if (!showInfoText)
            {
                backColor = labelDescription.BackColor;
                backColorFinalState = SystemColors.Control;
                foreColor = labelDescription.ForeColor;
                foreColorFinalState = SystemColors.Control;
            }

            // The fade ends after 50 ticks, or earlier when both colours already match the target.
            if ((infoTextIndex == step) || ((labelDescription.BackColor == backColorFinalState) && (labelDescription.ForeColor == foreColorFinalState)))
            {
                timerInfoText.Enabled = false;
                labelDescription.BackColor = backColorFinalState;
                labelDescription.ForeColor = foreColorFinalState;
            }
            else
            {
                // The blend always starts from the current colour, so each step moves a growing
                // fraction of the remaining distance, e.g. at step 25 it closes half of what is
                // left.
                int r = (int)(backColor.R + ((backColorFinalState.R - backColor.R) * ((double)infoTextIndex / (double)step)));
                int g = (int)(backColor.G + ((backColorFinalState.G - backColor.G) * ((double)infoTextIndex / (double)step)));
                int b = (int)(backColor.B + ((backColorFinalState.B - backColor.B) * ((double)infoTextIndex / (double)step)));
                labelDescription.BackColor = Color.FromArgb(r, g, b);

                r = (int)(foreColor.R + ((foreColorFinalState.R - foreColor.R) * ((double)infoTextIndex / (double)step)));
                g = (int)(foreColor.G + ((foreColorFinalState.G - foreColor.G) * ((double)infoTextIndex / (double)step)));
                b = (int)(foreColor.B + ((foreColorFinalState.B - foreColor.B) * ((double)infoTextIndex / (double)step)));
                labelDescription.ForeColor = Color.FromArgb(r, g, b);

                // The counter only advances while the fade is running; SetInfoText sets it back to
                // 0.
                infoTextIndex++;
            }
        }

        #endregion

        #region Context Menu
        /// <summary>
        /// Arms a single binding: the next element click in the view gets this field's LocalName as
        /// its id, and then selectedField is cleared.
        /// </summary>
        private void menuItemDefinitionSelectItem_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null)
                return;

            selectedField = ((Definition.Field)treeView1.SelectedNode.Tag).LocalName;

            SetInfoText(string.Format(Dict.Singleton["click_on_element"], selectedField));
        }

        /// <summary>
        /// Starts a structure walk from the selected node; the root is used the same way by
        /// SelectAllElements.
        /// </summary>
        private void menuItemDefinitionSelectElements_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode == null)
                return;

            // startStructGIndex is kept so Cancel can remove every id and group added from this
            // index onwards; a structure base is bumped one further so its first repetition gets a
            // group of its own.
            startStructGIndex = document.GetNextGroupIndex(treeView1.SelectedNode.Name);
            structGroupIndex = startStructGIndex;

            if (((Definition.Field)treeView1.SelectedNode.Tag).Type == Definition.FieldType.Structure)
                structGroupIndex++;

            // Empty structures are refused before selectedBaseStruct, the panel and the prompt
            // change.
            if (treeView1.SelectedNode.Nodes.Count == 0)
            {
                SetInfoText(Dict.Singleton["struct_contains_no_fields"]);
                return;
            }

            selectedBaseStruct = treeView1.SelectedNode;
            selectedStruct = selectedBaseStruct;
            selectedField = string.Empty;
            // Locks the tree, the definition toolbar and page typing while the walk runs.
            EnableStructSelecting(true);
            // Prompts for the first child field.
            NextFieldOnStruct();
        }

        /// <summary>
        /// FieldForm(true) creates a new field. A field added with the root selected gets no
        /// ParentStructure.
        /// </summary>
        private void menuItemDefinitionAddField_Click(object sender, EventArgs e)
        {
            FieldForm fieldDlg = new FieldForm(true);
            fieldDlg.CurrentDefinition = definition;

            if (treeView1.SelectedNode != definitionNode)
                fieldDlg.ParentStructure = (Definition.Field)treeView1.SelectedNode.Tag;

            if (fieldDlg.ShowDialog() == DialogResult.OK)
            {
                // The type is saved before the tree is rebuilt from it.
                DefinitionManager.Singleton.SaveDefinition(definition);

                // After a field is added to a structure, the structure's existing bindings are
                // removed, since their group layout may no longer fit.
                if (treeView1.SelectedNode != definitionNode)
                    RemoveIdsAndGroupsFromDocument(treeView1.SelectedNode, -1);

                RefreshDefinitionFields();
                CheckConsistency();
                view.Invalidate();
            }
        }

        /// <summary>
        /// Acts on the node that the right-click selected in treeView1_MouseClick.
        /// </summary>
        private void menuItemDefinitionRemoveField_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to remove this field?", "Remove field", MessageBoxButtons.YesNo) == DialogResult.No)
                return;

            // The field is removed from the type before the parent's bindings are cleared and the
            // tree is rebuilt.
            DefinitionManager.Singleton.RemoveField((Definition.Field)treeView1.SelectedNode.Tag);

            // Removing a field clears the bindings of its parent structure for the same reason;
            // fields at the root need no clearing.
            if (treeView1.SelectedNode.Parent != definitionNode)
                RemoveIdsAndGroupsFromDocument(treeView1.SelectedNode.Parent, -1);

            RefreshDefinitionFields();
            CheckConsistency();
            view.Invalidate();
        }

        /// <summary>
        /// FieldForm(false) edits the selected element or function field in place.
        /// </summary>
        private void menuItemDefinitionProperties_Click(object sender, EventArgs e)
        {
            // The root and structures have no property form; double-click also arrives here,
            // so this guard covers it as well.
            if (treeView1.SelectedNode == null || treeView1.SelectedNode == definitionNode || ((Definition.Field)treeView1.SelectedNode.Tag).Type == Definition.FieldType.Structure)
                return;

            FieldForm fieldDlg = new FieldForm(false);
            fieldDlg.Field = (Definition.Field)treeView1.SelectedNode.Tag;

            if (fieldDlg.ShowDialog() == DialogResult.OK)
            {
                // Saves the type and rebuilds the tree so changed names or Optional marks appear.
                DefinitionManager.Singleton.SaveDefinition(definition);
                RefreshDefinitionFields();
                CheckConsistency();
            }
        }

        /// <summary>
        /// Only right-clicks are handled. The node under the cursor becomes the selection so the
        /// menu handlers act on it, and the menu items shown depend on the field type.
        /// </summary>
        private void treeView1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            // Fades out any prompt before the menu opens.
            SetInfoText(string.Empty);
            treeView1.SelectedNode = treeView1.GetNodeAt(e.X, e.Y);

            if (treeView1.SelectedNode == null)
                return;

            Definition.Field field = (Definition.Field)treeView1.SelectedNode.Tag;

            if (field.Type == Definition.FieldType.Root)
            {
                menuItemDefinitionSelectItem.Visible = false;
                menuItemDefinitionSelectElements.Visible = true;
                menuItemDefinitionAddField.Visible = true;
                menuItemDefinitionProperties.Visible = false;
                menuItemDefinitionRemoveField.Visible = false;
            }
            else if (field.Type == Definition.FieldType.Element)
            {
                // Element fields can only be bound one at a time at the root level; nested ones are
                // bound through their structure.
                menuItemDefinitionSelectItem.Visible = (treeView1.SelectedNode.Parent == definitionNode);
                menuItemDefinitionSelectElements.Visible = false;
                menuItemDefinitionAddField.Visible = false;
                menuItemDefinitionProperties.Visible = true;
                menuItemDefinitionRemoveField.Visible = true;
            }
            else if (field.Type == Definition.FieldType.Structure)
            {
                menuItemDefinitionSelectItem.Visible = false;
                menuItemDefinitionSelectElements.Visible = (treeView1.SelectedNode.Parent == definitionNode);
                menuItemDefinitionAddField.Visible = true;
                menuItemDefinitionProperties.Visible = false;
                menuItemDefinitionRemoveField.Visible = true;
            }
            else if (field.Type == Definition.FieldType.Function)
            {
                menuItemDefinitionSelectItem.Visible = false;
                menuItemDefinitionSelectElements.Visible = false;
                menuItemDefinitionAddField.Visible = false;
                menuItemDefinitionProperties.Visible = true;
                menuItemDefinitionRemoveField.Visible = true;
            }

            fieldContextMenuStrip.Show(Control.MousePosition);
        }

        private void treeView1_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            // Mono's tree view moves the selection on Ctrl+Up/Down before KeyDown below moves the
            // selected field; as on Windows, the selection stays.
            e.Cancel = e.Action == TreeViewAction.ByKeyboard && Control.ModifierKeys == Keys.Control;
        }

        /// <summary>
        /// Ctrl+Up or Ctrl+Down swaps the field with its neighbour, and the root is never moved.
        /// For example, with Orders 0, 1 and 2, Ctrl+Up on Order 2 moves it to list index 1, sets
        /// its Order to 1, and sets the neighbour's Order to 2.
        /// </summary>
        private void treeView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (treeView1.SelectedNode == null || treeView1.SelectedNode == definitionNode)
                return;

            if (e.Control)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    TreeNode nodeA = treeView1.SelectedNode;
                    TreeNode nodeB = (e.KeyCode == Keys.Up) ? nodeA.PrevNode : nodeA.NextNode;

                    // The first or last child has no neighbour in that direction, so nothing
                    // moves.
                    if (nodeB == null)
                        return;

                    Definition.Field fieldA = (Definition.Field)nodeA.Tag;
                    Definition.Field fieldB = (Definition.Field)nodeB.Tag;

                    // Order is used as the position in ChildFields, so the list move and the two
                    // Order updates must stay together or the positions and indices drift apart.
                    fieldA.Parent.ChildFields.RemoveAt(fieldA.Order);
                    fieldA.Parent.ChildFields.Insert(fieldA.Order + ((e.KeyCode == Keys.Up) ? -1 : 1), fieldA);

                    // The neighbour moves the opposite way, so the two fields swap positions and
                    // their Order values stay unique.
                    fieldA.Order += ((e.KeyCode == Keys.Up) ? -1 : 1);
                    fieldB.Order += ((e.KeyCode == Keys.Up) ? 1 : -1);

                    // The node is found by its LocalName key, as set when the tree was built.
                    nodeA.Parent.Nodes.RemoveByKey(fieldA.LocalName);
                    // The tree node is moved next to its neighbour to match the new list order, so
                    // the tree can be kept as it is instead of being rebuilt.
                    nodeB.Parent.Nodes.Insert(nodeB.Parent.Nodes.IndexOf(nodeB) + ((e.KeyCode == Keys.Up) ? 0 : 1), nodeA);
                    treeView1.SelectedNode = nodeA;

                    // The new order is saved at once.
                    DefinitionManager.Singleton.SaveDefinition(definition);
                }
            }
        }
        #endregion

        #region Structure Selection
        /// <summary>
        /// Called with true when a walk starts and with false when it ends.
        /// </summary>
        private void EnableStructSelecting(bool enable)
        {
            panelStruct.Visible = enable;
            treeView1.Enabled = !enable;
            toolBarDefinition.Enabled = !enable;
            toolStripTextBoxPages.Enabled = !enable;
            // The page buttons are reset from the current page rather than set to the reverse of
            // the flag.
            toolStripButtonPageUp.Enabled = !enable && view.CurrentPage > 0;
            toolStripButtonPageDown.Enabled = !enable && view.CurrentPage + 1 < view.PageCount;
        }

        /// <summary>
        /// Walks the fields of selectedStruct, and each element click or Skip calls it again. For
        /// example, a root with Number and a non-Single structure Items holding Name and Price
        /// prompts Number, enters Items with the group raised by one, and prompts Name and Price.
        /// It then repeats Items with a new group and offers Done, which returns to the root after
        /// Items; the root's end also offers Done and closes the walk.
        /// </summary>
        private void NextFieldOnStruct()
        {
            // A structure with no child fields cannot be walked, so the selection ends here.
            if (selectedStruct.Nodes.Count == 0)
            {
                selectedBaseStruct = null;
                selectedStruct = null;
                SetInfoText(Dict.Singleton["struct_contains_no_fields"]);
                return;
            }

            // An empty selectedField means this structure has just been entered and starts at its
            // first child; otherwise the walk continues after the field that was just bound.
            int index = (selectedField == string.Empty ? 0 : selectedStruct.Nodes.IndexOfKey(selectedField) + 1);

            if (selectedField == string.Empty)
                selectedField = ((Definition.Field)selectedStruct.Nodes[0].Tag).LocalName;

            if (index < selectedStruct.Nodes.Count)
            {
                // Each prompt starts in Cancel mode; only the end of a repetition switches to
                // Done.
                buttonStructCancel.Tag = "cancel";
                buttonStructCancel.Text = Dict.Singleton["cancel"];
                string note = string.Empty;
                TreeNode node = selectedStruct.Nodes[index];
                selectedField = node.Name;
                Definition.Field field = (Definition.Field)node.Tag;

                // A structure with children is entered recursively with a new group index, so its
                // elements are grouped apart from the parent's elements.
                if (field.Type == Definition.FieldType.Structure)
                {
                    if (node.Nodes.Count > 0)
                    {
                        structGroupIndex++;
                        selectedStruct = node;
                        selectedField = string.Empty;
                        NextFieldOnStruct();
                        return;
                    }
                }
                else if (field.Type == Definition.FieldType.Function)
                {
                    NextFieldOnStruct();
                    return;
                }
                else if (field.Type == Definition.FieldType.Element && field.Optional)
                {
                    // Skip calls this method again with the skipped field still in selectedField,
                    // so the walk moves on without binding it.
                    buttonStructSkip.Enabled = true;
                    note = Dict.Singleton["or_press_skip"];
                }
                else
                {
                    // Required fields and empty structures cannot be skipped.
                    buttonStructSkip.Enabled = false;
                }

                // The root needs no structure name in the prompt; a nested structure names
                // both the field and the structure.
                if (((Definition.Field)selectedStruct.Tag).Type == Definition.FieldType.Root)
                    SetInfoText(string.Format(Dict.Singleton["click_on_element"], ((Definition.Field)node.Tag).Name) + " " + note);
                else
                    SetInfoText(string.Format(Dict.Singleton["click_on_element_on_structure"], ((Definition.Field)node.Tag).Name, ((Definition.Field)selectedStruct.Tag).Name) + " " + note);
            }
            else if (selectedStruct != selectedBaseStruct)
            {
                // After the last child of a nested structure, a Single structure returns to its
                // parent and carries on after itself; any other structure starts a new repetition
                // with a fresh group index and offers Done.
                if (((Definition.Field)selectedStruct.Tag).Single)
                {
                    selectedField = ((Definition.Field)selectedStruct.Tag).LocalName;
                    selectedStruct = selectedStruct.Parent;

                    NextFieldOnStruct();
                }
                else
                {
                    structGroupIndex++;
                    selectedField = string.Empty;
                    NextFieldOnStruct();

                    SetInfoText(labelDescription.Text + " " + Dict.Singleton["or_press_done"]);
                    buttonStructCancel.Tag = "done";
                    buttonStructCancel.Text = Dict.Singleton["done"];
                }
            }
            else
            {
                // At the base, a new repetition starts from its first child with a higher group
                // number.
                structGroupIndex++;
                selectedField = string.Empty;
                NextFieldOnStruct();

                SetInfoText(labelDescription.Text + " " + Dict.Singleton["or_press_done"]);
                buttonStructCancel.Tag = "done";
                buttonStructCancel.Text = Dict.Singleton["done"];

                // buttonStructCancel.Tag was set to "done" just above, so this call ends the
                // selection instead of cancelling it.
                if (((Definition.Field)selectedStruct.Tag).Type == Definition.FieldType.Root || ((Definition.Field)selectedStruct.Tag).Single)
                    buttonStructCancel_Click(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Moves past the current optional field without binding it.
        /// </summary>
        private void buttonStructSkip_Click(object sender, EventArgs e)
        {
            NextFieldOnStruct();
        }

        /// <summary>
        /// Done inside a nested structure returns to its parent and continues after it. Done at the
        /// base ends the walk, and Cancel removes the walk's bindings and ends it.
        /// </summary>
        private void buttonStructCancel_Click(object sender, EventArgs e)
        {
            // The button's Tag, not its text, tells Done from Cancel, because the text comes from
            // the language table.
            if ((string)buttonStructCancel.Tag == "done")
            {
                if (selectedStruct != selectedBaseStruct)
                {
                    selectedField = ((Definition.Field)selectedStruct.Tag).LocalName;
                    selectedStruct = selectedStruct.Parent;

                    NextFieldOnStruct();
                    return;
                }
                else
                {
                    EnableStructSelecting(false);
                    SetInfoText(string.Empty);
                }
            }
            else
            {
                // On Cancel, every binding made since the selection began, from startStructGIndex
                // on, is removed from the document.
                RemoveIdsAndGroupsFromDocument(selectedBaseStruct, startStructGIndex);
                // Rebuilding the tree also clears the node selection.
                RefreshDefinitionFields();
                EnableStructSelecting(false);
                SetInfoText(string.Empty);
            }

            // Clears the walk state so element clicks go back to plain selection.
            selectedField = string.Empty;
            selectedBaseStruct = null;
            selectedStruct = null;
        }
        #endregion

        #region Events
        /// <summary>
        /// For example, a 930 px bar gives 930 - 90 - 15 = 825 px for the status label.
        /// </summary>
        private void statusBar_Resize(object sender, EventArgs e)
        {
            // The status label fills the space left by the position label, less 15 px of margin.
            toolStripStatusLabelStatus.Width = statusBar.Width - toolStripStatusLabelPosition.Width - 15;
        }

        private void view_ElementClick(object sender, MouseEventArgs e, Document.Element element)
        {
            // Resets selection
            foreach (Document.Element currentElement in document[view.CurrentPage].AllChilds)
                currentElement.Selected = false;

            view.Invalidate();

            if (element == null)
                return;

            // While a field is waiting to be bound, the click binds that field to the element
            // instead of selecting it.
            if (selectedField != string.Empty)
            {
                SetInfoText(string.Empty);
                // Binding is done by writing the field's LocalName into the element's id.
                element.ID = selectedField;

                // A walk is in progress; the element is grouped, and the walk moves to the next
                // field.
                if (selectedStruct != null)
                {
                    // Only elements inside a structure get a group number; the number
                    // tells one repetition from the next.
                    if (((Definition.Field)selectedStruct.Tag).Type == Definition.FieldType.Structure)
                        element.Group = structGroupIndex.ToString();

                    NextFieldOnStruct();
                }
                else
                {
                    // A single binding ends after one click.
                    selectedField = string.Empty;
                }

                // Checks the new binding at once, so the validation icon updates after each click.
                CheckConsistency();
            }
            else
            {
                if (e.Button == MouseButtons.Left)
                {
                    element.Selected = true;
                }
                else if (e.Button == MouseButtons.Right)
                {
                    contextMenuStripElement.Tag = element;
                    contextMenuStripElement.Show(view.PointToScreen(e.Location));
                }
            }
        }

        private void menuItemElementRemoveFieldBinding_Click(object sender, EventArgs e)
        {
            // The element was stored in the menu's Tag when the menu was opened by a right-click
            // in view_ElementClick.
            if (contextMenuStripElement.Tag != null && contextMenuStripElement.Tag is Document.Element)
            {
                Document.Element element = (Document.Element)contextMenuStripElement.Tag;

                // Clearing the id unbinds the element from its field; its Group is left as it is.
                element.ID = null;

                CheckConsistency();
                view.Invalidate();
            }
        }
        #endregion

        #region Control Events
        /// <summary>
        /// Closing the window saves the document and hands the current sample to the mapper,
        /// through CloseDocument.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseDocument();
        }

        #region Drag & Drop
        private void view_DragEnter(object sender, DragEventArgs e)
        {
            //only continue if the data being dragged is a file-drop
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                // Without this effect, the drop would be refused and DragDrop would not be raised.
                e.Effect = DragDropEffects.Copy;
            }
        }

        private void view_DragDrop(object sender, DragEventArgs e)
        {
            // FileDrop data is an array of paths.
            string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

            // Only the first dropped file is opened.
            if (filenames.Length > 0)
            {
                LoadDocument(filenames[0]);
            }
        }
        #endregion
        #region DocumentCtrl Events
        /// <summary>
        /// Keeps the page box and buttons in step with page changes made in the view or by the
        /// toolbar.
        /// </summary>
        void view_PageChanged(object sender, EventArgs e)
        {
            toolStripTextBoxPages.Text = (view.CurrentPage + 1).ToString();
            toolStripButtonPageUp.Enabled = view.CurrentPage > 0;
            toolStripButtonPageDown.Enabled = view.CurrentPage < (view.PageCount - 1);
            // Gives the keyboard back to the view after the toolbar was used.
            view.Focus();
        }

        void view_ZoomChanged(object sender, EventArgs e)
        {
            // Uses the same "N %" format as the presets, for example 0.75 becomes "75 %", so the
            // zoom parsing reads it back.
            toolStripComboBoxZoom.Text = string.Format("{0} %", (int)(view.Zoom * 100));
            view.Focus();
        }

        void view_JustifyChanged(object sender, EventArgs e)
        {
            toolStripButtonJustify.Checked = view.Justify;
        }
        #endregion
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Disposes the components container, which owns the timers and context menus.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control and wires the handlers. The Open, Export and About
        /// buttons share the menu handlers, and a double-click on the tree goes to the Properties
        /// handler. The splitter starts at 220, the three timers tick every 10 ms, and the zoom
        /// presets are listed from 500 down to 10, the order that zoom in and zoom out rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.BottomToolStripPanel = new ToolStripPanel();
            this.TopToolStripPanel = new ToolStripPanel();
            this.menuStrip1 = new MenuStrip();
            this.menuItemFile = new ToolStripMenuItem();
            this.menuItemFileOpen = new ToolStripMenuItem();
            this.menuItemFileSave = new ToolStripMenuItem();
            this.menuItemFileExportToPdf = new ToolStripMenuItem();
            this.menuItemFilePrint = new ToolStripMenuItem();
            this.menuItemFileClose = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.menuItemFileDocumentTypes = new ToolStripMenuItem();
            this.menuItemFileSettings = new ToolStripMenuItem();
            this.toolStripSeparator = new ToolStripSeparator();
            this.menuItemFileExit = new ToolStripMenuItem();
            this.menuItemHelp = new ToolStripMenuItem();
            this.menuItemHelpAbout = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.RightToolStripPanel = new ToolStripPanel();
            this.LeftToolStripPanel = new ToolStripPanel();
            this.ContentPanel = new ToolStripContentPanel();
            this.toolStripContainer1 = new ToolStripContainer();
            this.statusBar = new StatusStrip();
            this.toolStripStatusLabelStatus = new ToolStripStatusLabel();
            this.toolStripStatusLabelPosition = new ToolStripStatusLabel();
            this.splitContainer1 = new SplitContainer();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.treeView1 = new TreeView();
            this.labelDescription = new Label();
            this.panelStruct = new Panel();
            this.buttonStructSkip = new Button();
            this.buttonStructCancel = new Button();
            this.view = new DocumentCtrl();
            this.toolBar = new ToolStrip();
            this.toolStripButtonOpen = new ToolStripButton();
            this.toolStripButtonExportToPdf = new ToolStripButton();
            this.toolStripButtonPrint = new ToolStripButton();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.toolStripLabel1 = new ToolStripLabel();
            this.toolStripTextBoxPages = new ToolStripTextBox();
            this.toolStripLabelPages = new ToolStripLabel();
            this.toolStripButtonPageUp = new ToolStripButton();
            this.toolStripButtonPageDown = new ToolStripButton();
            this.toolStripSeparator7 = new ToolStripSeparator();
            this.toolStripLabel2 = new ToolStripLabel();
            this.toolStripComboBoxZoom = new ToolStripComboBox();
            this.toolStripButtonZoomIn = new ToolStripButton();
            this.toolStripButtonZoomOut = new ToolStripButton();
            this.toolStripSeparator9 = new ToolStripSeparator();
            this.toolStripButtonJustify = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.toolStripButtonAbout = new ToolStripButton();
            this.toolBarDefinition = new ToolStrip();
            this.toolStripLabelDocuments = new ToolStripLabel();
            this.toolStripLabelValidation = new ToolStripLabel();
            this.toolStripButtonPrevDocument = new ToolStripButton();
            this.toolStripButtonNextDocument = new ToolStripButton();
            this.toolStripButtonDeleteDocument = new ToolStripButton();
            this.toolStripButtonTrain = new ToolStripButton();
            this.printDialog = new PrintDialog();
            this.fieldContextMenuStrip = new ContextMenuStrip(this.components);
            this.menuItemDefinitionSelectItem = new ToolStripMenuItem();
            this.menuItemDefinitionSelectElements = new ToolStripMenuItem();
            this.menuItemDefinitionAddField = new ToolStripMenuItem();
            this.menuItemDefinitionRemoveField = new ToolStripMenuItem();
            this.menuItemDefinitionProperties = new ToolStripMenuItem();
            this.toolStripButton1 = new ToolStripButton();
            this.timerInfoText = new System.Windows.Forms.Timer(this.components);
            this.timerShowDefPanel = new System.Windows.Forms.Timer(this.components);
            this.timerHideDefPanel = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStripElement = new ContextMenuStrip(this.components);
            this.menuItemElementRemoveFieldBinding = new ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.toolStripContainer1.BottomToolStripPanel.SuspendLayout();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.statusBar.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panelStruct.SuspendLayout();
            this.toolBar.SuspendLayout();
            this.toolBarDefinition.SuspendLayout();
            this.fieldContextMenuStrip.SuspendLayout();
            this.contextMenuStripElement.SuspendLayout();
            this.SuspendLayout();
            // 
            // BottomToolStripPanel
            // 
            this.BottomToolStripPanel.Location = new Point(0, 0);
            this.BottomToolStripPanel.Name = "BottomToolStripPanel";
            this.BottomToolStripPanel.Orientation = Orientation.Horizontal;
            this.BottomToolStripPanel.RowMargin = new Padding(3, 0, 0, 0);
            this.BottomToolStripPanel.Size = new Size(0, 0);
            // 
            // TopToolStripPanel
            // 
            this.TopToolStripPanel.Location = new Point(0, 0);
            this.TopToolStripPanel.Name = "TopToolStripPanel";
            this.TopToolStripPanel.Orientation = Orientation.Horizontal;
            this.TopToolStripPanel.RowMargin = new Padding(3, 0, 0, 0);
            this.TopToolStripPanel.Size = new Size(0, 0);
            // 
            // menuStrip1
            // 
            this.menuStrip1.AccessibleRole = AccessibleRole.MenuBar;
            this.menuStrip1.Dock = DockStyle.None;
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
                this.menuItemFile,
                this.menuItemHelp});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(930, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // menuItemFile
            // 
            this.menuItemFile.DropDownItems.AddRange(new ToolStripItem[] {
                this.menuItemFileOpen,
                this.menuItemFileSave,
                this.menuItemFileExportToPdf,
                this.menuItemFilePrint,
                this.menuItemFileClose,
                this.toolStripSeparator3,
                this.menuItemFileDocumentTypes,
                this.menuItemFileSettings,
                this.toolStripSeparator,
                this.menuItemFileExit});
            this.menuItemFile.Name = "menuItemFile";
            this.menuItemFile.Size = new Size(37, 20);
            this.menuItemFile.Text = "&File";
            // 
            // menuItemFileOpen
            // 
            this.menuItemFileOpen.Image = Resources.folder_16;
            this.menuItemFileOpen.ImageTransparentColor = Color.Magenta;
            this.menuItemFileOpen.Name = "menuItemFileOpen";
            this.menuItemFileOpen.ShortcutKeyDisplayString = "";
            this.menuItemFileOpen.ShortcutKeys = Keys.Control | Keys.O;
            this.menuItemFileOpen.Size = new Size(215, 22);
            this.menuItemFileOpen.Text = "&Open...";
            this.menuItemFileOpen.Click += new EventHandler(this.menuItemFileOpen_Click);
            // 
            // menuItemFileSave
            // 
            this.menuItemFileSave.Enabled = false;
            this.menuItemFileSave.Image = Resources.floppy_disk_16;
            this.menuItemFileSave.Name = "menuItemFileSave";
            this.menuItemFileSave.ShortcutKeyDisplayString = "";
            this.menuItemFileSave.ShortcutKeys = Keys.Control | Keys.S;
            this.menuItemFileSave.Size = new Size(215, 22);
            this.menuItemFileSave.Text = "Save";
            this.menuItemFileSave.Click += new EventHandler(this.menuItemFileSave_Click);
            // 
            // menuItemFileExportToPdf
            // 
            this.menuItemFileExportToPdf.Enabled = false;
            this.menuItemFileExportToPdf.Image = Resources.adobe_pdf_16;
            this.menuItemFileExportToPdf.Name = "menuItemFileExportToPdf";
            this.menuItemFileExportToPdf.Size = new Size(215, 22);
            this.menuItemFileExportToPdf.Text = "Export to PDF...";
            this.menuItemFileExportToPdf.Click += new EventHandler(this.menuItemFileExportToPdf_Click);
            // 
            // menuItemFilePrint
            // 
            this.menuItemFilePrint.Enabled = false;
            this.menuItemFilePrint.Image = Resources.printer_16;
            this.menuItemFilePrint.ImageTransparentColor = Color.Magenta;
            this.menuItemFilePrint.Name = "menuItemFilePrint";
            this.menuItemFilePrint.ShortcutKeyDisplayString = "";
            this.menuItemFilePrint.ShortcutKeys = Keys.Control | Keys.P;
            this.menuItemFilePrint.Size = new Size(215, 22);
            this.menuItemFilePrint.Text = "&Print...";
            this.menuItemFilePrint.Click += new EventHandler(this.menuItemFilePrint_Click);
            // 
            // menuItemFileClose
            // 
            this.menuItemFileClose.Enabled = false;
            this.menuItemFileClose.Name = "menuItemFileClose";
            this.menuItemFileClose.Size = new Size(215, 22);
            this.menuItemFileClose.Text = "Close";
            this.menuItemFileClose.Click += new EventHandler(this.menuItemFileClose_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(212, 6);
            // 
            // menuItemFileDocumentTypes
            // 
            this.menuItemFileDocumentTypes.Image = Resources.paper_content_pencil_16;
            this.menuItemFileDocumentTypes.Name = "menuItemFileDocumentTypes";
            this.menuItemFileDocumentTypes.ShortcutKeyDisplayString = "";
            this.menuItemFileDocumentTypes.ShortcutKeys = Keys.Control | Keys.D;
            this.menuItemFileDocumentTypes.Size = new Size(215, 22);
            this.menuItemFileDocumentTypes.Text = "Document &Types...";
            this.menuItemFileDocumentTypes.Click += new EventHandler(this.menuItemFileDocumentTypes_Click);
            // 
            // menuItemFileSettings
            // 
            this.menuItemFileSettings.Name = "menuItemFileSettings";
            this.menuItemFileSettings.Size = new Size(215, 22);
            this.menuItemFileSettings.Text = "Settings...";
            this.menuItemFileSettings.Click += new EventHandler(this.menuItemFileSettings_Click);
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            this.toolStripSeparator.Size = new Size(212, 6);
            // 
            // menuItemFileExit
            // 
            this.menuItemFileExit.Name = "menuItemFileExit";
            this.menuItemFileExit.Size = new Size(215, 22);
            this.menuItemFileExit.Text = "E&xit";
            this.menuItemFileExit.Click += new EventHandler(this.menuItemFileExit_Click);
            // 
            // menuItemHelp
            // 
            this.menuItemHelp.DropDownItems.AddRange(new ToolStripItem[] {
                this.menuItemHelpAbout});
            this.menuItemHelp.Name = "menuItemHelp";
            this.menuItemHelp.Size = new Size(44, 20);
            this.menuItemHelp.Text = "&Help";
            // 
            // menuItemHelpAbout
            // 
            this.menuItemHelpAbout.Image = Resources.questionmark_16;
            this.menuItemHelpAbout.Name = "menuItemHelpAbout";
            this.menuItemHelpAbout.Size = new Size(174, 22);
            this.menuItemHelpAbout.Text = "&About Composer...";
            this.menuItemHelpAbout.Click += new EventHandler(this.menuItemHelpAbout_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(160, 6);
            // 
            // RightToolStripPanel
            // 
            this.RightToolStripPanel.Location = new Point(0, 0);
            this.RightToolStripPanel.Name = "RightToolStripPanel";
            this.RightToolStripPanel.Orientation = Orientation.Horizontal;
            this.RightToolStripPanel.RowMargin = new Padding(3, 0, 0, 0);
            this.RightToolStripPanel.Size = new Size(0, 0);
            // 
            // LeftToolStripPanel
            // 
            this.LeftToolStripPanel.Location = new Point(0, 0);
            this.LeftToolStripPanel.Name = "LeftToolStripPanel";
            this.LeftToolStripPanel.Orientation = Orientation.Horizontal;
            this.LeftToolStripPanel.RowMargin = new Padding(3, 0, 0, 0);
            this.LeftToolStripPanel.Size = new Size(0, 0);
            // 
            // ContentPanel
            // 
            this.ContentPanel.AutoScroll = true;
            this.ContentPanel.Size = new Size(661, 426);
            // 
            // toolStripContainer1
            // 
            this.toolStripContainer1.BottomToolStripPanel.Controls.Add(this.statusBar);
            this.toolStripContainer1.ContentPanel.AutoScroll = true;
            this.toolStripContainer1.ContentPanel.Controls.Add(this.splitContainer1);
            this.toolStripContainer1.ContentPanel.Size = new Size(930, 606);
            this.toolStripContainer1.Dock = DockStyle.Fill;
            this.toolStripContainer1.LeftToolStripPanelVisible = false;
            this.toolStripContainer1.Location = new Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.RightToolStripPanelVisible = false;
            this.toolStripContainer1.Size = new Size(930, 677);
            this.toolStripContainer1.TabIndex = 1;
            this.toolStripContainer1.Text = "toolStripContainer1";
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.menuStrip1);
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolBar);
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolBarDefinition);
            // 
            // statusBar
            // 
            this.statusBar.AllowItemReorder = true;
            this.statusBar.AllowMerge = false;
            this.statusBar.Dock = DockStyle.None;
            this.statusBar.Items.AddRange(new ToolStripItem[] {
                this.toolStripStatusLabelStatus,
                this.toolStripStatusLabelPosition});
            this.statusBar.Location = new Point(0, 0);
            this.statusBar.Name = "statusBar";
            this.statusBar.Size = new Size(930, 22);
            this.statusBar.TabIndex = 0;
            this.statusBar.Resize += new EventHandler(this.statusBar_Resize);
            // 
            // toolStripStatusLabelStatus
            // 
            this.toolStripStatusLabelStatus.AutoSize = false;
            this.toolStripStatusLabelStatus.Name = "toolStripStatusLabelStatus";
            this.toolStripStatusLabelStatus.Size = new Size(0, 17);
            // 
            // toolStripStatusLabelPosition
            // 
            this.toolStripStatusLabelPosition.AutoSize = false;
            this.toolStripStatusLabelPosition.Name = "toolStripStatusLabelPosition";
            this.toolStripStatusLabelPosition.Size = new Size(90, 17);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = FixedPanel.Panel1;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.tableLayoutPanel1);
            this.splitContainer1.Panel2.AutoScroll = true;
            this.splitContainer1.Panel2.Controls.Add(this.view);
            this.splitContainer1.Size = new Size(930, 606);
            this.splitContainer1.SplitterDistance = 220;
            this.splitContainer1.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.BackColor = SystemColors.Control;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.treeView1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.labelDescription, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.panelStruct, 0, 2);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 197F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new Size(220, 606);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // treeView1
            // 
            this.treeView1.Dock = DockStyle.Fill;
            this.treeView1.Location = new Point(3, 3);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new Size(214, 372);
            this.treeView1.TabIndex = 3;
            this.treeView1.DoubleClick += new EventHandler(this.menuItemDefinitionProperties_Click);
            this.treeView1.KeyDown += new KeyEventHandler(this.treeView1_KeyDown);
            this.treeView1.BeforeSelect += new TreeViewCancelEventHandler(this.treeView1_BeforeSelect);
            this.treeView1.MouseClick += new MouseEventHandler(this.treeView1_MouseClick);
            // 
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.BorderStyle = BorderStyle.FixedSingle;
            this.labelDescription.Dock = DockStyle.Fill;
            this.labelDescription.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.labelDescription.Location = new Point(3, 378);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new Size(214, 197);
            this.labelDescription.TabIndex = 2;
            this.labelDescription.Text = "labelDescription";
            this.labelDescription.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelStruct
            // 
            this.panelStruct.Controls.Add(this.buttonStructSkip);
            this.panelStruct.Controls.Add(this.buttonStructCancel);
            this.panelStruct.Dock = DockStyle.Fill;
            this.panelStruct.Location = new Point(3, 578);
            this.panelStruct.Name = "panelStruct";
            this.panelStruct.Size = new Size(214, 25);
            this.panelStruct.TabIndex = 4;
            this.panelStruct.Visible = false;
            // 
            // buttonStructSkip
            // 
            this.buttonStructSkip.Dock = DockStyle.Right;
            this.buttonStructSkip.Enabled = false;
            this.buttonStructSkip.Location = new Point(64, 0);
            this.buttonStructSkip.Name = "buttonStructSkip";
            this.buttonStructSkip.Size = new Size(75, 25);
            this.buttonStructSkip.TabIndex = 1;
            this.buttonStructSkip.Text = "Skip";
            this.buttonStructSkip.UseVisualStyleBackColor = true;
            this.buttonStructSkip.Click += new EventHandler(this.buttonStructSkip_Click);
            // 
            // buttonStructCancel
            // 
            this.buttonStructCancel.Dock = DockStyle.Right;
            this.buttonStructCancel.Location = new Point(139, 0);
            this.buttonStructCancel.Name = "buttonStructCancel";
            this.buttonStructCancel.Size = new Size(75, 25);
            this.buttonStructCancel.TabIndex = 0;
            this.buttonStructCancel.Text = "Cancel";
            this.buttonStructCancel.UseVisualStyleBackColor = true;
            this.buttonStructCancel.Click += new EventHandler(this.buttonStructCancel_Click);
            // 
            // view
            // 
            this.view.AccessibleRole = AccessibleRole.Document;
            this.view.AllowDrop = true;
            this.view.AutoScroll = true;
            this.view.BackColor = Color.LightCyan;
            this.view.BorderStyle = BorderStyle.Fixed3D;
            this.view.CurrentPage = 0;
            this.view.Dock = DockStyle.Fill;
            this.view.Justify = false;
            this.view.Location = new Point(0, 0);
            this.view.Name = "view";
            this.view.Size = new Size(706, 606);
            this.view.TabIndex = 0;
            this.view.Zoom = 1D;
            this.view.ElementClick += new ElementClickEventHandler(this.view_ElementClick);
            this.view.PageChanged += new EventHandler(this.view_PageChanged);
            this.view.ZoomChanged += new EventHandler(this.view_ZoomChanged);
            this.view.JustifyChanged += new EventHandler(this.view_JustifyChanged);
            this.view.DragDrop += new DragEventHandler(this.view_DragDrop);
            this.view.DragEnter += new DragEventHandler(this.view_DragEnter);
            // 
            // toolBar
            // 
            this.toolBar.AccessibleRole = AccessibleRole.ToolBar;
            this.toolBar.Dock = DockStyle.None;
            this.toolBar.Items.AddRange(new ToolStripItem[] {
                this.toolStripButtonOpen,
                this.toolStripButtonExportToPdf,
                this.toolStripButtonPrint,
                this.toolStripSeparator4,
                this.toolStripLabel1,
                this.toolStripTextBoxPages,
                this.toolStripLabelPages,
                this.toolStripButtonPageUp,
                this.toolStripButtonPageDown,
                this.toolStripSeparator7,
                this.toolStripLabel2,
                this.toolStripComboBoxZoom,
                this.toolStripButtonZoomIn,
                this.toolStripButtonZoomOut,
                this.toolStripSeparator9,
                this.toolStripButtonJustify,
                this.toolStripSeparator2,
                this.toolStripButtonAbout});
            this.toolBar.Location = new Point(3, 24);
            this.toolBar.Name = "toolBar";
            this.toolBar.Size = new Size(425, 25);
            this.toolBar.TabIndex = 1;
            // 
            // toolStripButtonOpen
            // 
            this.toolStripButtonOpen.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonOpen.Image = Resources.folder_16;
            this.toolStripButtonOpen.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonOpen.Name = "toolStripButtonOpen";
            this.toolStripButtonOpen.Size = new Size(23, 22);
            this.toolStripButtonOpen.Text = "Open Document";
            this.toolStripButtonOpen.Click += new EventHandler(this.menuItemFileOpen_Click);
            // 
            // toolStripButtonExportToPdf
            // 
            this.toolStripButtonExportToPdf.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonExportToPdf.Enabled = false;
            this.toolStripButtonExportToPdf.Image = Resources.adobe_pdf_16;
            this.toolStripButtonExportToPdf.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonExportToPdf.Name = "toolStripButtonExportToPdf";
            this.toolStripButtonExportToPdf.Size = new Size(23, 22);
            this.toolStripButtonExportToPdf.Text = "Export to PDF";
            this.toolStripButtonExportToPdf.Click += new EventHandler(this.menuItemFileExportToPdf_Click);
            // 
            // toolStripButtonPrint
            // 
            this.toolStripButtonPrint.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPrint.Enabled = false;
            this.toolStripButtonPrint.Image = Resources.printer_16;
            this.toolStripButtonPrint.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonPrint.Name = "toolStripButtonPrint";
            this.toolStripButtonPrint.Size = new Size(23, 22);
            this.toolStripButtonPrint.Text = "Print Document";
            this.toolStripButtonPrint.Click += new EventHandler(this.toolStripButtonPrint_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(6, 25);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new Size(33, 22);
            this.toolStripLabel1.Text = "Page";
            // 
            // toolStripTextBoxPages
            // 
            this.toolStripTextBoxPages.Name = "toolStripTextBoxPages";
            this.toolStripTextBoxPages.Size = new Size(30, 25);
            this.toolStripTextBoxPages.TextBoxTextAlign = HorizontalAlignment.Center;
            this.toolStripTextBoxPages.KeyDown += new KeyEventHandler(this.toolStripTextBoxPages_KeyDown);
            // 
            // toolStripLabelPages
            // 
            this.toolStripLabelPages.Name = "toolStripLabelPages";
            this.toolStripLabelPages.Size = new Size(21, 22);
            this.toolStripLabelPages.Text = "/ 0";
            // 
            // toolStripButtonPageUp
            // 
            this.toolStripButtonPageUp.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPageUp.Enabled = false;
            this.toolStripButtonPageUp.Image = Resources.arrow_up_16;
            this.toolStripButtonPageUp.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonPageUp.Name = "toolStripButtonPageUp";
            this.toolStripButtonPageUp.Size = new Size(23, 22);
            this.toolStripButtonPageUp.Text = "Previous page";
            this.toolStripButtonPageUp.Click += new EventHandler(this.toolStripButtonPageUp_Click);
            // 
            // toolStripButtonPageDown
            // 
            this.toolStripButtonPageDown.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPageDown.Enabled = false;
            this.toolStripButtonPageDown.Image = Resources.arrow_down_16;
            this.toolStripButtonPageDown.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonPageDown.Name = "toolStripButtonPageDown";
            this.toolStripButtonPageDown.Size = new Size(23, 22);
            this.toolStripButtonPageDown.Text = "Next page";
            this.toolStripButtonPageDown.Click += new EventHandler(this.toolStripButtonPageDown_Click);
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new Size(6, 25);
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new Size(39, 22);
            this.toolStripLabel2.Text = "Zoom";
            // 
            // toolStripComboBoxZoom
            // 
            this.toolStripComboBoxZoom.AutoSize = false;
            this.toolStripComboBoxZoom.DropDownHeight = 150;
            this.toolStripComboBoxZoom.DropDownWidth = 55;
            this.toolStripComboBoxZoom.IntegralHeight = false;
            this.toolStripComboBoxZoom.Items.AddRange(new object[] {
                "500 %",
                "300 %",
                "200 %",
                "150 %",
                "100 %",
                "75 %",
                "50 %",
                "33 %",
                "25 %",
                "10 %"});
            this.toolStripComboBoxZoom.Name = "toolStripComboBoxZoom";
            this.toolStripComboBoxZoom.Size = new Size(55, 23);
            this.toolStripComboBoxZoom.ToolTipText = "Zoom";
            this.toolStripComboBoxZoom.SelectedIndexChanged += new EventHandler(this.toolStripComboBoxZoom_SelectedIndexChanged);
            this.toolStripComboBoxZoom.KeyUp += new KeyEventHandler(this.toolStripComboBoxZoom_KeyUp);
            // 
            // toolStripButtonZoomIn
            // 
            this.toolStripButtonZoomIn.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonZoomIn.Enabled = false;
            this.toolStripButtonZoomIn.Image = Resources.zoom_in_16;
            this.toolStripButtonZoomIn.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonZoomIn.Name = "toolStripButtonZoomIn";
            this.toolStripButtonZoomIn.Size = new Size(23, 22);
            this.toolStripButtonZoomIn.Text = "Zoom in";
            this.toolStripButtonZoomIn.Click += new EventHandler(this.toolStripButtonZoomIn_Click);
            // 
            // toolStripButtonZoomOut
            // 
            this.toolStripButtonZoomOut.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonZoomOut.Enabled = false;
            this.toolStripButtonZoomOut.Image = Resources.zoom_out_16;
            this.toolStripButtonZoomOut.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonZoomOut.Name = "toolStripButtonZoomOut";
            this.toolStripButtonZoomOut.Size = new Size(23, 22);
            this.toolStripButtonZoomOut.Text = "Zoom out";
            this.toolStripButtonZoomOut.Click += new EventHandler(this.toolStripButtonZoomOut_Click);
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.Size = new Size(6, 25);
            // 
            // toolStripButtonJustify
            // 
            this.toolStripButtonJustify.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonJustify.Image = Resources.justify_16;
            this.toolStripButtonJustify.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonJustify.Name = "toolStripButtonJustify";
            this.toolStripButtonJustify.Size = new Size(23, 22);
            this.toolStripButtonJustify.Text = "Justify";
            this.toolStripButtonJustify.Click += new EventHandler(this.toolStripButtonJustify_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(6, 25);
            // 
            // toolStripButtonAbout
            // 
            this.toolStripButtonAbout.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonAbout.Image = Resources.questionmark_16;
            this.toolStripButtonAbout.ImageScaling = ToolStripItemImageScaling.None;
            this.toolStripButtonAbout.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonAbout.Name = "toolStripButtonAbout";
            this.toolStripButtonAbout.Size = new Size(23, 22);
            this.toolStripButtonAbout.Text = "About Composer";
            this.toolStripButtonAbout.Click += new EventHandler(this.menuItemHelpAbout_Click);
            // 
            // toolBarDefinition
            // 
            this.toolBarDefinition.Dock = DockStyle.None;
            this.toolBarDefinition.Items.AddRange(new ToolStripItem[] {
                this.toolStripLabelDocuments,
                this.toolStripLabelValidation,
                this.toolStripButtonPrevDocument,
                this.toolStripButtonNextDocument,
                this.toolStripButtonDeleteDocument,
                this.toolStripButtonTrain});
            this.toolBarDefinition.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolBarDefinition.Location = new Point(415, 49);
            this.toolBarDefinition.Name = "toolBarDefinition";
            this.toolBarDefinition.Size = new Size(352, 25);
            this.toolBarDefinition.TabIndex = 2;
            this.toolBarDefinition.Visible = false;
            // 
            // toolStripLabelDocuments
            // 
            this.toolStripLabelDocuments.Name = "toolStripLabelDocuments";
            this.toolStripLabelDocuments.Size = new Size(136, 22);
            this.toolStripLabelDocuments.Text = "Sample document 0 of 0";
            // 
            // toolStripLabelValidation
            // 
            this.toolStripLabelValidation.AutoSize = false;
            this.toolStripLabelValidation.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripLabelValidation.Name = "toolStripLabelValidation";
            this.toolStripLabelValidation.Size = new Size(16, 16);
            // 
            // toolStripButtonPrevDocument
            // 
            this.toolStripButtonPrevDocument.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPrevDocument.Image = Resources.arrow_left_16;
            this.toolStripButtonPrevDocument.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonPrevDocument.Name = "toolStripButtonPrevDocument";
            this.toolStripButtonPrevDocument.Size = new Size(23, 22);
            this.toolStripButtonPrevDocument.Text = "Previous document";
            this.toolStripButtonPrevDocument.Click += new EventHandler(this.toolStripButtonPrevDocument_Click);
            // 
            // toolStripButtonNextDocument
            // 
            this.toolStripButtonNextDocument.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonNextDocument.Image = Resources.arrow_right_16;
            this.toolStripButtonNextDocument.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonNextDocument.Name = "toolStripButtonNextDocument";
            this.toolStripButtonNextDocument.Size = new Size(23, 22);
            this.toolStripButtonNextDocument.Text = "Next document";
            this.toolStripButtonNextDocument.Click += new EventHandler(this.toolStripButtonNextDocument_Click);
            // 
            // toolStripButtonDeleteDocument
            // 
            this.toolStripButtonDeleteDocument.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDeleteDocument.Image = Resources.cancel_16;
            this.toolStripButtonDeleteDocument.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonDeleteDocument.Name = "toolStripButtonDeleteDocument";
            this.toolStripButtonDeleteDocument.Size = new Size(23, 22);
            this.toolStripButtonDeleteDocument.Text = "Remove sample document";
            this.toolStripButtonDeleteDocument.Click += new EventHandler(this.toolStripButtonDeleteDocument_Click);
            // 
            // toolStripButtonTrain
            // 
            this.toolStripButtonTrain.Image = Resources.lightbulb_16;
            this.toolStripButtonTrain.ImageTransparentColor = Color.Magenta;
            this.toolStripButtonTrain.Name = "toolStripButtonTrain";
            this.toolStripButtonTrain.Size = new Size(119, 22);
            this.toolStripButtonTrain.Text = "Teach networks...";
            this.toolStripButtonTrain.Click += new EventHandler(this.toolStripButtonTrain_Click);
            // 
            // printDialog
            // 
            this.printDialog.AllowPrintToFile = false;
            this.printDialog.UseEXDialog = true;
            // 
            // fieldContextMenuStrip
            // 
            this.fieldContextMenuStrip.Items.AddRange(new ToolStripItem[] {
                this.menuItemDefinitionSelectItem,
                this.menuItemDefinitionSelectElements,
                this.menuItemDefinitionAddField,
                this.menuItemDefinitionRemoveField,
                this.menuItemDefinitionProperties});
            this.fieldContextMenuStrip.Name = "fieldContextMenuStrip";
            this.fieldContextMenuStrip.Size = new Size(157, 114);
            // 
            // menuItemDefinitionSelectItem
            // 
            this.menuItemDefinitionSelectItem.Name = "menuItemDefinitionSelectItem";
            this.menuItemDefinitionSelectItem.Size = new Size(156, 22);
            this.menuItemDefinitionSelectItem.Text = "Select element";
            this.menuItemDefinitionSelectItem.Click += new EventHandler(this.menuItemDefinitionSelectItem_Click);
            // 
            // menuItemDefinitionSelectElements
            // 
            this.menuItemDefinitionSelectElements.Name = "menuItemDefinitionSelectElements";
            this.menuItemDefinitionSelectElements.Size = new Size(156, 22);
            this.menuItemDefinitionSelectElements.Text = "Select elements";
            this.menuItemDefinitionSelectElements.Click += new EventHandler(this.menuItemDefinitionSelectElements_Click);
            // 
            // menuItemDefinitionAddField
            // 
            this.menuItemDefinitionAddField.Name = "menuItemDefinitionAddField";
            this.menuItemDefinitionAddField.Size = new Size(156, 22);
            this.menuItemDefinitionAddField.Text = "Add field...";
            this.menuItemDefinitionAddField.Click += new EventHandler(this.menuItemDefinitionAddField_Click);
            // 
            // menuItemDefinitionRemoveField
            // 
            this.menuItemDefinitionRemoveField.Name = "menuItemDefinitionRemoveField";
            this.menuItemDefinitionRemoveField.Size = new Size(156, 22);
            this.menuItemDefinitionRemoveField.Text = "Remove";
            this.menuItemDefinitionRemoveField.Click += new EventHandler(this.menuItemDefinitionRemoveField_Click);
            // 
            // menuItemDefinitionProperties
            // 
            this.menuItemDefinitionProperties.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.menuItemDefinitionProperties.Name = "menuItemDefinitionProperties";
            this.menuItemDefinitionProperties.Size = new Size(156, 22);
            this.menuItemDefinitionProperties.Text = "Properties...";
            this.menuItemDefinitionProperties.Click += new EventHandler(this.menuItemDefinitionProperties_Click);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.ImageTransparentColor = Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new Size(23, 22);
            this.toolStripButton1.Text = "toolStripButton1";
            // 
            // timerInfoText
            // 
            this.timerInfoText.Interval = 10;
            this.timerInfoText.Tick += new EventHandler(this.timerInfoText_Tick);
            // 
            // timerShowDefPanel
            // 
            this.timerShowDefPanel.Interval = 10;
            this.timerShowDefPanel.Tick += new EventHandler(this.timerShowDefPanel_Tick);
            // 
            // timerHideDefPanel
            // 
            this.timerHideDefPanel.Interval = 10;
            this.timerHideDefPanel.Tick += new EventHandler(this.timerHideDefPanel_Tick);
            // 
            // contextMenuStripElement
            // 
            this.contextMenuStripElement.Items.AddRange(new ToolStripItem[] {
                this.menuItemElementRemoveFieldBinding});
            this.contextMenuStripElement.Name = "contextMenuStripElement";
            this.contextMenuStripElement.Size = new Size(188, 26);
            // 
            // menuItemElementRemoveFieldBinding
            // 
            this.menuItemElementRemoveFieldBinding.Name = "menuItemElementRemoveFieldBinding";
            this.menuItemElementRemoveFieldBinding.Size = new Size(187, 22);
            this.menuItemElementRemoveFieldBinding.Text = "Remove field binding";
            this.menuItemElementRemoveFieldBinding.Click += new EventHandler(this.menuItemElementRemoveFieldBinding_Click);
            // 
            // MainForm
            // 
            this.AccessibleRole = AccessibleRole.Window;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(930, 677);
            this.Controls.Add(this.toolStripContainer1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new Size(300, 300);
            this.Name = "MainForm";
            this.Text = "Composer";
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.toolStripContainer1.BottomToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.BottomToolStripPanel.PerformLayout();
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panelStruct.ResumeLayout(false);
            this.toolBar.ResumeLayout(false);
            this.toolBar.PerformLayout();
            this.toolBarDefinition.ResumeLayout(false);
            this.toolBarDefinition.PerformLayout();
            this.fieldContextMenuStrip.ResumeLayout(false);
            this.contextMenuStripElement.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
