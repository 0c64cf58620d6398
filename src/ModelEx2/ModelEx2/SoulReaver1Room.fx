// SoulReaver1Room.fx: the effect SR1-ModelEx saves with Soul Reaver areas. Each material sets
// texture0 and diffuse0; the light is in the vertex colours, modulated 4x as the viewer does.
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
	float4 colour : COLOR0;
	float2 uv : TEXCOORD0;
};

VertexOut VS(float4 position : POSITION, float4 colour : COLOR0, float2 uv : TEXCOORD0)
{
	VertexOut output;
	output.position = mul(position, worldViewProjection);
	output.colour = colour;
	output.uv = uv;
	return output;
}

float4 PS(float4 colour : COLOR0, float2 uv : TEXCOORD0) : COLOR
{
	float4 texel = tex2D(sampler0, uv) * diffuse0;
	return float4(saturate(texel.rgb * colour.rgb * 4.0f), texel.a);
}

technique Default
{
	pass P0
	{
		VertexShader = compile vs_2_0 VS();
		PixelShader = compile ps_2_0 PS();
	}
}
