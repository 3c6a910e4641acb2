// Stand-in for Direct3D 11, DXGI and the HLSL compiler, which need a Windows GPU device and
// can't run here. It holds only the members that VoluRen calls: creating resources and views,
// Set, Dispatch and End do nothing, and a query is always done. Shader compiling is real: it
// hands the file to glslangValidator's HLSL front end.
using System;
using System.Diagnostics;
using System.IO;
using SharpDX.Direct3D;

namespace SharpDX.DXGI
{
	public enum Format { Unknown, R32G32B32A32_Float, R8_UNorm }
}

namespace SharpDX.D3DCompiler
{
	[Flags]
	public enum ShaderFlags { EnableStrictness = 1 }

	[Flags]
	public enum EffectFlags { None = 0 }

	/// <summary>Compiled shader code: SPIR-V from glslangValidator</summary>
	public class ShaderBytecode : IDisposable
	{
		private ShaderBytecode(byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; private set; }

		/// <summary>Compiles the compute shader entry of an HLSL file; the profile is not checked</summary>
		public static ShaderBytecode CompileFromFile(string fileName, string entryPoint, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
		{
			fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
			var output = Path.GetTempFileName();
			try
			{
				var info = new ProcessStartInfo("glslangValidator", string.Format("-D -V -S comp -e {0} -o \"{1}\" \"{2}\"", entryPoint, output, fileName))
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
				};
				using (var process = Process.Start(info))
				{
					var message = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					// A missing entry point is only a warning to glslang, but the shader has no code.
					if (process.ExitCode != 0 || message.Contains("Entry point not found"))
						throw new InvalidOperationException(message);
				}
				return new ShaderBytecode(File.ReadAllBytes(output));
			}
			finally
			{
				File.Delete(output);
			}
		}

		public void Dispose()
		{
		}
	}
}

namespace SharpDX.Direct3D11
{
	using SharpDX.DXGI;

	[Flags]
	public enum BindFlags { ShaderResource = 1, UnorderedAccess = 2 }

	[Flags]
	public enum CpuAccessFlags { None = 0 }

	public enum ResourceUsage { Default }

	public enum UnorderedAccessViewDimension { Texture3D }

	public enum QueryType { Event }

	[Flags]
	public enum QueryFlags { None = 0 }

	[Flags]
	public enum AsynchronousFlags { None = 0 }

	public struct Texture1DDescription
	{
		public int Width, MipLevels, ArraySize;
		public Format Format;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
	}

	public struct Texture3DDescription
	{
		public int Width, Height, Depth, MipLevels;
		public Format Format;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
	}

	public struct Texture3DUnorderedAccessView
	{
		public int WSize;
	}

	public struct UnorderedAccessViewDescription
	{
		public Format Format;
		public UnorderedAccessViewDimension Dimension;
		public Texture3DUnorderedAccessView Texture3D;
	}

	public struct QueryDescription
	{
		public QueryType Type;
		public QueryFlags Flags;
	}

	/// <summary>Anything a device creates; releasing it only marks it as disposed here</summary>
	public abstract class DeviceChild : DisposeBase
	{
		protected override void Dispose(bool disposing)
		{
		}
	}

	public abstract class Resource : DeviceChild
	{
	}

	public class Device
	{
		public Device(DriverType driverType)
		{
			ImmediateContext = new DeviceContext();
		}

		public DeviceContext ImmediateContext { get; private set; }
	}

	public class DeviceContext
	{
		public DeviceContext()
		{
			ComputeShader = new ComputeShaderStage();
		}

		public ComputeShaderStage ComputeShader { get; private set; }

		public void Dispatch(int threadGroupCountX, int threadGroupCountY, int threadGroupCountZ)
		{
		}

		public void End(Query query)
		{
		}

		public bool GetData(Query query, AsynchronousFlags flags, out int result)
		{
			result = 0;
			return true;
		}
	}

	public class ComputeShaderStage
	{
		public void Set(ComputeShader shader)
		{
		}

		public void SetShaderResource(int slot, ShaderResourceView view)
		{
		}

		public void SetUnorderedAccessView(int slot, UnorderedAccessView view, int initialCount)
		{
		}
	}

	public class ComputeShader : DeviceChild
	{
		public ComputeShader(Device device, D3DCompiler.ShaderBytecode bytecode)
		{
		}
	}

	public class Texture1D : Resource
	{
		public Texture1D(Device device, Texture1DDescription description, DataBox[] data)
		{
		}
	}

	public class Texture3D : Resource
	{
		public Texture3D(Device device, Texture3DDescription description, DataBox[] data = null)
		{
		}
	}

	public class ShaderResourceView : DeviceChild
	{
		public ShaderResourceView(Device device, Resource resource)
		{
		}
	}

	public class UnorderedAccessView : DeviceChild
	{
		public UnorderedAccessView(Device device, Resource resource, UnorderedAccessViewDescription description)
		{
		}
	}

	public class Query : DeviceChild
	{
		public Query(Device device, QueryDescription description)
		{
		}
	}
}
