/*
 * Wraps a Direct3D device bound to a Windows Forms control, loads a mesh from a DirectX .x file or
 * from a GexFile import, and redraws it on each Paint event. Both loaders replace the shared mesh
 * and the parallel materials and textures arrays, which hold one entry per subset. They then fit a
 * bounding sphere that sets objCentre and objRadius, and call ResetViewModes to reapply render
 * states and rescale the world transform. The zoom and rotate methods change camPosition or
 * objRotation and rebuild the matrices through UpdateTransforms. Saving writes a .x file,
 * optionally with effect instances that point at an effect file copied from embedded resources,
 * and with textures saved beside it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using ModelEx2;

namespace BRITEREX
{
	public class MeshLoader
	{
		/// <summary>
		/// Absolute means every texture and effect path found in a .x file is rooted;
		/// TestDXFileRefType sets this.
		/// </summary>
		public enum DXFileRefType {Absolute, Relative}
		/// <summary>
		/// Selects the effect file name used on save and, for SR1Area, switches lighting to vertex
		/// colours.
		/// </summary>
		public enum EffectType {Default=1, SR1Object, SR1Area}
		/// <summary>
		/// Each value equals the matching Direct3D Cull value, so SetCullMode can cast straight
		/// across.
		/// </summary>
		public enum CullMode {None=Cull.None, Clockwise=Cull.Clockwise, CounterClockwise=Cull.CounterClockwise}

		private PresentParameters presentParams;
		private bool isWindowed;
		/// <summary>
		/// When true, Render returns before clearing or presenting, which also stops the
		/// Invalidate-driven redraw loop.
		/// </summary>
		public  bool pauseRendering;
		Control renderWindow;
		private Device device;

		public string name { get {return _name;} }
		private string _name;
		Mesh mesh;
		/// <summary>
		/// textures and materials are indexed by subset id; Render draws one subset per textures
		/// entry, so materials needs at least as many entries.
		/// </summary>
		ExtendedTexture[] textures;
		Material[] materials;
		/// <summary>
		/// White diffuse material, used when textures are off or a .x file has no materials.
		/// </summary>
		Material blankMaterial;
		private string effectSaveFolder;
		private string textureSaveFolder;
		private bool saveEffectFile;
		private float objRadius; // Overall object radius
		private float objScale;
		private Vector3 objCentre; // object postion offset
		/// <summary>
		/// Only X, Y and Z are read, as yaw, pitch and roll angles in radians for
		/// RotationYawPitchRoll.
		/// </summary>
		Quaternion objRotation;
		private float camPosition;
		public bool UseTextures;

		private bool _wireFrameMode;
		private bool _useLighting;
		private bool _filterTextures;
		private EffectType _effectMode;
		private DXFileRefType lastDXFileRefType;
		/// <summary>
		/// Non-null only after LoadGexMesh; EffectMode reads its flags before _effectMode.
		/// </summary>
		GexFile importFile;

		public MeshLoader(Control renderWindow, bool isWindowed)
		{
			this.renderWindow = renderWindow;
			this.isWindowed = isWindowed;
			_wireFrameMode = false;
			_useLighting = true;
			_filterTextures = true;
			_effectMode = EffectType.Default;
			UseTextures = true;
			pauseRendering = false;
			lastDXFileRefType = DXFileRefType.Absolute;
			importFile = null;
			mesh = null;

			// One empty slot each, so the arrays are never null before a mesh is loaded.
			materials = new Material[1];
			textures = new ExtendedTexture[1];
			textures[0].overwrite = false;

			saveEffectFile = true;
			effectSaveFolder = "";
			textureSaveFolder = "";

			blankMaterial = new Material();
			blankMaterial.Diffuse = System.Drawing.Color.White;

			// Every setup call below writes device state, so construction stops here when no
			// device exists.
			if(!CreateDevice()) throw new DirectXException("The Direct3D device could not be created.");
			SetUpDevice();
			SetUpLighting();
			SetupCamera();

			// Render ends by invalidating the window, so once hooked it repaints continuously.
			renderWindow.Paint += new System.Windows.Forms.PaintEventHandler(this.Render);
		}

		/// <summary>
		/// Returns false instead of propagating a DirectXException, leaving the constructor to
		/// raise its own error.
		/// </summary>
		private bool CreateDevice()
		{
			try
			{
				presentParams = new PresentParameters();
				presentParams.Windowed = isWindowed;
				presentParams.SwapEffect = SwapEffect.Discard;
				presentParams.EnableAutoDepthStencil = true;
				presentParams.AutoDepthStencilFormat = DepthFormat.D16;
				// Full-screen mode copies adapter 0's current display mode, so resolution and
				// refresh rate stay unchanged.
				if (!isWindowed)
				{
					presentParams.BackBufferFormat = Manager.Adapters[0].CurrentDisplayMode.Format;
					presentParams.BackBufferCount = 1;
					presentParams.BackBufferWidth = Manager.Adapters[0].CurrentDisplayMode.Width;
					presentParams.BackBufferHeight = Manager.Adapters[0].CurrentDisplayMode.Height;
					presentParams.FullScreenRefreshRateInHz = Manager.Adapters[0].CurrentDisplayMode.RefreshRate;
					presentParams.PresentationInterval = PresentInterval.Immediate;
				}

				device = new Device(0, DeviceType.Hardware, renderWindow, CreateFlags.SoftwareVertexProcessing, presentParams);
			}
			catch (DirectXException)
			{
				return false;
			}

			return true;
		}

		private void SetUpDevice()
		{
			device.RenderState.CullMode = Cull.None;
			device.RenderState.ZBufferEnable = true;
			device.RenderState.ZBufferWriteEnable = true;
			device.RenderState.DitherEnable = true;
			device.RenderState.SpecularEnable = false;
			device.RenderState.NormalizeNormals = true;
			// Alpha test keeps only pixels whose alpha is above 160, dropping transparent texels
			// without blending.
			device.RenderState.AlphaTestEnable = true;
			device.RenderState.AlphaFunction = Compare.Greater;
			device.RenderState.ReferenceAlpha = 160;

			// Stage 0 multiplies texture colour by the lit colour and texture alpha by diffuse
			// alpha.
			device.SetTextureStageState(0, TextureStageStates.ColorOperation, (int)TextureOperation.Modulate);
			device.SetTextureStageState(0, TextureStageStates.ColorArgument1, (int)TextureArgument.TextureColor);
			device.SetTextureStageState(0, TextureStageStates.ColorArgument2, (int)TextureArgument.Current);
			device.SetTextureStageState(0, TextureStageStates.AlphaOperation, (int)TextureOperation.Modulate);
			device.SetTextureStageState(0, TextureStageStates.AlphaArgument1, (int)TextureArgument.TextureColor);
			device.SetTextureStageState(0, TextureStageStates.AlphaArgument2, (int)TextureArgument.Diffuse);
			device.SetSamplerState(0, SamplerStageStates.MagFilter, (int)TextureFilter.Linear);
			device.SetSamplerState(0, SamplerStageStates.MinFilter, (int)TextureFilter.Linear);
		}

		private void SetUpLighting()
		{
			device.RenderState.Lighting = true;
			// Full white ambient light with the directional light means unlit faces still show
			// their full material ambient colour.
			device.RenderState.Ambient = Color.FromArgb(255, 255, 255, 255);
			device.Lights[0].Type = LightType.Directional;
			device.Lights[0].Diffuse = Color.FromArgb(255, 255, 255, 255);
			device.Lights[0].Range = 1000.0f;
			device.Lights[0].Direction = new Vector3(0.0f, -0.3f, 0.5f);
			device.Lights[0].Direction.Normalize();
			device.Lights[0].Enabled = true;
		}

		public bool UseLighting
		{
			get {return _useLighting;}
			set
			{
				_useLighting = value;
				// Setting this also reconfigures the colour operation, and its result depends on
				// _effectMode, so the loaders set _effectMode before calling ResetViewModes.
				device.RenderState.Lighting = _useLighting;
				if(!_useLighting)
				{
					// SelectArg1 shows the texture colour unmodified by any lighting or material.
					device.SetTextureStageState(0, TextureStageStates.ColorOperation, (int)TextureOperation.SelectArg1);
				}
				else // Use dynamic lighting
				{
					if(_effectMode == EffectType.SR1Area)
					{ // Use specified source material vertex colours with this effect
						// Area meshes switch fixed-function lighting back off and multiply the
						// texture by the per-vertex diffuse colour, then by four.
						device.RenderState.ColorVertex = true;
						device.RenderState.Lighting = false;
						device.RenderState.AmbientMaterialSource = ColorSource.Color1;
						device.SetTextureStageState(0, TextureStageStates.ColorOperation, (int)TextureOperation.Modulate4X);
					}
					else
					{
						device.RenderState.ColorVertex = false;
						device.RenderState.AmbientMaterialSource = ColorSource.Material;
						device.SetTextureStageState(0, TextureStageStates.ColorOperation, (int)TextureOperation.Modulate);
					}
				}
			}
		}

		private void SetupCamera()
		{
			objRadius = 1.0f;
			objScale = 1.0f;
			objCentre = new Vector3(0.0f, 0.0f, 0.0f);

			// Uses a 45-degree field of view; the aspect ratio is taken from the control's size
			// when this runs, which in this class is only during construction.
			device.Transform.Projection = Matrix.PerspectiveFovLH(((float)Math.PI / 4), (float) renderWindow.Width / (float) renderWindow.Height, 0.1f, 100.0f);

			ResetTransforms();
		}

		public void ResetViewModes()
		{
			UseLighting = true;
			UseTextures = true;
			WireFrameMode = false;
			FilterTextures = true;
			SetCullMode(CullMode.None);
			
			ResetTransforms();
		}

		public void ResetTransforms()
		{
			objRotation = Quaternion.RotationYawPitchRoll(0.0f, 0.0f, 0.0f);
			camPosition = -8f;
			// Scales the bounding sphere to a diameter of 6 units; for example, radius 0.5 gives
			// scale 6 and radius 3 gives scale 1.
			objScale = 6.0f/(2.0f*objRadius);

			UpdateTransforms();
		}

		private void UpdateTransforms()
		{
			// The camera sits on the z axis and always looks toward +z, so zooming only slides it
			// without turning.
			device.Transform.View = Matrix.LookAtLH(new Vector3(0.0f, 0.0f, camPosition), new Vector3(0.0f, 0.0f, camPosition + 8f), new Vector3(0.0f, 1.0f, 0.0f));
			// The object is centred first, then scaled, then rotated, so rotation pivots on the
			// bounding-sphere centre.
			device.Transform.World = Matrix.Translation(-objCentre)*Matrix.Scaling(objScale, objScale, objScale)*Matrix.RotationYawPitchRoll(objRotation.X, objRotation.Y, objRotation.Z);
		}

		public void ZoomIn()
		{
			// Steps of 0.2 are not clamped; with the camera starting at -8, forty calls reach z =
			// 0.
			camPosition += 0.2f;
			UpdateTransforms();
		}

		public void ZoomOut()
		{
			camPosition -= 0.2f;
			UpdateTransforms();
		}

		public void RotateUp()
		{
			// Each step is PI/50, which is 3.6 degrees; the % keeps the angle inside plus or minus
			// 2π and keeps its sign.
			objRotation.Y += (float) Math.PI/50.0f;
			objRotation.Y %= (float) Math.PI*2.0f;
			UpdateTransforms();
		}

		public void RotateDown()
		{
			objRotation.Y -= (float) Math.PI/50.0f;
			objRotation.Y %= (float) Math.PI*2.0f;
			UpdateTransforms();
		}

		public void RotateLeft()
		{
			objRotation.X += (float) Math.PI/50.0f;
			objRotation.X %= (float) Math.PI*2.0f;
			UpdateTransforms();
		}

		public void RotateRight()
		{
			objRotation.X -= (float) Math.PI/50.0f;
			objRotation.X %= (float) Math.PI*2.0f;
			UpdateTransforms();
		}

		public void SetCullMode(CullMode mode)
		{
			device.RenderState.CullMode = (Cull)mode;
		}

		public bool WireFrameMode
		{
			get {return _wireFrameMode;}
			set
			{
				_wireFrameMode = value;
				device.RenderState.FillMode = (_wireFrameMode)? FillMode.WireFrame : FillMode.Solid;
			}
		}

		private Mesh NormalizeMesh(Mesh mesh)
		{
			// The clone adds a normal channel to the vertex format; adjacency needs three ints per
			// face, and vertices within 0.01 are treated as shared when normals are computed.
			mesh = mesh.Clone(MeshFlags.Managed, mesh.VertexFormat|VertexFormats.Normal, device);
			int[] adjacency = new int[mesh.NumberFaces*3];
			mesh.GenerateAdjacency(0.01f, adjacency);
			mesh.ComputeNormals(adjacency);
			return mesh;
		}

		public void LoadDXMesh(string fileName)
		{
			ExtendedMaterial[] materials;
			EffectInstance[] effects;
			try
			{
				// A null or empty name leaves everything unchanged.
				if(fileName == null || fileName == "") return;
				mesh = Mesh.FromFile(fileName, MeshFlags.Managed, device, out materials, out effects);
				if(!((mesh.VertexFormat & VertexFormats.Normal)==VertexFormats.Normal))
				{
					mesh = NormalizeMesh(mesh);
				}
			}
			catch (DirectXException)
			{
				return;
			}
			catch (AccessViolationException)
			{
				return;
			}

			// Builds one material and texture slot per file material, loading each texture from
			// its stored path.
			if(materials != null && materials.Length > 0)
			{
				this.materials = new Material[materials.Length];
				textures = new ExtendedTexture[materials.Length];

				for(ushort i=0; i<materials.Length; i++)
				{
					this.materials[i] = materials[i].Material3D;
					textures[i].FullPath = materials[i].TextureFilename;
					textures[i].Load(device, true);
					textures[i].overwrite = true;
				}
			}
			else
			{
				// With no materials, one white material and an empty texture slot still let Render
				// draw subset 0.
				this.materials = new Material[1];
				this.materials[0] = blankMaterial;
				textures = new ExtendedTexture[1];
				textures[0].overwrite = false;
			}

			// Locking with size 0 maps the whole vertex buffer for the bounding-sphere pass.
			GraphicsStream bufferData = mesh.VertexBuffer.Lock(0, 0, 0);
			objRadius = Geometry.ComputeBoundingSphere(bufferData, mesh.NumberVertices, mesh.VertexFormat, out objCentre);
			mesh.VertexBuffer.Unlock();

			// For example, C:\data\box.x gives nameStart 8 and ext 11, so the name is box; with no
			// dot, ext falls back to the string length.
			int ext = fileName.LastIndexOf(".");
			if(ext < 0) ext = fileName.Length;
			int nameStart = fileName.LastIndexOf(@"\")+1;
			_name = fileName.Substring(nameStart, ext - nameStart);

			// Clearing importFile makes EffectMode return the _effectMode chosen below.
			importFile = null;
		    _effectMode = EffectType.Default;
			// The first effect whose base name matches a known effect decides the mode; if none
			// matches, the mode stays Default.
			for(int i=0; i<effects.Length; i++)
			{
				if(Path.GetFileNameWithoutExtension(effects[i].EffectFilename) == "SoulReaver1Room")
				{
					_effectMode = EffectType.SR1Area;
					break;
				}
				else if(Path.GetFileNameWithoutExtension(effects[i].EffectFilename) == "SoulReaver1Object")
				{
					_effectMode = EffectType.SR1Object;
					break;
				}
			}

			ResetViewModes();
		}

		public void SaveDXMesh(string fileName, Microsoft.DirectX.Direct3D.XFileFormat xFormat, bool useEffects)
		{
			if(mesh == null || fileName == null || fileName == "") return;

			// Save takes adjacency data, three ints per face.
			int[] adjacency = new int[mesh.NumberFaces*3];
			mesh.GenerateAdjacency(0.01f, adjacency);

			if(useEffects)
			{
				string folder = Path.GetDirectoryName(fileName);
				// Effect saves store bare texture file names, since the textures are written into
				// a folder under the mesh's directory.
				ExtendedMaterial[] exMaterials = ExMaterials(ref textures, ref materials, true);
				string effectFile = EffectFileName(fileName);
				// AllowEffectOverwrite(false) suppresses only the next write, because the flag is
				// set back to true right after.
				if(saveEffectFile)
				{ // Save new effect file
					effectFile = SaveDXEffect(folder, EffectMode);
				}
				saveEffectFile = true;
				EffectInstance[] exEffects = new EffectInstance[textures.Length];
				for(ushort i=0; i<textures.Length; i++)
				{
					EffectDefault[] defaults = new EffectDefault[2];
					defaults[0] = new EffectDefault();
					defaults[0].Type = EffectDefaultType.String;
					defaults[0].ParameterName = "texture0";
					defaults[0].Data = textures[i].FileName;
					// Converts the diffuse colour to 0..1 floats; for example, (255,128,0,255)
					// becomes {1, 0.502, 0, 1}.
					float[] colour = {materials[i].Diffuse.R/255.0f,
						materials[i].Diffuse.G/255.0f, materials[i].Diffuse.B/255.0f,
						materials[i].Diffuse.A/255.0f};
					defaults[1] = new EffectDefault();
					defaults[1].Type = EffectDefaultType.Floats;
					defaults[1].ParameterName = "diffuse0";
					defaults[1].Data = colour;

					exEffects[i] = new EffectInstance();
					// Only the file name is stored, so the saved .x refers to the effect relative
					// to its own folder.
					exEffects[i].EffectFilename = Path.GetFileName(effectFile);
					exEffects[i].SetDefaults(defaults);
				}

				SaveTexturesToFolder(Path.Combine(folder, textureSaveFolder));
				for(int i = 0; i < textures.Length; ++i)
				{
					textures[i].overwrite = true;
				}

				mesh.Save(fileName, adjacency, exMaterials, exEffects, xFormat);
			}
			else
			{
				// Without effects, materials keep each texture's full path.
				ExtendedMaterial[] exMaterials = ExMaterials(ref textures, ref materials, false);
				mesh.Save(fileName, adjacency, exMaterials, xFormat);
			}
		}

		private DXFileRefType TestDXFileRefType(string fileName)
		{
			ExtendedMaterial[] materials;
			EffectInstance[] effects;
			// The mesh is loaded only so its material and effect paths can be inspected, then
			// disposed.
			Mesh tmpMesh = Mesh.FromFile(fileName, MeshFlags.Managed, device, out materials, out effects);
			if(tmpMesh == null) return lastDXFileRefType = DXFileRefType.Relative;
			
			tmpMesh.Dispose();

			for(int i=0; i<materials.Length; i++)
			{
				// Empty and "(None)" entries are skipped; the first unrooted path makes the result
				// Relative, which is also kept in lastDXFileRefType.
				if(materials[i].TextureFilename == null || materials[i].TextureFilename == "" || materials[i].TextureFilename == "(None)") continue;
				if(!Path.IsPathRooted(materials[i].TextureFilename)) return lastDXFileRefType = DXFileRefType.Relative;
			}

			for(int i=0; i<effects.Length; i++)
			{
				if(effects[i].EffectFilename == null || effects[i].EffectFilename == "" || effects[i].EffectFilename == "(None)") continue;
				if(!Path.IsPathRooted(effects[i].EffectFilename)) return lastDXFileRefType = DXFileRefType.Relative;
			}
			
			return lastDXFileRefType = DXFileRefType.Absolute;
		}

		public string SaveDXEffect(string directory, EffectType mode)
		{
			string newEffectfile = null;
			switch(mode)
			{
				// Default and SR1Object copy the same embedded resource, but Default writes it as
				// ModelExDefault.fx, the name EffectFileName expects.
				case EffectType.Default: newEffectfile = "SoulReaver1Object.fx"; break;
				case EffectType.SR1Object: newEffectfile = "SoulReaver1Object.fx"; break;
				case EffectType.SR1Area: newEffectfile = "SoulReaver1Room.fx"; break;
			}

			Assembly myAssembly = Assembly.GetExecutingAssembly();
			string resource = "ModelEx2." + newEffectfile;
			Stream str = myAssembly.GetManifestResourceStream(resource);
			
			BinaryReader reader = new BinaryReader(str);
			if(mode == EffectType.Default) newEffectfile = "ModelExDefault.fx";
			newEffectfile = Path.Combine(directory, newEffectfile);
			// FileMode.Create replaces any existing file; the whole resource is copied and the
			// full path is returned.
			FileStream writer = new FileStream(newEffectfile, FileMode.Create);
			writer.Write(reader.ReadBytes((int)reader.BaseStream.Length), 0, (int)reader.BaseStream.Length);
			reader.Close();
			writer.Close();
			return newEffectfile;
		}

		public ExtendedMaterial[] ExMaterials(ref ExtendedTexture[] textures, ref Material[] materials, bool useLocalPath)
		{
			// One ExtendedMaterial per texture slot, so materials needs at least textures.Length
			// entries.
			ExtendedMaterial[] exMaterials = new ExtendedMaterial[textures.Length];
			for(int i=0; i<textures.Length; ++i)
			{
				exMaterials[i] = new ExtendedMaterial();
				if(useLocalPath)
				{
					exMaterials[i].TextureFilename = textures[i].FileName;
				}
				else
				{
					exMaterials[i].TextureFilename = textures[i].FullPath;
				}
				exMaterials[i].Material3D = materials[i];
			}
			return exMaterials;
		}

		public void LoadGexMesh(string fileName)
		{
			if(fileName == null || fileName == "") return;
			
			try
			{
				importFile = new GexFile(fileName);
			}
			catch(Exception exc)
			{
				throw exc;
			}

			// Objects get normals for dynamic lighting; areas carry a per-vertex colour instead.
			_effectMode = (importFile.isObject)? EffectType.SR1Object : EffectType.SR1Area;
			VertexFormats format = (importFile.isObject)? VertexFormats.Position|VertexFormats.Normal|VertexFormats.Texture1 : VertexFormats.Position|VertexFormats.Diffuse|VertexFormats.Texture1;

			// Vertex count equals index count, so each index gets its own vertex until
			// WeldVertices merges duplicates.
			mesh = new Mesh((int)importFile.polygonCount, (int)importFile.indexCount, MeshFlags.Managed, format, device);

			// Recenter vertices and change to Direct3D axes (flip y and z)
			if(format == (VertexFormats.Position|VertexFormats.Normal|VertexFormats.Texture1))
			{
				CustomVertex.PositionNormalTextured[] verts = new CustomVertex.PositionNormalTextured[importFile.indexCount];
				for(ushort i=0; i<importFile.indexCount; ++i)
				{
					// Positions are scaled by 100 and y and z swap; byte UVs of 0 to 255 are
					// divided by 255.
					verts[i] = new CustomVertex.PositionNormalTextured(
						100.0f*importFile.vertices[i].worldPos.x, 100.0f*importFile.vertices[i].worldPos.z, 100.0f*importFile.vertices[i].worldPos.y,
						importFile.vertices[i].normal.x, importFile.vertices[i].normal.z, importFile.vertices[i].normal.y,
						importFile.vertices[i].u/255.0f + 1/510.0f, importFile.vertices[i].v/255.0f + 1/510.0f);
				}
				mesh.VertexBuffer.SetData(verts, 0, 0);
			}
			else // VertexFormats.Position|VertexFormats.Diffuse|VertexFormats.Texture1
			{
				CustomVertex.PositionColoredTextured[] verts = new CustomVertex.PositionColoredTextured[importFile.indexCount];
				for(ushort i=0; i<importFile.indexCount; ++i)
				{
					verts[i] = new CustomVertex.PositionColoredTextured(100.0f*importFile.vertices[i].worldPos.x, 100.0f*importFile.vertices[i].worldPos.z, 100.0f*importFile.vertices[i].worldPos.y,
						(int)importFile.vertices[i].colour, importFile.vertices[i].u/255.0f + 1/510.0f, importFile.vertices[i].v/255.0f + 1/510.0f);
				}
				mesh.VertexBuffer.SetData(verts, 0, 0);
			}

			// Load indices and reflect every third one to reverse triangle strip directions
			ushort[] indices = new ushort[importFile.indexCount];
			for(ushort i=0; i<importFile.indexCount; i++)
			{
				// Find which vertex we are refering to and add its offset so it becomes consecutive vertex
				if(importFile.indices[i]%3 == 0) indices[i] = importFile.indices[i];
				if(importFile.indices[i]%3 == 1) indices[i] = importFile.indices[i+1];
				if(importFile.indices[i]%3 == 2) indices[i] = importFile.indices[i-1];
			}
			mesh.IndexBuffer.SetData(indices, 0, 0);

			// Setup materials
			Material material = new Material();
			materials = new Material[importFile.materialCount];
			textures = new ExtendedTexture[importFile.materialCount];
			AttributeRange[] attributeTable = new AttributeRange[importFile.materialCount];
			for(ushort i=0; i<importFile.materialCount; i++)
			{
				// Textured object materials are white, so only the texture colour shows.
				if(importFile.isObject && importFile.materials[i].textureUsed)
				{ // Use texture colour only
					material.Diffuse = Color.White;
				}
				else
				{
					material.Diffuse = Color.FromArgb((int)importFile.materials[i].colour);
				}
				materials[i] = material;
				// Only the name is set here; textures load later through LoadTexturesFromFolder or
				// LoadTexture.
				textures[i].FileName = importFile.materials[i].textureName;
				attributeTable[i].AttributeId = i;
			}

			// Setup material attributes
			int[] materialIndices = mesh.LockAttributeBufferArray(LockFlags.Discard);
			for(ushort i=0; i<importFile.polygonCount; i++)
			{
				// Each face's material ID becomes its subset number, which Render pairs with
				// materials[i] and textures[i].
				materialIndices[i] = importFile.polygons[i].material.ID;
			}
			mesh.UnlockAttributeBuffer(materialIndices);

			// Merges the duplicate vertices created by the one-vertex-per-index layout, using
			// default epsilons.
			mesh.WeldVertices(WeldEpsilonsFlags.WeldPartialMatches, new WeldEpsilons(), null);
			
			// Area vertices have no normals, so a normal channel is added and computed before
			// lighting can work.
			if(importFile.isArea)
			{
				mesh = mesh.Clone(MeshFlags.Managed, mesh.VertexFormat|VertexFormats.Normal, device);
				mesh = NormalizeMesh(mesh);
			}

			GraphicsStream bufferData = mesh.VertexBuffer.Lock(0, 0, 0);
			objRadius = Geometry.ComputeBoundingSphere(bufferData, mesh.NumberVertices, mesh.VertexFormat, out objCentre);
			mesh.VertexBuffer.Unlock();

			// Trailing underscores are trimmed; for example, box__ becomes box.
			_name = importFile.modelName.TrimEnd('_');

			ResetViewModes();
		}

		public bool LoadTexture(string fileName, int index)
		{
			// index must be inside textures; the result is whatever Load reports.
			textures[index].FullPath = fileName;
			return textures[index].Load(device, true);
		}

		public bool LoadTexturesFromFolder(string folderName)
		{
			if(mesh == null) return false;

			for(ushort i=0; i<textures.Length; i++)
			{
				// Returns true once a mesh exists, whatever each individual Load does.
				textures[i].Load(device, folderName);
			}
			return true;
		}

		public bool SaveTexturesToFolder(string folderName)
		{
			if(mesh == null) return false;

			for(ushort i=0; i<textures.Length; i++)
			{
				textures[i].Save(device, folderName);
			}
			return true;
		}

		public string[] TextureNames
		{
			get
			{
				string[] names = new string[textures.Length];
				for(int i=0; i<textures.Length; ++i)
				{
					names[i] = textures[i].FileName;
					if(names[i] == null || names[i] == "")
					{
						// Empty slots show as "(None)", the same placeholder GetTextureFileNames
						// and TestDXFileRefType skip.
						names[i] = "(None)";
					}
				}
				return names;
			}
		}

		public string[] GetTextureFileNames(string meshFileName)
		{
			string[] names = new string[textures.Length];
			// For example, C:\out\box.x with an empty textureSaveFolder and texture skin.png gives
			// C:\out\skin.png; empty slots give null.
			string folder = Path.Combine(Path.GetDirectoryName(meshFileName), textureSaveFolder);
			for(int i=0; i<textures.Length; ++i)
			{
				if(textures[i].FileName == null || textures[i].FileName == "" || textures[i].FileName == "(None)")
				{
					names[i] = null;
				}
				else
					names[i] = Path.Combine(folder, textures[i].FileName);
			}
			return names;
		}

		public void AllowTextureOverwrite(int index, bool overwrite)
		{
			// Indices at or beyond the array length are ignored.
			if(index < textures.Length)
			{
				textures[index].overwrite = overwrite;
			}
		}

		public string EffectFileName(string meshFileName)
		{
			string folder = Path.Combine(Path.GetDirectoryName(meshFileName), effectSaveFolder);
			switch(EffectMode)
			{
				case EffectType.SR1Object: return Path.Combine(folder, "SoulReaver1Object.fx");
				case EffectType.SR1Area: return Path.Combine(folder, "SoulReaver1Room.fx");
				// Matches the name SaveDXEffect writes for Default, so a save without a new effect
				// still points at that file.
				default: return Path.Combine(folder, "ModelExDefault.fx");
			}
		}

		public void AllowEffectOverwrite(bool overwrite)
		{
			saveEffectFile = overwrite;
		}

		// Which effect type is being used
		public EffectType EffectMode
		{
			get
			{
				if(importFile == null) return _effectMode;
				// isObject is checked before isArea, so a file flagged as both counts as an
				// object.
				if(importFile.isObject) return EffectType.SR1Object;
				if(importFile.isArea) return EffectType.SR1Area;
				return EffectType.Default;
			}
		}

		public bool FilterTextures
		{
			get {return _filterTextures;}
			set
			{
				_filterTextures = value;
				if(_filterTextures)
				{
					// Linear filtering smooths magnified texels; Point keeps them blocky.
					device.SetSamplerState(0, SamplerStageStates.MagFilter, (int)TextureFilter.Linear);
					device.SetSamplerState(0, SamplerStageStates.MinFilter, (int)TextureFilter.Linear);
				}
				else
				{
					device.SetSamplerState(0, SamplerStageStates.MagFilter, (int)TextureFilter.Point);
					device.SetSamplerState(0, SamplerStageStates.MinFilter, (int)TextureFilter.Point);
				}
			}
		}

		public void Render(Object sender, PaintEventArgs e)
		{
			if(pauseRendering) return;

			// Clears to gray even when no mesh is loaded, so an empty view still presents a frame.
			device.Clear(ClearFlags.Target|ClearFlags.ZBuffer, System.Drawing.Color.Gray, 1.0f, 0);
			device.BeginScene();

			if(mesh != null)
			{
				for(int i = 0; i < textures.Length; ++i)
				{
					// With textures off, every subset is drawn with the blank white material and
					// no texture.
					if(UseTextures)
					{
						device.Material = materials[i];
						device.SetTexture(0, textures[i].texture);
					}
					else
					{
						device.Material = blankMaterial;
						device.SetTexture(0, null);
					}
				    mesh.DrawSubset(i);
				}
			}

			device.EndScene();
			device.Present();
			// Queues another Paint, so drawing repeats continuously until pauseRendering is set.
			renderWindow.Invalidate();
		}
	}
}
