// Keeps only what is brighter than the threshold, on the quarter-size target.
float4x4 textureMatrix;
float threshold;
texture hdrBuffer;

sampler hdrSampler = sampler_state
{
    Texture = <hdrBuffer>;
    MinFilter = Linear;
    MagFilter = Linear;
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
    return max(tex2D(hdrSampler, tex) - threshold, 0);
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
