/*
 * The ModelEx window is built with a fixed size and title and then worked as a user would. Menu
 * items are found by their text path and clicked, the render panel's protected key and paint
 * handlers are called by reflection, and file dialogs are answered by a timer that fills the modal
 * form. Private fields are read through the statically imported Field helper. The stub device's
 * render states and FacesDrawn list show what each action did.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BRITEREX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using static ModelEx2.Tests.XFileTests;

namespace ModelEx2.Tests
{
	public class ModelExTests
	{
		private static ModelEx Start(params string[] args)
		{
			// The strings in args name meshes to open at start, as the command-line test shows.
			return new ModelEx(800, 600, true, "SR1-ModelEx v2.0", ref args);
		}

		private static ToolStripMenuItem Item(ModelEx form, params string[] path)
		{
			// Each path step searches the drop-down of the item found before. A missing text
			// throws from First, and the last item found is returned.
			ToolStripItemCollection items = form.MainMenuStrip.Items;
			ToolStripMenuItem item = null;
			foreach(string text in path)
			{
				item = items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
				items = item.DropDownItems;
			}
			return item;
		}

		private static void Raise(Control control, string method, object args)
		{
			// Looks up the non-public handler, such as OnPaint, on Control and invokes it with one
			// argument. This fires the event without real input.
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new[] {args});
		}

		private static IEnumerable<Control> Controls(Control owner)
		{
			// Depth-first over all descendants; the owner itself is left out.
			return owner.Controls.Cast<Control>().SelectMany(c => new[] {c}.Concat(Controls(c)));
		}

		// Answers the file dialog that a click opens: picks the filter and the file, then presses the button.
		// A message box after it is closed, so that a failed load fails the test and does not hang it.
		private static Timer Answer(string filter, string file, string button)
		{
			// PerformClick on an item that opens a dialog blocks until the dialog closes. This
			// Windows Forms timer keeps ticking in the dialog's modal loop, and that is what lets
			// it answer. The caller's using disposes the timer once the click returns.
			Timer timer = new Timer {Interval = 50};
			timer.Tick += (sender, e) =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
				// Ticks that fire before the dialog is visible find nothing and wait for the next
				// one.
				if(dialog == null) return;
				// Only boxes of exactly type ComboBox count, so subclasses are skipped. A modal
				// form with no such box is taken as a message box and closed.
				ComboBox[] boxes = Controls(dialog).OfType<ComboBox>().Where(b => b.GetType() == typeof(ComboBox)).ToArray();
				if(boxes.Length == 0)
				{
					dialog.Close();
					return;
				}
				if(filter != null)
				{
					// The filter box is the one whose list contains the filter text, and the other
					// plain box receives the file name. With a null filter, only the button is
					// pressed.
					ComboBox filters = boxes.First(b => b.FindStringExact(filter) >= 0);
					filters.SelectedIndex = filters.FindStringExact(filter);
					boxes.First(b => b != filters).Text = file;
				}
				Controls(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
			};
			timer.Start();
			return timer;
		}

		[Fact]
		public void StartsWithTheWindowAndItsMenus()
		{
			using(ModelEx form = Start())
			{
				Assert.Equal("SR1-ModelEx v2.0", form.Text);
				Assert.Equal(new[] {"File", "View"}, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
				Assert.Equal(new[] {"Open...", "Save As...", "Save All...", "Load Textures", "Exit"}, Item(form, "File").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
				Assert.False(Item(form, "File", "Save As...").Enabled);
				Assert.False(Field<TabOnlyButton>(form, "loadTexture").Enabled);
				Item(form, "File", "Exit").PerformClick();
				Assert.True(form.IsDisposed);
			}
		}

		[Fact]
		public void OpenLoadsThePickedMeshAndNothingWhenCancelled()
		{
			using(ModelEx form = Start())
			{
				// Cancelling loads nothing, so neither save item becomes enabled.
				using(Answer(null, null, "Cancel")) Item(form, "File", "Open...").PerformClick();
				Assert.False(Item(form, "File", "Save As...").Enabled || Item(form, "File", "Save All...").Enabled);

				using(Answer("All Files (*.*)", SoulReaverFiles.Object(), "Open")) Item(form, "File", "Open...").PerformClick();
				Assert.Equal(new[] {"raziel-000.png", "raziel-001.png", "(None)"}, Field<ComboBox>(form, "texturesList").Items.Cast<string>());
				Assert.True(Item(form, "File", "Save As...").Enabled);
			}
		}

		[Fact]
		public void ViewItemsSetTheDeviceStates()
		{
			using(ModelEx form = Start())
			{
				Device device = Field<Device>(Field<MeshLoader>(form, "GexMesh"), "device");
				Item(form, "View", "Cull Mode", "Clockwise").PerformClick();
				Assert.Equal(Cull.Clockwise, device.RenderState.CullMode);
				// The menu's Anti-Clockwise maps to Cull.CounterClockwise, and only the last cull
				// item chosen stays checked.
				Item(form, "View", "Cull Mode", "Anti-Clockwise").PerformClick();
				Assert.Equal(Cull.CounterClockwise, device.RenderState.CullMode);
				Assert.Equal(new[] {false, true, false}, Item(form, "View", "Cull Mode").DropDownItems.Cast<ToolStripMenuItem>().Select(i => i.Checked));
				// Each of these items toggles. From the start state, one click each turns lighting
				// off (texture colour op SelectArg1), switches magnification filtering to Point,
				// and sets wireframe fill.
				Item(form, "View", "Lighting/Shading").PerformClick();
				Item(form, "View", "Texture Filtering").PerformClick();
				Item(form, "View", "Wireframe").PerformClick();
				Assert.False(device.RenderState.Lighting);
				Assert.Equal((int)TextureOperation.SelectArg1, device.GetTextureStageState(0, TextureStageStates.ColorOperation));
				Assert.Equal((int)TextureFilter.Point, device.GetSamplerState(0, SamplerStageStates.MagFilter));
				Assert.Equal(FillMode.WireFrame, device.RenderState.FillMode);
				Assert.Equal(new[] {false, false, true}, new[] {"Lighting/Shading", "Texture Filtering", "Wireframe"}.Select(i => Item(form, "View", i).Checked));

				// Reset All restores every state: no culling, lighting on, Modulate, Linear
				// filtering and solid fill, along with the menu checks.
				Item(form, "View", "Reset All").PerformClick();
				Assert.Equal(Cull.None, device.RenderState.CullMode);
				Assert.True(device.RenderState.Lighting);
				Assert.Equal((int)TextureOperation.Modulate, device.GetTextureStageState(0, TextureStageStates.ColorOperation));
				Assert.Equal((int)TextureFilter.Linear, device.GetSamplerState(0, SamplerStageStates.MinFilter));
				Assert.Equal(FillMode.Solid, device.RenderState.FillMode);
				Assert.True(Item(form, "View", "Cull Mode", "No Culling").Checked && Item(form, "View", "Lighting/Shading").Checked);
				Assert.False(Item(form, "View", "Wireframe").Checked);
			}
		}

		[Fact]
		public void KeysTurnAndZoomTheModel()
		{
			using(ModelEx form = Start())
			{
				Device device = Field<Device>(Field<MeshLoader>(form, "GexMesh"), "device");
				RenderPanel panel = Field<RenderPanel>(form, "renderWindow");
				Microsoft.DirectX.Matrix world = device.Transform.World, view = device.Transform.View;
				// Up changes the world matrix. NumPad4 then also acts on it, and Add moves the
				// view's M43 by -0.2, checked to 4 decimals.
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Up));
				Assert.NotEqual(world, device.Transform.World);
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.NumPad4));
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Add));
				Assert.Equal(view.M43 - 0.2f, device.Transform.View.M43, 4);
				// Right, Down and Subtract reverse the three earlier keys, so both matrices end
				// exactly where they began.
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Right));
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Down));
				Raise(panel, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Subtract));
				Assert.Equal(world, device.Transform.World);
				Assert.Equal(view, device.Transform.View);
			}
		}

		[Fact]
		public void MeshNamedOnTheCommandLineIsOpenAndEachPaintDrawsIt()
		{
			using(ModelEx form = Start(SoulReaverFiles.Object()))
			{
				Assert.True(Item(form, "File", "Save All...").Enabled && Item(form, "File", "Load Textures").Enabled);
				Assert.True(Field<TabOnlyButton>(form, "loadTexture").Enabled);
				Assert.Equal(new[] {"raziel-000.png", "raziel-001.png", "(None)"}, Field<ComboBox>(form, "texturesList").Items.Cast<string>());

				Device device = Field<Device>(Field<MeshLoader>(form, "GexMesh"), "device");
				RenderPanel panel = Field<RenderPanel>(form, "renderWindow");
				// The 1×1 bitmap's Graphics exists only to build the PaintEventArgs.
				using(Graphics graphics = Graphics.FromImage(new Bitmap(1, 1)))
				{
					Raise(panel, "OnPaint", new PaintEventArgs(graphics, panel.ClientRectangle));
					// One paint calls DrawSubset per material, and each call records how many
					// faces use that material. Material 0 has faces 0 and 3, material 1 has face
					// 1, and material 2 has face 2, giving {2,1,1}.
					Assert.Equal(new[] {2, 1, 1}, device.FacesDrawn);
					// After the paint the device holds the diffuse colour of the untextured
					// material, 0xFF445566.
					Assert.Equal(unchecked((int)0xFF445566), device.Material.Diffuse.ToArgb());
					// Once Show Textures is clicked, the next paint leaves a white diffuse and no
					// texture in stage 0, since no texture file was loaded.
					Item(form, "View", "Show Textures").PerformClick();
					Raise(panel, "OnPaint", new PaintEventArgs(graphics, panel.ClientRectangle));
					Assert.Equal(Color.White.ToArgb(), device.Material.Diffuse.ToArgb());
					Assert.Null(device.GetTexture(0));
				}
			}
		}
	}
}
