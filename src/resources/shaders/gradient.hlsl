// Central-difference gradient of the raw volume; w keeps the voxel's own value for the
// transfer lookup. Loads outside the volume read 0.
Texture3D<float> Volume : register(t0);
RWTexture3D<float4> Gradient : register(u0);

[numthreads(8, 8, 8)]
void ComputeGradient(uint3 id : SV_DispatchThreadID)
{
	int4 p = int4(id, 0);
	float3 g = float3(
		Volume.Load(p + int4(1, 0, 0, 0)) - Volume.Load(p - int4(1, 0, 0, 0)),
		Volume.Load(p + int4(0, 1, 0, 0)) - Volume.Load(p - int4(0, 1, 0, 0)),
		Volume.Load(p + int4(0, 0, 1, 0)) - Volume.Load(p - int4(0, 0, 1, 0)));
	Gradient[id] = float4(0.5 * g, Volume.Load(p));
}
