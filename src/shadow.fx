// The shadow test into the screen-size shadow buffer: 1 lit, 0 in shadow, filtered over 4x4 shadow-map
// samples (percentage closer filtering; the hardware compares each depth sample).
float4x4 worldViewProjection : WorldViewProjection;
float4x4 lightViewProjection : LightViewProjection;
float4x4 textureMatrix;
float4 pcfSampleOffsets[16];
texture shadowMap : shadowMap;

sampler shadowSampler = sampler_state
{
    Texture = <shadowMap>;
    MinFilter = Linear;
    MagFilter = Linear;
    AddressU = Clamp;
    AddressV = Clamp;
};

struct VS_OUT
{
    float4 pos : POSITION;
    float4 light : TEXCOORD0;
};

VS_OUT VS(float4 pos : POSITION)
{
    VS_OUT o;
    o.pos = mul(pos, worldViewProjection);
    o.light = mul(mul(pos, lightViewProjection), textureMatrix);
    return o;
}

float4 PS(float4 light : TEXCOORD0) : COLOR
{
    float lit = 0;
    for (int i = 0; i < 16; i++)
    {
        lit += tex2Dproj(shadowSampler, light + pcfSampleOffsets[i] * light.w).r;
    }
    return lit / 16;
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
