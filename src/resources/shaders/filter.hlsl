// Smooths the gradient over each voxel's 3x3x3 neighbourhood, keeping w.
Texture3D<float4> Gradient : register(t0);
RWTexture3D<float4> Filtered : register(u0);

[numthreads(8, 8, 8)]
void Filter(uint3 id : SV_DispatchThreadID)
{
	float3 sum = 0;
	for (int z = -1; z <= 1; z++)
		for (int y = -1; y <= 1; y++)
			for (int x = -1; x <= 1; x++)
				sum += Gradient.Load(int4(id, 0) + int4(x, y, z, 0)).xyz;
	Filtered[id] = float4(sum / 27, Gradient.Load(int4(id, 0)).w);
}
