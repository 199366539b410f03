// The sky's colour from Rayleigh and Mie scattering of the sunlight along the view ray.
float4x4 worldViewProjection : WorldViewProjection;
float4x4 viewInverse : ViewInverse;
float4 lightDirection;
float lightIntensity;
float4 rayleighCoeff;
float4 mieCoeff;
float g;

struct VS_OUT
{
    float4 pos : POSITION;
    float3 view : TEXCOORD0;
};

VS_OUT VS(float4 pos : POSITION)
{
    VS_OUT o;
    o.pos = mul(pos, worldViewProjection);
    o.view = pos.xyz - viewInverse[3].xyz;
    return o;
}

float4 PS(float3 view : TEXCOORD0) : COLOR
{
    float distance = length(view);
    float cosTheta = dot(view / distance, normalize(lightDirection.xyz));
    float3 extinction = rayleighCoeff.rgb + mieCoeff.rgb;
    float rayleighPhase = 0.0597 * (1 + cosTheta * cosTheta);
    float miePhase = 0.0796 * (1 - g * g) / pow(1 + g * g - 2 * g * cosTheta, 1.5);
    float3 inscattering = (rayleighCoeff.rgb * rayleighPhase + mieCoeff.rgb * miePhase) / extinction
        * (1 - exp(-extinction * distance));
    return float4(inscattering * lightIntensity, 1);
}

technique standard
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
