// One direction of a blur: the weighted sum of nine samples along a line.
float4x4 textureMatrix;
float4 sampleOffsets[9];
float sampleWeights[9];
texture hdrBuffer;

sampler hdrSampler = sampler_state
{
    Texture = <hdrBuffer>;
    MinFilter = Linear;
    MagFilter = Linear;
    AddressU = Clamp;
    AddressV = Clamp;
};

struct VS_OUT
{
    float4 pos : POSITION;
    float2 tex : TEXCOORD0;
};

// The screen-aligned polygon is scaled up so that it covers the whole target.
VS_OUT VS(float4 pos : POSITION)
{
    VS_OUT o;
    o.pos = float4(pos.xy * 3, 0, 1);
    o.tex = mul(o.pos, textureMatrix).xy;
    return o;
}

float4 PS(float2 tex : TEXCOORD0) : COLOR
{
    float4 sum = 0;
    for (int i = 0; i < 9; i++)
    {
        sum += sampleWeights[i] * tex2D(hdrSampler, tex + sampleOffsets[i].xy);
    }
    return sum;
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
