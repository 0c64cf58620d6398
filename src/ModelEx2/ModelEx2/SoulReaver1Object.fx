// SoulReaver1Object.fx: the effect SR1-ModelEx saves with Soul Reaver objects (and, as
// ModelExDefault.fx, with DirectX meshes). Each material sets texture0 and diffuse0.
texture texture0;
float4 diffuse0 = { 1.0f, 1.0f, 1.0f, 1.0f };
float4x4 worldViewProjection : WorldViewProjection;

sampler2D sampler0 = sampler_state
{
	Texture = <texture0>;
	MinFilter = Linear;
	MagFilter = Linear;
};

struct VertexOut
{
	float4 position : POSITION;
	float2 uv : TEXCOORD0;
};

VertexOut VS(float4 position : POSITION, float2 uv : TEXCOORD0)
{
	VertexOut output;
	output.position = mul(position, worldViewProjection);
	output.uv = uv;
	return output;
}

float4 PS(float2 uv : TEXCOORD0) : COLOR
{
	return tex2D(sampler0, uv) * diffuse0;
}

technique Default
{
	pass P0
	{
		VertexShader = compile vs_2_0 VS();
		PixelShader = compile ps_2_0 PS();
	}
}
