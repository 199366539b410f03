// Depth seen from the light, written by the hardware into the depth-stencil shadow map; no colour.
float4x4 lightViewProjection : LightViewProjection;

float4 VS(float4 pos : POSITION) : POSITION
{
    return mul(pos, lightViewProjection);
}

float4 PS() : COLOR
{
    return 0;
}

technique hardware
{
    pass p0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS();
    }
}
