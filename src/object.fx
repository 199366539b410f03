// Lit surfaces: sunlight where the shadow buffer says lit, light from the sky above and the ground
// below, and fog of the same scattering as the sky towards the distance.
float4x4 worldViewProjection : WorldViewProjection;
float4x4 worldInverseTranspose : WorldInverseTranspose;
float4 lightDirection : LightDirection;
float4x4 textureMatrix;
float4 rayleighCoeff;
float4 mieCoeff;
float g;
float rayleigh;
float mie;
float fogDensity;
float4 lightColor;
float4 skyColor;
float4 groundColor;
texture shadows;

sampler shadowSampler = sampler_state
{
    Texture = <shadows>;
    MinFilter = Point;
    MagFilter = Point;
};

struct VS_OUT
{
    float4 pos : POSITION;
    float4 screen : TEXCOORD0;
    float3 normal : TEXCOORD1;
    float3 view : TEXCOORD2;
};

VS_OUT VS(float4 pos : POSITION, float3 normal : NORMAL)
{
    VS_OUT o;
    o.pos = mul(pos, worldViewProjection);
    o.screen = mul(o.pos, textureMatrix);
    o.normal = mul(normal, (float3x3)worldInverseTranspose);
    o.view = o.pos.xyz;
    return o;
}

float4 PS(float4 screen : TEXCOORD0, float3 normal : TEXCOORD1, float3 view : TEXCOORD2) : COLOR
{
    float3 n = normalize(normal);
    float3 l = normalize(lightDirection.xyz);
    float lit = tex2Dproj(shadowSampler, screen).r;
    float3 ambient = lerp(groundColor.rgb, skyColor.rgb, n.y * 0.5 + 0.5);
    float3 color = lightColor.rgb * saturate(dot(n, l)) * lit + ambient;

    float distance = length(view);
    float cosTheta = dot(normalize(view), l);
    float miePhase = (1 - g * g) / pow(1 + g * g - 2 * g * cosTheta, 1.5);
    float3 fogColor = (rayleighCoeff.rgb + mieCoeff.rgb * miePhase) / (rayleighCoeff.rgb + mieCoeff.rgb) * lightColor.rgb;
    float extinction = exp(-(rayleigh + mie) * distance);
    float fog = exp(-fogDensity * distance);
    return float4(lerp(fogColor, color * extinction, fog), 1);
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
