/*
 * Shows a fixed-size about box whose texts all come from Dict.Singleton when it is built. The OK
 * button is both accept and cancel button, so Enter and Escape each close it with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Valrania.XMLPrinter.Lib.Custom;

namespace Valrania.XMLPrinter.Composer
{
    /// <summary>
    /// Help → About composer: the product name, this assembly's version and the loaded plugin.
    /// </summary>
    internal class AboutDlg : Form
    {
        private Label labelProduct;
        private Label labelVersion;
        private Label labelPlugin;
        private Button buttonOk;

        internal AboutDlg()
        {
            // Creates the controls, so it must come before the text assignments below.
            InitializeComponent();

            this.Text = Dict.Singleton["about_composer"];
            labelProduct.Text = Dict.Singleton["xml_printer"];
            labelVersion.Text = Dict.Singleton["version"] + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            labelPlugin.Text = Dict.Singleton["plugin_loaded"] + ": " + Plugin.Current.Name;
            buttonOk.Text = Dict.Singleton["ok"];
        }

        private void InitializeComponent()
        {
            this.labelProduct = new Label();
            this.labelVersion = new Label();
            this.labelPlugin = new Label();
            this.buttonOk = new Button();
            this.SuspendLayout();
            // 
            // labelProduct
            // 
            this.labelProduct.AutoSize = true;
            this.labelProduct.Font = new Font(this.Font.FontFamily, 14F, FontStyle.Bold);
            this.labelProduct.Location = new Point(12, 12);
            this.labelProduct.Name = "labelProduct";
            this.labelProduct.TabIndex = 0;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new Point(14, 48);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.TabIndex = 1;
            // 
            // labelPlugin
            // 
            this.labelPlugin.AutoSize = true;
            this.labelPlugin.Location = new Point(14, 70);
            this.labelPlugin.Name = "labelPlugin";
            this.labelPlugin.TabIndex = 2;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(197, 100);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new Size(75, 23);
            this.buttonOk.TabIndex = 3;
            this.buttonOk.UseVisualStyleBackColor = true;
            // 
            // AboutDlg
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonOk;
            this.ClientSize = new Size(284, 135);
            this.Controls.Add(this.labelProduct);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelPlugin);
            this.Controls.Add(this.buttonOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDlg";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
