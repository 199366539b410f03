// The final image: the HDR scene plus bloom and the four streaks, brought to the screen by the exposure.
float4x4 textureMatrix;
float exposure;
float bloomAmount;
float streakAmount;
texture hdrBuffer;
texture bloomTexture;
texture streakTexture1;
texture streakTexture2;
texture streakTexture3;
texture streakTexture4;

sampler hdrSampler = sampler_state { Texture = <hdrBuffer>; MinFilter = Point; MagFilter = Point; };
sampler bloomSampler = sampler_state { Texture = <bloomTexture>; MinFilter = Linear; MagFilter = Linear; };
sampler streakSampler1 = sampler_state { Texture = <streakTexture1>; MinFilter = Linear; MagFilter = Linear; };
sampler streakSampler2 = sampler_state { Texture = <streakTexture2>; MinFilter = Linear; MagFilter = Linear; };
sampler streakSampler3 = sampler_state { Texture = <streakTexture3>; MinFilter = Linear; MagFilter = Linear; };
sampler streakSampler4 = sampler_state { Texture = <streakTexture4>; MinFilter = Linear; MagFilter = Linear; };

struct VS_OUT
{
    float4 pos : POSITION;
    float2 tex : TEXCOORD0;
};

// The screen-aligned polygon is scaled up so that it covers the whole screen.
VS_OUT VS(float4 pos : POSITION)
{
    VS_OUT o;
    o.pos = float4(pos.xy * 3, 0, 1);
    o.tex = mul(o.pos, textureMatrix).xy;
    return o;
}

float4 PS(float2 tex : TEXCOORD0) : COLOR
{
    float4 streaks = tex2D(streakSampler1, tex) + tex2D(streakSampler2, tex)
        + tex2D(streakSampler3, tex) + tex2D(streakSampler4, tex);
    float4 hdr = tex2D(hdrSampler, tex) + bloomAmount * tex2D(bloomSampler, tex) + streakAmount * streaks;
    return 1 - exp(-exposure * hdr);
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
