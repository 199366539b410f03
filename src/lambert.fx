// Plain diffuse lighting.
float4x4 worldViewProjection : WorldViewProjection;
float4x4 worldInverseTranspose : WorldInverseTranspose;
float4 lightDirection : LightDirection;
float4 diffuse = float4(0.8, 0.8, 0.8, 1.0);

struct VS_OUT
{
    float4 pos : POSITION;
    float4 color : COLOR0;
};

VS_OUT VS(float4 pos : POSITION, float3 normal : NORMAL)
{
    VS_OUT o;
    o.pos = mul(pos, worldViewProjection);
    float3 n = normalize(mul(normal, (float3x3)worldInverseTranspose));
    o.color = diffuse * saturate(dot(n, normalize(lightDirection.xyz)));
    return o;
}

float4 PS(float4 color : COLOR0) : COLOR
{
    return color;
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
