/*
 * Shows a modal dialog that either creates a new field in a definition tree or edits an existing
 * field's options: name, kind (element, structure or formula), absolute or relative position,
 * default value, optional, temporary and join flags, and formula. For a new field,
 * CurrentDefinition and optionally ParentStructure are supplied. For an edit, assigning Field
 * copies the field into the controls and fills the relative-position combo by walking the
 * definition tree. Radio and checkbox handlers enable or disable controls as the kind and options
 * change, and the formula box is parsed on every edit to show a valid or warning icon. On OK the
 * inputs are checked, then written to a field created through DefinitionManager or to the edited
 * field, and the dialog closes with DialogResult.OK; a failed check is shown in a message box and
 * the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Composer
{
	internal class FieldForm:Form
	{
		/// <summary>
		/// Target definition for a new field; buttonOk_Click reads it only in new-field mode and
		/// throws if it was never set.
		/// </summary>
		private Definition definition;
		/// <summary>
		/// Parent for a new field; null means the definition's root field, and it also prefixes the
		/// duplicate-name lookup.
		/// </summary>
		private Definition.Field structure;
		/// <summary>
		/// In edit mode, the field being edited; in new-field mode, buttonOk_Click assigns it after
		/// AddField succeeds, so the Field getter returns the created field.
		/// </summary>
		private Definition.Field field;
		/// <summary>
		/// Fixed at construction; chooses which controls are locked and whether OK creates or
		/// updates.
		/// </summary>
		private bool newField;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBoxFieldName;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.RadioButton radioStruct;
		private System.Windows.Forms.RadioButton radioFunction;
		private System.Windows.Forms.RadioButton radioField;
		private System.Windows.Forms.GroupBox groupFieldProperties;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.CheckBox checkBoxOptional;
		private System.Windows.Forms.CheckBox checkBoxTemporary;
		private System.Windows.Forms.CheckBox checkBoxJoin;
		private System.Windows.Forms.TextBox textBoxJoin;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textBoxFunction;
		private System.Windows.Forms.PictureBox pictureBoxFormulaValidation;
		private System.Windows.Forms.ToolTip toolTipFormulaValidation;
		private System.Windows.Forms.TextBox textBoxDefValue;
		private System.Windows.Forms.Label labelDefValue;
		private System.Windows.Forms.GroupBox groupFieldPosition;
		private System.Windows.Forms.ComboBox comboRelativeTo;
		private System.Windows.Forms.RadioButton radioPosRelative;
		private System.Windows.Forms.RadioButton radioPosAbsolute;

		/// <summary>
		/// Translated strings from Dict.Singleton are applied after InitializeComponent, replacing
		/// the designer's English texts.
		/// </summary>
		internal FieldForm(bool newField)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.newField = newField;

			// Checking radioField raises radioField_CheckedChanged, which enables the element
			// controls; checking radioPosAbsolute raises its handler, which disables the combo.
			if(newField) {
				radioField.Checked = true;
				radioPosAbsolute.Checked = true;
			}
			else {
				// In edit mode the name and kind are fixed, so only the options outside this group
				// can change.
				groupFieldProperties.Enabled = false;
				textBoxFieldName.Enabled = false;
				radioField.Enabled = false;
				radioStruct.Enabled = false;
				radioFunction.Enabled = false;
			}

			// init dictionary:
			this.Text = Dict.Singleton["field_properties"];
			groupFieldProperties.Text = Dict.Singleton["field_properties"];
			label1.Text = Dict.Singleton["name"] + ":";
			label2.Text = Dict.Singleton["type"] + ":";
			labelDefValue.Text = Dict.Singleton["default_value"] + ":";
			radioField.Text = Dict.Singleton["field"];
			radioStruct.Text = Dict.Singleton["structure"];
			radioFunction.Text = Dict.Singleton["formula"];
			checkBoxOptional.Text = Dict.Singleton["optional"];
			checkBoxTemporary.Text = Dict.Singleton["temporary"];
			checkBoxJoin.Text = Dict.Singleton["join"];
			label3.Text = Dict.Singleton["function"] + ":";

		}

		/// <summary>
		/// The setter copies each stored property of the field into the controls.
		/// </summary>
		internal Definition.Field Field {
			get { return field; }
			set {
				field = value;
				textBoxFieldName.Text = field.Name;

				// Checking a type radio raises its CheckedChanged handler, so the enabled state
				// follows the stored type; a type outside these three, such as Root, checks none
				// of them.
				if(field.Type == Definition.FieldType.Element)
					radioField.Checked = true;
				else if(field.Type == Definition.FieldType.Structure)
					radioStruct.Checked = true;
				else if(field.Type == Definition.FieldType.Function)
					radioFunction.Checked = true;
				// The Field setter reads field.Owner.RootField, so the field must already belong
				// to a definition; assign it only after construction so the type radios can fire
				// their handlers and update the enabled state.
				Utils.FieldExt fe = new Utils.FieldExt(field);
				// An empty RelativeTo means absolute positioning; any other value checks the
				// relative radio, whose handler enables the combo.
				if(fe.RelativeTo == String.Empty)
					radioPosAbsolute.Checked = true;
				else
					radioPosRelative.Checked = true;

				// FillRelativeCombo compares against this.field, so the field must be set before
				// the combo is filled; the combo is never cleared, so setting Field twice lists
				// every candidate twice.
				FillRelativeCombo(field.Owner.RootField);

				textBoxDefValue.Text = field.DefaultValue;
				checkBoxOptional.Checked = field.Optional;
				checkBoxTemporary.Checked = field.Temporary;
				// Its CheckedChanged handler enables textBoxJoin only when join is on.
				checkBoxJoin.Checked = field.Join;
				textBoxJoin.Text = field.JoinBond;
				// Assigning the text raises textBoxFunction_TextChanged, so the icon reflects the
				// stored formula as soon as the dialog opens.
				textBoxFunction.Text = field.Formula;
			}
		}

		/// <summary>
		/// Walks the tree from f depth-first, descending through root and structure nodes and
		/// listing only non-optional element entries other than the edited field. Fields already
		/// relative to the edited one are skipped, so picking one cannot form a cycle.
		/// </summary>
		private void FillRelativeCombo(Definition.Field f)
		{
			// Function entries match neither branch and are never listed.
			if(f.Type == Definition.FieldType.Structure || f.Type == Definition.FieldType.Root) {
				foreach(Definition.Field chl in f.ChildFields)
					FillRelativeCombo(chl);
			}
			else if(f.Type == Definition.FieldType.Element && f != field && !f.Optional) {
				// In new-field mode field is still null here, so IsRelativeTo receives null.
				if(new Utils.FieldExt(f).IsRelativeTo(field) == false) {
					// Add returns the new item's index, which the selection below uses.
					int i = comboRelativeTo.Items.Add(f.LocalName);
					// Selects the entry whose LocalName equals the stored RelativeTo; with several
					// matches the last one visited wins.
					if(f.LocalName == new Utils.FieldExt(field).RelativeTo) {
						comboRelativeTo.SelectedIndex = i;
					}
				}
			}
		}

		/// <summary>
		/// Both setters are inputs that only new-field mode reads: the structure to add under, and
		/// the definition used for the duplicate check and the root fallback.
		/// </summary>
		internal Definition.Field ParentStructure { set { structure = value; } }
		internal Definition CurrentDefinition { set { definition = value; } }

		/// <summary>
		/// In new-field mode the checks run in this order: name pattern, definition present,
		/// duplicate name, formula parse. Only after all of them does AddField run, so rejected
		/// input never changes the definition.
		/// </summary>
		private void buttonOk_Click(object sender, EventArgs e)
		{
			try {
				// Checked first so that the relative-position rule applies in both modes.
				if(radioPosRelative.Checked && comboRelativeTo.SelectedIndex == -1)
					throw new Exception("Relative field is not selected");

				if(newField) {
					// Rejects an empty name as well, since "+" requires at least one character.
					Regex rx = new Regex("^[A-Za-z0-9_-]+$");
					// For example "order-id_2" matches, while "order id" fails on the space.
					if(rx.IsMatch(textBoxFieldName.Text) == false)
						throw new Exception("Field name can only contain following characters: A-Z, a-z, 0-9, _ and -.");

					// Without a definition, the duplicate lookup and the root fallback below would
					// fail with a null reference.
					if(definition == null)
						throw new Exception("Definition isn't defininied.");

					// The lookup key is the parent structure's LocalName plus "/" plus the new
					// name, or just the new name at root level; for structure "items" and name
					// "qty" it is "items/qty".
					if(definition.GetField(((structure != null) ? structure.LocalName + "/" : "") + textBoxFieldName.Text) != null)
						throw new Exception("Field named " + textBoxFieldName.Text + " already exists, please choose another.");

					// Element is the default kind; because the radios are mutually exclusive, at
					// most one override applies.
					Definition.FieldType ft = Definition.FieldType.Element;
					if(radioStruct.Checked)
						ft = Definition.FieldType.Structure;
					else if(radioFunction.Checked)
						ft = Definition.FieldType.Function;

					// The formula is parsed before AddField so that an invalid formula leaves the
					// definition unchanged.
					try {
						// The constructed Formula is discarded; only whether the constructor
						// throws matters.
						new Lib.Utils.Formula(textBoxFunction.Text);
					}
					catch(Exception) {
						throw new Exception("Entered function is not valid, please correct the function and try again.");
					}

					// With no parent structure the field is added to the definition's root field.
					field = Dom.DefinitionManager.Singleton.AddField(structure != null ? structure : definition.RootField, textBoxFieldName.Text, ft);
					// These options are copied even when the chosen kind disabled their controls,
					// so a structure or formula still receives whatever those controls hold.
					field.DefaultValue = textBoxDefValue.Text;
					field.Optional = checkBoxOptional.Checked;
					field.Temporary = checkBoxTemporary.Checked;
					field.Join = checkBoxJoin.Checked;
					field.JoinBond = textBoxJoin.Text;
					field.Formula = textBoxFunction.Text;
					// The position is stored through FieldExt rather than on the field itself;
					// String.Empty records absolute positioning, which is the same encoding the
					// Field setter reads.
					Utils.FieldExt fe = new Utils.FieldExt(field);
					// The SelectedItem cast holds because the combo is filled only with LocalName
					// strings.
					fe.RelativeTo = radioPosAbsolute.Checked ? String.Empty : (string)comboRelativeTo.SelectedItem;
				}
				else {
					// Name and type are not read back in edit mode, so only the options below
					// change.
					if(field == null)
						throw new Exception("Field isn't definied.");
					// The formula is parsed before the field is updated, so an invalid formula
					// leaves the field unchanged.
					try {
						new Lib.Utils.Formula(textBoxFunction.Text);
					}
					catch(Exception) {
						throw new Exception("Entered function is not valid, please correct the function and try again.");
					}
					field.DefaultValue = textBoxDefValue.Text;
					field.Optional = checkBoxOptional.Checked;
					field.Temporary = checkBoxTemporary.Checked;
					field.Join = checkBoxJoin.Checked;
					field.JoinBond = textBoxJoin.Text;
					field.Formula = textBoxFunction.Text;
					Utils.FieldExt fe = new Utils.FieldExt(field);
					// SelectedItem is non-null here when the relative radio is checked, because a
					// relative position with no selection was rejected at the top.
					fe.RelativeTo = radioPosAbsolute.Checked ? String.Empty : (string)comboRelativeTo.SelectedItem;
				}

				// Closing is reached only when no check above threw; any failure shows its message
				// and keeps the dialog open.
				DialogResult = DialogResult.OK;
				Close();
			}
			catch(Exception err) {
				MessageBox.Show(err.Message, "Error");
			}
		}

		/// <summary>
		/// Only the newly checked radio acts, because CheckedChanged also fires on the one being
		/// unchecked.
		/// </summary>
		private void radioField_CheckedChanged(object sender, EventArgs e)
		{
			if(radioField.Checked) {
				groupFieldPosition.Enabled = true;
				labelDefValue.Enabled = true;
				textBoxDefValue.Enabled = true;
				checkBoxOptional.Enabled = true;
				checkBoxTemporary.Enabled = true;
				checkBoxJoin.Enabled = true;
				textBoxFunction.Enabled = true;
			}
		}

		/// <summary>
		/// Structures take no position, default value, flags or formula.
		/// </summary>
		private void radioStruct_CheckedChanged(object sender, EventArgs e)
		{
			if(radioStruct.Checked) {
				groupFieldPosition.Enabled = false;
				labelDefValue.Enabled = false;
				textBoxDefValue.Enabled = false;
				checkBoxOptional.Enabled = false;
				checkBoxTemporary.Enabled = false;
				checkBoxJoin.Enabled = false;
				textBoxFunction.Enabled = false;
			}
		}

		/// <summary>
		/// Formulas keep only the formula box enabled.
		/// </summary>
		private void radioFunction_CheckedChanged(object sender, EventArgs e)
		{
			if(radioFunction.Checked) {
				groupFieldPosition.Enabled = false;
				labelDefValue.Enabled = false;
				textBoxDefValue.Enabled = false;
				checkBoxOptional.Enabled = false;
				checkBoxTemporary.Enabled = false;
				checkBoxJoin.Enabled = false;
				textBoxFunction.Enabled = true;
			}
		}

		/// <summary>
		/// Unlike the type handlers, this one does not test Checked, so it runs on both check and
		/// uncheck.
		/// </summary>
		private void radioPosAbsolute_CheckedChanged(object sender, EventArgs e)
		{
			comboRelativeTo.Enabled = false;
		}

		private void radioPosRelative_CheckedChanged(object sender, EventArgs e)
		{
			comboRelativeTo.Enabled = true;
		}

		/// <summary>
		/// The separator box is usable only while join is on; the designer starts textBoxJoin
		/// disabled.
		/// </summary>
		private void checkBoxJoin_CheckedChanged(object sender, EventArgs e)
		{
			if(checkBoxJoin.Checked == true)
				textBoxJoin.Enabled = true;
			else
				textBoxJoin.Enabled = false;
		}

		/// <summary>
		/// An empty formula clears the indicator instead of being parsed. This check runs on every
		/// keystroke, whereas buttonOk_Click only verifies that the formula parses, so the
		/// self-reference rule is shown here without blocking OK.
		/// </summary>
		private void textBoxFunction_TextChanged(object sender, EventArgs e)
		{
			if(textBoxFunction.Text == string.Empty) {
				pictureBoxFormulaValidation.Image = null;
				toolTipFormulaValidation.RemoveAll();
				return;
			}
			try {
				// The parsed formula is used only for the reference check below.
				Lib.Utils.Formula f = new Lib.Utils.Formula(textBoxFunction.Text);
				// Only element entries are limited to self references; formula entries may reference
				// other fields.
				if(radioField.Checked && f.IsReferencingOther())
					throw new Exception("A field formula can only reference itself (use \"{_self}\" reference).");
				// Reached only when parsing succeeded and, for element entries, the formula
				// references nothing but itself.
				pictureBoxFormulaValidation.Image = Properties.Resources.accepted_48;
				toolTipFormulaValidation.SetToolTip(pictureBoxFormulaValidation, "The function is valid.");
			}
			catch(Exception err) {
				// Parse errors and the self-reference error both end up here, and the exception
				// message becomes the tooltip text.
				pictureBoxFormulaValidation.Image = Properties.Resources.warning_48;
				toolTipFormulaValidation.SetToolTip(pictureBoxFormulaValidation, err.Message);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The designer container owns the tooltip, so disposing it releases the tooltip; the
			// controls are disposed by base.Dispose.
			if(disposing) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.textBoxFieldName = new System.Windows.Forms.TextBox();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.radioStruct = new System.Windows.Forms.RadioButton();
			this.radioFunction = new System.Windows.Forms.RadioButton();
			this.radioField = new System.Windows.Forms.RadioButton();
			this.groupFieldProperties = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.checkBoxOptional = new System.Windows.Forms.CheckBox();
			this.checkBoxTemporary = new System.Windows.Forms.CheckBox();
			this.checkBoxJoin = new System.Windows.Forms.CheckBox();
			this.textBoxJoin = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.textBoxFunction = new System.Windows.Forms.TextBox();
			this.pictureBoxFormulaValidation = new System.Windows.Forms.PictureBox();
			this.toolTipFormulaValidation = new System.Windows.Forms.ToolTip(this.components);
			this.textBoxDefValue = new System.Windows.Forms.TextBox();
			this.labelDefValue = new System.Windows.Forms.Label();
			this.groupFieldPosition = new System.Windows.Forms.GroupBox();
			this.comboRelativeTo = new System.Windows.Forms.ComboBox();
			this.radioPosRelative = new System.Windows.Forms.RadioButton();
			this.radioPosAbsolute = new System.Windows.Forms.RadioButton();
			this.groupFieldProperties.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxFormulaValidation)).BeginInit();
			this.groupFieldPosition.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 29);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Name:";
			// 
			// textBoxFieldName
			// 
			this.textBoxFieldName.Location = new System.Drawing.Point(75, 26);
			this.textBoxFieldName.Name = "textBoxFieldName";
			this.textBoxFieldName.Size = new System.Drawing.Size(300, 20);
			this.textBoxFieldName.TabIndex = 1;
			// 
			// buttonOk
			// 
			this.buttonOk.Location = new System.Drawing.Point(237, 391);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 7;
			this.buttonOk.Text = "OK";
			this.buttonOk.UseVisualStyleBackColor = true;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(318, 391);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 8;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// radioStruct
			// 
			this.radioStruct.AutoSize = true;
			this.radioStruct.Location = new System.Drawing.Point(128, 52);
			this.radioStruct.Name = "radioStruct";
			this.radioStruct.Size = new System.Drawing.Size(68, 17);
			this.radioStruct.TabIndex = 4;
			this.radioStruct.TabStop = true;
			this.radioStruct.Text = "Structure";
			this.radioStruct.UseVisualStyleBackColor = true;
			this.radioStruct.CheckedChanged += new System.EventHandler(this.radioStruct_CheckedChanged);
			// 
			// radioFunction
			// 
			this.radioFunction.AutoSize = true;
			this.radioFunction.Location = new System.Drawing.Point(202, 52);
			this.radioFunction.Name = "radioFunction";
			this.radioFunction.Size = new System.Drawing.Size(62, 17);
			this.radioFunction.TabIndex = 5;
			this.radioFunction.TabStop = true;
			this.radioFunction.Text = "Formula";
			this.radioFunction.UseVisualStyleBackColor = true;
			this.radioFunction.CheckedChanged += new System.EventHandler(this.radioFunction_CheckedChanged);
			// 
			// radioField
			// 
			this.radioField.AutoSize = true;
			this.radioField.Location = new System.Drawing.Point(75, 52);
			this.radioField.Name = "radioField";
			this.radioField.Size = new System.Drawing.Size(47, 17);
			this.radioField.TabIndex = 3;
			this.radioField.TabStop = true;
			this.radioField.Text = "Field";
			this.radioField.UseVisualStyleBackColor = true;
			this.radioField.CheckedChanged += new System.EventHandler(this.radioField_CheckedChanged);
			// 
			// groupFieldProperties
			// 
			this.groupFieldProperties.Controls.Add(this.label2);
			this.groupFieldProperties.Controls.Add(this.radioField);
			this.groupFieldProperties.Controls.Add(this.radioStruct);
			this.groupFieldProperties.Controls.Add(this.textBoxFieldName);
			this.groupFieldProperties.Controls.Add(this.label1);
			this.groupFieldProperties.Controls.Add(this.radioFunction);
			this.groupFieldProperties.Location = new System.Drawing.Point(12, 12);
			this.groupFieldProperties.Name = "groupFieldProperties";
			this.groupFieldProperties.Size = new System.Drawing.Size(381, 80);
			this.groupFieldProperties.TabIndex = 0;
			this.groupFieldProperties.TabStop = false;
			this.groupFieldProperties.Text = "Field Properties";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 54);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(34, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Type:";
			// 
			// checkBoxOptional
			// 
			this.checkBoxOptional.AutoSize = true;
			this.checkBoxOptional.Location = new System.Drawing.Point(12, 189);
			this.checkBoxOptional.Name = "checkBoxOptional";
			this.checkBoxOptional.Size = new System.Drawing.Size(65, 17);
			this.checkBoxOptional.TabIndex = 1;
			this.checkBoxOptional.Text = "Optional";
			this.checkBoxOptional.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.checkBoxOptional.UseVisualStyleBackColor = true;
			// 
			// checkBoxTemporary
			// 
			this.checkBoxTemporary.AutoSize = true;
			this.checkBoxTemporary.Location = new System.Drawing.Point(12, 212);
			this.checkBoxTemporary.Name = "checkBoxTemporary";
			this.checkBoxTemporary.Size = new System.Drawing.Size(256, 17);
			this.checkBoxTemporary.TabIndex = 2;
			this.checkBoxTemporary.Text = "Temporary (will be removed after parsing is done)";
			this.checkBoxTemporary.UseVisualStyleBackColor = true;
			// 
			// checkBoxJoin
			// 
			this.checkBoxJoin.AutoSize = true;
			this.checkBoxJoin.Location = new System.Drawing.Point(12, 235);
			this.checkBoxJoin.Name = "checkBoxJoin";
			this.checkBoxJoin.Size = new System.Drawing.Size(255, 17);
			this.checkBoxJoin.TabIndex = 3;
			this.checkBoxJoin.Text = "Join multiple fields into one connecting them with";
			this.checkBoxJoin.UseVisualStyleBackColor = true;
			this.checkBoxJoin.CheckedChanged += new System.EventHandler(this.checkBoxJoin_CheckedChanged);
			// 
			// textBoxJoin
			// 
			this.textBoxJoin.Enabled = false;
			this.textBoxJoin.Location = new System.Drawing.Point(273, 233);
			this.textBoxJoin.Name = "textBoxJoin";
			this.textBoxJoin.Size = new System.Drawing.Size(33, 20);
			this.textBoxJoin.TabIndex = 4;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(9, 256);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(51, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "Function:";
			// 
			// textBoxFunction
			// 
			this.textBoxFunction.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.textBoxFunction.Location = new System.Drawing.Point(12, 272);
			this.textBoxFunction.Multiline = true;
			this.textBoxFunction.Name = "textBoxFunction";
			this.textBoxFunction.Size = new System.Drawing.Size(381, 113);
			this.textBoxFunction.TabIndex = 6;
			this.textBoxFunction.TextChanged += new System.EventHandler(this.textBoxFunction_TextChanged);
			// 
			// pictureBoxFormulaValidation
			// 
			this.pictureBoxFormulaValidation.Location = new System.Drawing.Point(345, 221);
			this.pictureBoxFormulaValidation.Name = "pictureBoxFormulaValidation";
			this.pictureBoxFormulaValidation.Size = new System.Drawing.Size(48, 48);
			this.pictureBoxFormulaValidation.TabIndex = 12;
			this.pictureBoxFormulaValidation.TabStop = false;
			// 
			// toolTipFormulaValidation
			// 
			this.toolTipFormulaValidation.AutomaticDelay = 100;
			this.toolTipFormulaValidation.AutoPopDelay = 30000;
			this.toolTipFormulaValidation.InitialDelay = 100;
			this.toolTipFormulaValidation.ReshowDelay = 20;
			// 
			// textBoxDefValue
			// 
			this.textBoxDefValue.Location = new System.Drawing.Point(108, 160);
			this.textBoxDefValue.Name = "textBoxDefValue";
			this.textBoxDefValue.Size = new System.Drawing.Size(285, 20);
			this.textBoxDefValue.TabIndex = 13;
			// 
			// labelDefValue
			// 
			this.labelDefValue.AutoSize = true;
			this.labelDefValue.Location = new System.Drawing.Point(9, 163);
			this.labelDefValue.Name = "labelDefValue";
			this.labelDefValue.Size = new System.Drawing.Size(70, 13);
			this.labelDefValue.TabIndex = 14;
			this.labelDefValue.Text = "Default value";
			// 
			// groupFieldPosition
			// 
			this.groupFieldPosition.Controls.Add(this.comboRelativeTo);
			this.groupFieldPosition.Controls.Add(this.radioPosRelative);
			this.groupFieldPosition.Controls.Add(this.radioPosAbsolute);
			this.groupFieldPosition.Location = new System.Drawing.Point(12, 98);
			this.groupFieldPosition.Name = "groupFieldPosition";
			this.groupFieldPosition.Size = new System.Drawing.Size(381, 48);
			this.groupFieldPosition.TabIndex = 16;
			this.groupFieldPosition.TabStop = false;
			this.groupFieldPosition.Text = "Field position";
			// 
			// comboRelativeTo
			// 
			this.comboRelativeTo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboRelativeTo.DropDownWidth = 500;
			this.comboRelativeTo.Enabled = false;
			this.comboRelativeTo.Location = new System.Drawing.Point(160, 19);
			this.comboRelativeTo.MaxDropDownItems = 15;
			this.comboRelativeTo.Name = "comboRelativeTo";
			this.comboRelativeTo.Size = new System.Drawing.Size(215, 21);
			this.comboRelativeTo.TabIndex = 2;
			// 
			// radioPosRelative
			// 
			this.radioPosRelative.AutoSize = true;
			this.radioPosRelative.Location = new System.Drawing.Point(78, 19);
			this.radioPosRelative.Name = "radioPosRelative";
			this.radioPosRelative.Size = new System.Drawing.Size(76, 17);
			this.radioPosRelative.TabIndex = 1;
			this.radioPosRelative.TabStop = true;
			this.radioPosRelative.Text = "Relative to";
			this.radioPosRelative.UseVisualStyleBackColor = true;
			this.radioPosRelative.CheckedChanged += new System.EventHandler(this.radioPosRelative_CheckedChanged);
			// 
			// radioPosAbsolute
			// 
			this.radioPosAbsolute.AutoSize = true;
			this.radioPosAbsolute.Location = new System.Drawing.Point(6, 19);
			this.radioPosAbsolute.Name = "radioPosAbsolute";
			this.radioPosAbsolute.Size = new System.Drawing.Size(66, 17);
			this.radioPosAbsolute.TabIndex = 0;
			this.radioPosAbsolute.TabStop = true;
			this.radioPosAbsolute.Text = "Absolute";
			this.radioPosAbsolute.UseVisualStyleBackColor = true;
			this.radioPosAbsolute.CheckedChanged += new System.EventHandler(this.radioPosAbsolute_CheckedChanged);
			// 
			// FieldForm
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(405, 426);
			this.Controls.Add(this.groupFieldPosition);
			this.Controls.Add(this.labelDefValue);
			this.Controls.Add(this.textBoxDefValue);
			this.Controls.Add(this.pictureBoxFormulaValidation);
			this.Controls.Add(this.textBoxFunction);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.groupFieldProperties);
			this.Controls.Add(this.textBoxJoin);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.checkBoxJoin);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.checkBoxTemporary);
			this.Controls.Add(this.checkBoxOptional);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FieldForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Field properties";
			this.groupFieldProperties.ResumeLayout(false);
			this.groupFieldProperties.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxFormulaValidation)).EndInit();
			this.groupFieldPosition.ResumeLayout(false);
			this.groupFieldPosition.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
