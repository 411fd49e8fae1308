/*
 * Shows a modal dialog while a DefinitionMapper learns the patterns of one definition, and reports
 * its progress. The constructor creates the mapper, hooks OnTrainingProgress into it, loads the
 * animation frames and finds the open MainForm. Showing the form starts Learn. Each progress
 * report updates the two bars, the time estimate and the main window's title. The pair (1, 1)
 * switches the dialog to its finished state. The button restores the main window's title and
 * closes the dialog with Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Composer
{
   internal class TrainForm : Form
   {
      Definition definition;
      DefinitionMapper mapper;
      /// <summary>
      /// Compared with each reported field to decide whether the field bar restarts or only grows.
      /// </summary>
      Definition.Field lastField;
      int startTick;
      ImageList animationImages;
      int animationFrame;
      MainForm mainForm;
      /// <summary>
      /// Put back into the main window's title when training finishes or the button is clicked.
      /// </summary>
      string previousMainFormTitle;

      private IContainer components;
      private Button buttonCancel;
      private Label labelIntroText;
      private Label label2;
      private ProgressBar progressBarOverall;
      private ProgressBar progressBarField;
      private Label labelTrainingField;
      private Label labelEstimate;
      private PictureBox pictureBoxAnimation;
      private System.Windows.Forms.Timer timerAnimation;

      internal TrainForm(Definition definition)
      {
         this.definition = definition;
         this.mapper = new DefinitionMapper(definition);
         // The callback is set before Learn can run, so no progress report is lost.
         this.mapper.Progress = this.OnTrainingProgress;
         this.InitializeComponent();
         // The resource text is a format string, and {0} becomes the definition name; the label
         // exists only after InitializeComponent.
         this.labelIntroText.Text = String.Format(this.labelIntroText.Text, definition.Name);
         this.startTick = Environment.TickCount;
         // The list is owned by components, so Dispose frees it along with the timer.
         this.animationImages = new ImageList(this.components);
         this.animationImages.ColorDepth = ColorDepth.Depth32Bit;
         this.animationImages.ImageSize = new Size(29, 41);
         // AddStrip cuts the bitmap into 29x41 frames, the same size as the picture box.
         this.animationImages.Images.AddStrip(Properties.Resources.thinking);

         // The first MainForm found among the open forms is the one whose title shows the
         // percentage.
         foreach (Form form in Application.OpenForms)
         {
            if (form is MainForm)
            {
               this.mainForm = (MainForm)form;
               break;
            }
         }
         if (this.mainForm != null) this.previousMainFormTitle = this.mainForm.Text;
      }

      /// <summary>
      /// Callback for training progress. Updates the progress information bars.
      /// </summary>
      /// <param name="field">The field currently learned</param>
      /// <param name="majorProgress">Overall progress (fields)</param>
      /// <param name="minorProgress">Field progress</param>
      private void OnTrainingProgress(Definition.Field field, double majorProgress, double minorProgress)
      {
         // Progress may come from another thread, so UI updates are passed to the form's thread.
         this.BeginInvoke((EventHandler)delegate(object sender, EventArgs e)
         {
            // The pair (1, 1) means training finished. At that point the estimate shows the
            // elapsed time.
            if (majorProgress == 1 && minorProgress == 1)
            {
               this.progressBarOverall.Value = 100;
               this.progressBarField.Value = 100;
               this.labelIntroText.Text = "The training has finished, thank you for your patience.";
               this.labelEstimate.Text = "Elapsed: " + FormatSeconds((Environment.TickCount - this.startTick) / 1000) + "\r\nEstimate: " + FormatSeconds((Environment.TickCount - this.startTick) / 1000);
               this.buttonCancel.Text = "Close";
               this.pictureBoxAnimation.Image = this.animationImages.Images[this.animationImages.Images.Count - 1];
               // Stopping the timer keeps the tick handler from replacing the finished frame.
               this.timerAnimation.Stop();
               this.mainForm.Text = this.previousMainFormTitle;
            }
            else
            {
               // The overall bar never moves backward. The field bar resets when the field changes
               // and otherwise only grows.
               this.progressBarOverall.Value = Math.Max(this.progressBarOverall.Value, (int)(100 * majorProgress));
               this.progressBarField.Value = (field != this.lastField ? (int)(minorProgress * 100) : Math.Max(this.progressBarField.Value, (int)(minorProgress * 100)));
               this.labelTrainingField.Text = "Teaching pattern for field \"" + field.LocalName + "\":";
               // Remaining time is elapsed / majorProgress. For example, 30 s at 0.25 gives 120 s.
               // A majorProgress of 0 gives no estimate yet.
               this.labelEstimate.Text = "Elapsed: " + FormatSeconds((Environment.TickCount - this.startTick) / 1000) + "\r\nEstimate: " + (majorProgress > 0 ? FormatSeconds((int)((Environment.TickCount - this.startTick) / 1000 / majorProgress)) : String.Empty);

               // Updated only after the bar comparison, so the next report sees whether the field
               // changed.
               this.lastField = field;
               // The percentage comes from the bar, so it never drops even if majorProgress does.
               this.mainForm.Text = this.progressBarOverall.Value.ToString() + "% Teaching " + this.definition.Name + "...";
            }
         });
      }

      private void buttonCancel_Click(object sender, EventArgs e)
      {
         this.mainForm.Text = this.previousMainFormTitle;
         // Setting DialogResult closes the modal dialog; after the finish the same handler serves
         // the "Close" button.
         this.DialogResult = DialogResult.Cancel;
      }

      /// <summary>
      /// Returns a formatted string for the timespan in seconds
      /// </summary>
      /// <param name="seconds">The timespan which should be formatted</param>
      /// <returns>The formatted timespan</returns>
      private string FormatSeconds(int seconds)
      {
         // For example, 3725 s gives "1h " with 125 left, then "2m " with 5 left, and so "1h 2m
         // 5s".
         string result = "";
         // The checks are strictly greater than, so exactly 3600 s shows as "60m 0s" and 60 s
         // shows as "60s".
         if (seconds > 3600)
         {
            result = result + (seconds / 3600).ToString() + "h ";
            seconds %= 3600;
         }
         if (seconds > 60)
         {
            result = result + (seconds / 60).ToString() + "m ";
            seconds %= 60;
         }
         result = result + seconds.ToString() + "s";
         return result;
      }

      private void timerAnimation_Tick(object sender, EventArgs e)
      {
         // The last image in the strip is the finished frame, so the loop runs over all frames but
         // that one.
         this.animationFrame = (this.animationFrame + 2 == this.animationImages.Images.Count ? 0 : this.animationFrame + 1);
         this.pictureBoxAnimation.Image = this.animationImages.Images[this.animationFrame];
      }

      private void TrainForm_Shown(object sender, EventArgs e)
      {
         // Learn runs once the form is visible, so the dialog appears before any progress is
         // reported.
         this.mapper.Learn();
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && this.components != null)
         {
            this.components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// The timer is enabled here, so the animation runs from creation. ControlBox is off, so the
      /// button (or Escape, through CancelButton) is the only way to close the dialog.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new Container();
         ComponentResourceManager resources = new ComponentResourceManager(typeof(TrainForm));
         this.buttonCancel = new Button();
         this.labelIntroText = new Label();
         this.label2 = new Label();
         this.progressBarOverall = new ProgressBar();
         this.progressBarField = new ProgressBar();
         this.labelTrainingField = new Label();
         this.labelEstimate = new Label();
         this.pictureBoxAnimation = new PictureBox();
         this.timerAnimation = new System.Windows.Forms.Timer(this.components);
         ((ISupportInitialize)this.pictureBoxAnimation).BeginInit();
         this.SuspendLayout();
         // 
         // buttonCancel
         // 
         this.buttonCancel.DialogResult = DialogResult.Cancel;
         this.buttonCancel.Location = new Point(305, 148);
         this.buttonCancel.Name = "buttonCancel";
         this.buttonCancel.Size = new Size(75, 23);
         this.buttonCancel.TabIndex = 6;
         this.buttonCancel.Text = "Cancel";
         this.buttonCancel.UseVisualStyleBackColor = true;
         this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
         // 
         // labelIntroText
         // 
         this.labelIntroText.Location = new Point(12, 9);
         this.labelIntroText.Name = "labelIntroText";
         this.labelIntroText.Size = new Size(333, 57);
         this.labelIntroText.TabIndex = 0;
         this.labelIntroText.Text = resources.GetString("labelIntroText.Text");
         // 
         // label2
         // 
         this.label2.AutoSize = true;
         this.label2.Location = new Point(12, 70);
         this.label2.Name = "label2";
         this.label2.Size = new Size(86, 13);
         this.label2.TabIndex = 1;
         this.label2.Text = "Overall progress:";
         // 
         // progressBarOverall
         // 
         this.progressBarOverall.Location = new Point(12, 86);
         this.progressBarOverall.Name = "progressBarOverall";
         this.progressBarOverall.Size = new Size(368, 15);
         this.progressBarOverall.TabIndex = 2;
         // 
         // progressBarField
         // 
         this.progressBarField.Location = new Point(12, 120);
         this.progressBarField.Name = "progressBarField";
         this.progressBarField.Size = new Size(368, 15);
         this.progressBarField.TabIndex = 4;
         // 
         // labelTrainingField
         // 
         this.labelTrainingField.AutoSize = true;
         this.labelTrainingField.Location = new Point(12, 104);
         this.labelTrainingField.Name = "labelTrainingField";
         this.labelTrainingField.Size = new Size(128, 13);
         this.labelTrainingField.TabIndex = 3;
         this.labelTrainingField.Text = "Teaching pattern for field:";
         // 
         // labelEstimate
         // 
         this.labelEstimate.AutoSize = true;
         this.labelEstimate.Location = new Point(12, 138);
         this.labelEstimate.Name = "labelEstimate";
         this.labelEstimate.Size = new Size(0, 13);
         this.labelEstimate.TabIndex = 5;
         // 
         // pictureBoxAnimation
         // 
         this.pictureBoxAnimation.Location = new Point(351, 12);
         this.pictureBoxAnimation.Name = "pictureBoxAnimation";
         this.pictureBoxAnimation.Size = new Size(29, 41);
         this.pictureBoxAnimation.TabIndex = 7;
         this.pictureBoxAnimation.TabStop = false;
         // 
         // timerAnimation
         // 
         this.timerAnimation.Enabled = true;
         this.timerAnimation.Tick += new EventHandler(this.timerAnimation_Tick);
         // 
         // TrainForm
         // 
         this.AutoScaleDimensions = new SizeF(6F, 13F);
         this.AutoScaleMode = AutoScaleMode.Font;
         this.CancelButton = this.buttonCancel;
         this.ClientSize = new Size(392, 181);
         this.ControlBox = false;
         this.Controls.Add(this.pictureBoxAnimation);
         this.Controls.Add(this.labelEstimate);
         this.Controls.Add(this.progressBarField);
         this.Controls.Add(this.labelTrainingField);
         this.Controls.Add(this.progressBarOverall);
         this.Controls.Add(this.label2);
         this.Controls.Add(this.labelIntroText);
         this.Controls.Add(this.buttonCancel);
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "TrainForm";
         this.ShowIcon = false;
         this.ShowInTaskbar = false;
         this.StartPosition = FormStartPosition.CenterParent;
         this.Text = "Teaching neural networks...";
         this.Shown += new EventHandler(this.TrainForm_Shown);
         ((ISupportInitialize)this.pictureBoxAnimation).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();
      }
   }
}
