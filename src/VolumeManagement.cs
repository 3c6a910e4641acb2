/*
 * Holds one shared volume-rendering state: four transfer-function presets, the GPU views a
 * renderer reads, and a model rotation driven by mouse input. ProcessVolume reads a raw file with
 * one byte per voxel into a 3D texture. It runs a gradient compute pass and then a filter pass
 * over that result, keeps only the view of the filtered gradients, and turns the preset chosen by
 * the metadata into a 1D lookup texture. Each UpdateModelMatrix call adds angles from
 * InputManagement and rebuilds ModelMatrix and its inverse. Everything is reached through the
 * lazily created Instance.
 */
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace VoluRen
{
	public class VolumeManagement
	{
		#region Constructors

		/// <summary>
		/// Both views start null, so the first ProcessVolume call has nothing to release.
		/// </summary>
		private VolumeManagement()
		{
			_filteredGradientTexSrv = null;
			_transferfunctionSrv = null;

			_rotationY = 0;
			_rotationX = 0;

			_transferFunctions = new List<TransferFunction>();
			// Each preset pairs a color list with an alpha list, and its positions span 0 to 255,
			// the same range as the one-byte voxel values that ProcessVolume loads; this preset
			// and the engine preset pass one list as both.
			var footPoints = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(28,  new Vector4(1.0f, 0.0f, 0.0f, 1.0f)), 
				new TransferFunction.ControlPoint(255, new Vector4(1.0f, 0.0f, 0.0f, 1.0f)) 
										  };

			// Preset index 0.
			_transferFunctions.Add(new TransferFunction(footPoints, footPoints));

			var headColors = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.0f, 0.0f, 0.0f, 1.0f)), 
				new TransferFunction.ControlPoint(81,  new Vector4(0.91f, 0.7f, 0.61f, 1.0f)), 
				new TransferFunction.ControlPoint(255, new Vector4(0.0f, 1.0f, 0.0f, 1.0f)) 
										  };

			var headAlphas = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(100,  new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(110,  new Vector4(0.0f, 0.0f, 0.0f, 0.5f)), 
				new TransferFunction.ControlPoint(111,  new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(129,  new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(130,  new Vector4(0.0f, 0.0f, 0.0f, 1.0f)), 
				new TransferFunction.ControlPoint(255, new Vector4(0.0f, 0.0f, 0.0f, 1.0f)) 
										  };
			// Preset index 1, whose alphas form a thin band (0 at 100, 0.5 at 110, 0 again at 111)
			// and are opaque from 130 up.
			_transferFunctions.Add(new TransferFunction(headColors, headAlphas));

			var enginePoints = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(50,   new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(51,   new Vector4(0.0f, 0.0f, 1.0f, 0.8f)), 
				new TransferFunction.ControlPoint(255, new Vector4(0.0f, 0.0f, 1.0f, 1.0f)) 
										  };
			// Preset index 2, transparent up to 50 and blue from 51.
			_transferFunctions.Add(new TransferFunction(enginePoints, enginePoints));

			var teethColors = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.91f, 0.7f, 0.61f, 1.0f)), 
				new TransferFunction.ControlPoint(80,   new Vector4(0.91f, 0.7f, 0.61f, 1.0f)), 
				new TransferFunction.ControlPoint(82,  new Vector4(1.0f, 1.0f, 1.0f, 1.0f)), 
				new TransferFunction.ControlPoint(255, new Vector4(1.0f, 1.0f, 1.0f, 1.0f)) 
										  };
			var teethAlphas = new List<TransferFunction.ControlPoint>{
				new TransferFunction.ControlPoint(0,   new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(50,  new Vector4(0.0f, 0.0f, 0.0f, 0.0f)), 
				new TransferFunction.ControlPoint(55,  new Vector4(0.0f, 0.0f, 0.0f, 0.8f)), 
				new TransferFunction.ControlPoint(60,  new Vector4(0.0f, 0.0f, 0.0f, 0.2f)), 
				new TransferFunction.ControlPoint(80,  new Vector4(0.0f, 0.0f, 0.0f, 0.05f)), 
				new TransferFunction.ControlPoint(82,  new Vector4(0.0f, 0.0f, 0.0f, 0.9f)), 
				new TransferFunction.ControlPoint(255, new Vector4(0.0f, 0.0f, 0.0f, 1.0f)) 
										  };
			// Preset index 3.
			_transferFunctions.Add(new TransferFunction(teethColors, teethAlphas));

			// Identity until UpdateModelMatrix runs, so a renderer that reads these first gets an
			// unrotated model.
			ModelMatrix = Matrix.Identity;
			InverseModelMatrix = Matrix.Identity;
		}

		/// <summary>
		/// Created on first access and reused by every later access.
		/// </summary>
		public static VolumeManagement Instance
		{
			get
			{
				if (_instance == null)
					_instance = new VolumeManagement();

				return _instance;
			}
		}

		#endregion

		/// <summary>
		/// Builds the filtered gradient texture and the transfer lookup for one volume.
		/// meta.TransferIndex must select one of the presets built in the constructor, 0 to 3.
		/// Replaces both SRVs and releases the previous ones.
		/// </summary>
		public void ProcessVolume(VolumeMetaData meta, Device device)
		{
			#region SHADER

			var shaderFlags = ShaderFlags.EnableStrictness;
			// The shader paths are relative, so they resolve against the process's current
			// directory, and both shaders are compiled again on every call.
			var result = ShaderBytecode.CompileFromFile(@"resources\shaders\gradient.hlsl", "ComputeGradient", "cs_5_0", shaderFlags, EffectFlags.None);
			var computeGradient = new ComputeShader(device, result);
			result.Dispose();

			result = ShaderBytecode.CompileFromFile(@"resources\shaders\filter.hlsl", "Filter", "cs_5_0", shaderFlags, EffectFlags.None);
			var computeFilter = new ComputeShader(device, result);
			
			#endregion

			#region BUFFERS

			// The whole file is read, and the upload below consumes Width*Height*Depth bytes of
			// it, one per voxel, so the file must be at least that large.
			var data = File.ReadAllBytes(meta.FilePath);
			var desc = new Texture3DDescription
			{
				Width = meta.Width,
				Height = meta.Height,
				Depth = meta.Depth,
				MipLevels = 1,
				Format = Format.R8_UNorm,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.None,
			};

			DataBox[] box;
			Texture3D texture;
			using (var stream = DataStream.Create(data, true, true))
			{
				// Row pitch is Width bytes and slice pitch is Width*Height bytes because R8_UNorm
				// stores one byte per voxel; for 256x256x113 these are 256 and 65536.
				box = new[] { new DataBox(stream.DataPointer, meta.Width * 1, meta.Width * meta.Height * 1) };
				texture = new Texture3D(device, desc, box);
			}

			var orgRawVolumeSrv = new ShaderResourceView(device, texture);

			//create gradient buffer
			var gradTexturedesc = new Texture3DDescription
			{
				Width = meta.Width,
				Height = meta.Height,
				Depth = meta.Depth,
				MipLevels = 1,
				Format = Format.R32G32B32A32_Float,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
				CpuAccessFlags = CpuAccessFlags.None,
			};

			// Created without initial data; the gradient pass writes into it through
			// gradTextureUav.
			Texture3D gradTexture = new Texture3D(device, gradTexturedesc, null);
			var gradTextureSrv = new ShaderResourceView(device, gradTexture);

			// WSize = Depth exposes every depth slice to the view, so the compute shader can write
			// into the whole volume.
			var uavDescr = new UnorderedAccessViewDescription
			{
				Dimension = UnorderedAccessViewDimension.Texture3D,
				Format = Format.Unknown,
				Texture3D = { WSize = meta.Depth }
			};

			var gradTextureUav = new UnorderedAccessView(device, gradTexture, uavDescr);

			var gradTexDesc2 = new Texture3DDescription
			{
				Width = meta.Width,
				Height = meta.Height,
				Depth = meta.Depth,
				MipLevels = 1,
				Format = Format.R32G32B32A32_Float,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
				CpuAccessFlags = CpuAccessFlags.None,
			};

			// Same layout as gradTexture, but this texture outlives the method through
			// _filteredGradientTexSrv.
			Texture3D filteredGradientTex = new Texture3D(device, gradTexDesc2);
			// The old view is released only at this point, so an exception earlier in the method
			// leaves the previous one in place.
			if (_filteredGradientTexSrv != null)
				_filteredGradientTexSrv.Dispose();
			_filteredGradientTexSrv = new ShaderResourceView(device, filteredGradientTex);

			var uavDescr_filtered = new UnorderedAccessViewDescription
			{
				Dimension = UnorderedAccessViewDimension.Texture3D,
				Format = Format.Unknown,
				Texture3D = { WSize = meta.Depth }
			};

			var filteredGradientUav = new UnorderedAccessView(device, filteredGradientTex, uavDescr_filtered);

			#endregion

			#region CREATE GRADIENT LOOKUP

			var queryDescription = new QueryDescription
			{
				Type = QueryType.Event,
				Flags = QueryFlags.None
			};

			// An event query lets the CPU poll until every command issued before End has completed
			// on the GPU.
			var query = new Query(device, queryDescription);

			//submit class variables and execute gradient computation 
			var queryData = 0;
			device.ImmediateContext.ComputeShader.Set(computeGradient);
			device.ImmediateContext.ComputeShader.SetShaderResource(0, orgRawVolumeSrv);
			device.ImmediateContext.ComputeShader.SetUnorderedAccessView(0, gradTextureUav, 0);
			// Group counts round up per axis, so a width of 250 gives 32 groups and the last
			// voxels are covered too.
			device.ImmediateContext.Dispatch((meta.Width + 7) / 8, (meta.Height + 7) / 8, (meta.Depth + 7) / 8);

			//wait until the computation has finished
			device.ImmediateContext.End(query);
			while (!device.ImmediateContext.GetData(query, AsynchronousFlags.None, out queryData)) ;

			//revert class variables to default
			device.ImmediateContext.ComputeShader.SetShaderResource(0, null);
			// The gradient UAV must be unbound before gradTextureSrv is bound for reading in the
			// next pass, because Direct3D 11 does not let one resource be bound for writing and
			// for reading at the same time.
			device.ImmediateContext.ComputeShader.SetUnorderedAccessView(0, null, 0);
			device.ImmediateContext.ComputeShader.Set(null);


			//submit class variables and execute filtering 
			device.ImmediateContext.ComputeShader.Set(computeFilter);
			// The filter pass reads the unfiltered gradients and writes into a separate texture,
			// so no texture is both read and written within one pass.
			device.ImmediateContext.ComputeShader.SetShaderResource(0, gradTextureSrv);
			device.ImmediateContext.ComputeShader.SetUnorderedAccessView(0, filteredGradientUav, 0);
			device.ImmediateContext.Dispatch((meta.Width + 7) / 8, (meta.Height + 7) / 8, (meta.Depth + 7) / 8);

			//wait until the computation has finished
			device.ImmediateContext.End(query);
			while (!device.ImmediateContext.GetData(query, AsynchronousFlags.None, out queryData)) ;

			//revert class variables to default
			device.ImmediateContext.ComputeShader.SetShaderResource(0, null);
			device.ImmediateContext.ComputeShader.SetUnorderedAccessView(0, null, 0);
			device.ImmediateContext.ComputeShader.Set(null);

			// Here result holds the filter bytecode, since the gradient bytecode was already
			// released after its shader was created. filteredGradientTex can be released because a
			// Direct3D 11 view keeps a reference to its resource.
			result.Dispose();
			computeGradient.Dispose();
			computeFilter.Dispose();
			texture.Dispose();
			orgRawVolumeSrv.Dispose();
			gradTexture.Dispose();
			gradTextureSrv.Dispose();
			gradTextureUav.Dispose();
			filteredGradientTex.Dispose();
			filteredGradientUav.Dispose();
			query.Dispose();
			#endregion

			#region TRANSFER FUNCTION
			//Create Transfer Function
			
			var tex1Ddesc = new Texture1DDescription
			{
				Width = TransferFunction.SIZE,
				ArraySize = 1,
				Format = Format.R32G32B32A32_Float,
				MipLevels = 1,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = CpuAccessFlags.None
			};

			Texture1D transferTex;
			// TransferIndex selects the preset, and an index outside 0 to 3 makes the list indexer
			// throw ArgumentOutOfRangeException before the old lookup view is released. The
			// uploaded data must hold TransferFunction.SIZE entries of four floats to fill the
			// texture width.
			using (DataStream transferData = DataStream.Create(_transferFunctions[meta.TransferIndex].InterpolatedColors, true, true))
			{
				// A 1D texture needs no row or slice pitch, so only the data pointer is given.
				box = new[] { new DataBox(transferData.DataPointer) };
				transferTex = new Texture1D(device, tex1Ddesc, box);
			}

			if (_transferfunctionSrv != null)
				_transferfunctionSrv.Dispose();
			_transferfunctionSrv = new ShaderResourceView(device, transferTex);
			// The view keeps the texture alive after this local reference is released.
			transferTex.Dispose();
			#endregion
			// Only ModelMatrix is reset; _rotationX and _rotationY keep their values, so the next
			// UpdateModelMatrix call rebuilds the earlier orientation.
			ModelMatrix = Matrix.Identity;
		}

		#region Getter/Setter

		/// <summary>
		/// Null until the first ProcessVolume call, and a reference kept across a later call points
		/// at a view that has been released.
		/// </summary>
		public ShaderResourceView TransferFunctionSrv
		{
			get { return _transferfunctionSrv; }
		}

		/// <summary>
		/// Same lifetime as TransferFunctionSrv: replaced and released by each ProcessVolume call.
		/// </summary>
		public ShaderResourceView FilteredGradientTextureSrv
		{
			get
			{
				return _filteredGradientTexSrv;
			}
		}

		#endregion

		public Matrix ModelMatrix { get; private set; }
		public Matrix InverseModelMatrix { get; private set; }

		/// <summary>
		/// Angles add up across calls, so the model keeps its orientation when the mouse stops.
		/// They change only when the reported key is exactly Keys.Menu (Alt). For example, a move
		/// of 40 pixels right and 10 down changes _rotationY by -0.4 and _rotationX by 0.1 radians.
		/// </summary>
		public void UpdateModelMatrix()
		{
			var scale = 0.01f;

			if (InputManagement.Instance.MouseDelta.X != 0 || InputManagement.Instance.MouseDelta.Y != 0)
			{
				if (InputManagement.Instance.KeyPressed == Keys.Menu)
				{
					_rotationY -= (scale * InputManagement.Instance.MouseDelta.X);
					_rotationX += (scale * InputManagement.Instance.MouseDelta.Y);
				}
			}

			// Vertical mouse movement, held in _rotationX, turns the model about the X axis;
			// horizontal movement, held in _rotationY, turns it about the Y axis.
			var m = Matrix.RotationX(_rotationX) * Matrix.RotationY(_rotationY);
			ModelMatrix = m;

			Matrix invModelMatrix;
			// Recomputed on every call; for a pure rotation the inverse equals the transpose.
			Matrix.Invert(ref m, out invModelMatrix);

			InverseModelMatrix = invModelMatrix;
		}

		#region Member Variables
		private static VolumeManagement _instance;
		private ShaderResourceView _filteredGradientTexSrv;

		private List<TransferFunction> _transferFunctions;
		private ShaderResourceView _transferfunctionSrv;

		private float _rotationY;
		private float _rotationX;
		#endregion

		/// <summary>
		/// Immutable after construction; the first constructor argument is the transfer preset
		/// index, not a volume index.
		/// </summary>
		public class VolumeMetaData
		{
			public VolumeMetaData(int idx, string path, int width, int height, int depth)
			{
				FilePath = path;
				Width = width;
				Height = height;
				Depth = depth;
				TransferIndex = idx;
			}
			#region Getter/Setter
			public int TransferIndex { get; private set; }

			public string FilePath
			{
				get;
				private set;
			}

			public int Width
			{
				get;
				private set;
			}

			public int Height
			{
				get;
				private set;
			}

			public int Depth
			{
				get;
				private set;
			}
			#endregion
		};
	};
}
