/*
 * Drives the Composer's forms in-process through reflection. Get reads a private field, Call
 * invokes a private handler, WithDialog answers the modal dialog a handler opens, and Count
 * measures the painted view. The first test loads a sample, checks what is drawn, adds a document
 * type and a field, binds the field to a text and trains. It then reloads the stored definition to
 * check what was saved. The other two tests check that FieldForm rejects a formula that does not
 * parse and that TrainForm reaches its end state.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Valrania.XMLPrinter;
using Valrania.XMLPrinter.Composer;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Lib.Dom;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The Composer job in-process: MainForm's own handlers open and draw a sample, add a document type
	/// and a field, bind it and train; what they saved is read back.
	/// </summary>
	public class ComposerTests
	{
		static object Get(object o, string name)
		{
			// Only instance fields declared on the runtime type are found; a wrong name makes
			// GetField return null and the call throw.
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		static void Call(object o, string name, params object[] args)
		{
			o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
		}

		/// <summary>Runs a handler that shows a modal dialog or message box and lets answer close it.</summary>
		static void WithDialog(object form, string handler, Action<Form> answer)
		{
			// A Windows Forms timer ticks through the message loop that ShowDialog itself pumps,
			// so the callback runs while Call below is still blocked inside the handler.
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms)
					if (f.Modal) { timer.Stop(); answer(f); return; }
			};
			timer.Start();
			Call(form, handler, null, EventArgs.Empty);
			timer.Dispose();
		}

		/// <summary>Pixels of the painted view inside a page rectangle that match.</summary>
		static int Count(Bitmap b, DocumentCtrl view, Rectangle page, Func<Color, bool> match)
		{
			int n = 0;
			// The view paints each page 10 pixels in from its corner, scaled by Zoom; with a zoom
			// of 0.25, page x 1200 becomes pixel 310.
			for (int x = (int)(10 + page.Left * view.Zoom); x < 10 + page.Right * view.Zoom; x++)
				for (int y = (int)(10 + page.Top * view.Zoom); y < 10 + page.Bottom * view.Zoom; y++)
					if (match(b.GetPixel(x, y))) n++;
			return n;
		}

		[Fact]
		public void ComposerOpensDrawsDefinesBindsAndTrains()
		{
			// The plugin is created once and then shared by every later test in the process.
			if (Plugin.Current == null)
				Plugin.Current = new Plugin(Dict.Singleton, DB.Singleton);
			// Dropping any earlier ComposerJob lets reruns add the type again from scratch.
			DefinitionManager.Singleton.RemoveDefinition("ComposerJob");
			MainForm form = new MainForm();
			form.Show();
			form.LoadDocument(Path.Combine(Xmlprn.Dir, "data", "composer.xml"));
			Assert.Equal("Sample - Composer", form.Text);

			// The view draws the text "11.00" and the image from the document's folder where they lie.
			DocumentCtrl view = (DocumentCtrl)Get(form, "view");
			using (Bitmap b = new Bitmap(view.Width, view.Height))
			{
				using (Graphics g = Graphics.FromImage(b))
					Call(view, "OnPaint", new PaintEventArgs(g, view.ClientRectangle));
				// More than 20 dark pixels where the total lies means the text was drawn there.
				Assert.True(Count(b, view, new Rectangle(1200, 300, 400, 80), c => c.R < 128 && c.G < 128 && c.B < 128) > 20);
				// More than 100 strongly blue pixels in that square means the image was loaded
				// from beside the document and drawn there.
				Assert.True(Count(b, view, new Rectangle(1850, 650, 200, 200), c => c.B > 180 && c.R < 80) > 100);
			}

			WithDialog(form, "menuItemFileDocumentTypes_Click", d =>
			{
				((TextBox)Get(d, "textBoxName")).Text = "ComposerJob";
				Call(d, "buttonAdd_Click", null, EventArgs.Empty);
			});
			TreeView tree = (TreeView)Get(form, "treeView1");
			// The new field is added under the selected node, so the document type is selected
			// first.
			tree.SelectedNode = tree.Nodes[0];
			WithDialog(form, "menuItemDefinitionAddField_Click", d =>
			{
				((TextBox)Get(d, "textBoxFieldName")).Text = "total";
				Call(d, "buttonOk_Click", null, EventArgs.Empty);
			});

			// Select element on the field, then a click on "11.00" binds it.
			tree.SelectedNode = tree.Nodes[0].Nodes[0];
			Call(form, "menuItemDefinitionSelectItem_Click", null, EventArgs.Empty);
			Document doc = (Document)Get(form, "document");
			// The handler is called as the view's click event would call it, with the view as
			// sender and the clicked text element as the third argument.
			Call(form, "view_ElementClick", view, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0), doc[0].TextElements[1]);
			Assert.Equal("total", doc[0].TextElements[1].ID);

			// Training ends in a message box, which is closed to let the handler return.
			WithDialog(form, "toolStripButtonTrain_Click", box => box.Close());
			form.Close();

			// Reloading discards the in-memory definitions, so the asserts below see only what the
			// handlers stored.
			DefinitionManager.Reload();
			Definition def = DefinitionManager.Singleton["ComposerJob"];
			Assert.Equal("left", ((Hashtable)def.GetField("total").Tag)["align"]);
			// Mapping the stored definition over the sample yields the bound text as the field's
			// content.
			Assert.Equal("11.00", new DefinitionMapper(def).GetDocument(0).GetElements(-1, "total", null)[0].Content);
		}

		[Fact]
		public void FieldFormLeavesTheFieldAsItWasWhenItsFormulaDoesNotParse()
		{
			Definition def = new Definition("FieldForm");
			Definition.Field field = DefinitionManager.Singleton.AddField(def.RootField, "total", Definition.FieldType.Element);
			field.DefaultValue = "0";
			FieldForm form = new FieldForm(false) { CurrentDefinition = def, Field = field };
			((TextBox)Get(form, "textBoxDefValue")).Text = "1";
			((TextBox)Get(form, "textBoxFunction")).Text = "NUM({_self})+";
			// OK reports the parse error in a message box, which is closed here.
			WithDialog(form, "buttonOk_Click", box => box.Close());
			form.Dispose();
			Assert.Equal("0", field.DefaultValue);
			Assert.Null(field.Formula);
		}

		[Fact]
		public void TrainFormShowsTheEndOfTraining()
		{
			if (Plugin.Current == null)
				Plugin.Current = new Plugin(Dict.Singleton, DB.Singleton);
			// A MainForm is shown as well before the training window opens.
			MainForm main = new MainForm();
			main.Show();
			TrainForm train = new TrainForm(new Definition("Train"));
			train.Show();
			Button button = (Button)Get(train, "buttonCancel");
			// Events are pumped for up to 1000 rounds of 20 ms, about 20 seconds, until the cancel
			// button turns into Close.
			for (int i = 0; i < 1000 && button.Text != "Close"; i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
			Assert.Equal("Close", button.Text);
			Assert.Equal(100, ((ProgressBar)Get(train, "progressBarOverall")).Value);
			train.Close();
			main.Close();
		}
	}
}
