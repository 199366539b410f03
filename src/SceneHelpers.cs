using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace Echtzeitgrafik
{
    public partial class Scene
    {
        public Scene(Device device, int width, int height)
        {
            this.device = device;
            this.width = width;
            this.height = height;
        }

        //place the sun and set the atmosphere for the given hour (12 = noon, a day wraps every 24)
        private void setDayTime(float hour)
        {
            //the sun turns once a day round the scene: highest at noon, on the horizon at 6 and 18
            float angle = hour / 24.0f * 2.0f * (float)Math.PI;
            lightDirection = Vector3.Normalize(new Vector3((float)Math.Sin(angle), -(float)Math.Cos(angle), -0.3f));

            //the light looks from the sun's side at the bounding sphere and frames it exactly
            Vector3 lightPos = new Vector3(objectCenter.X + lightDirection.X * 2.0f * objectRadius,
                objectCenter.Y + lightDirection.Y * 2.0f * objectRadius,
                objectCenter.Z + lightDirection.Z * 2.0f * objectRadius);
            lightMatrix = Matrix.LookAtRH(lightPos, objectCenter, new Vector3(0.0f, 1.0f, 0.0f))
                * Matrix.PerspectiveFovRH((float)Math.PI / 3.0f, 1.0f, objectRadius, 3.0f * objectRadius);

            //atmosphere: blue rayleigh scattering, orange mie scattering scattered mostly forward
            rayleigh = 0.002f;
            mie = 0.001f;
            g = 0.8f;
            rayleighColor = new Vector4(0.3f, 0.5f, 1.0f, 1.0f);
            mieColor = new Vector4(1.0f, 0.6f, 0.3f, 1.0f);
            fogDensity = 0.002f;
            groundColor = new Vector4(0.4f, 0.35f, 0.3f, 1.0f) * Math.Max(0, lightDirection.Y + 0.2f);
        }

        //offsets of the 4x4 shadow-map samples for the percentage closer filtering, centred on the texel
        private Vector4[] makePCFSamples(int size)
        {
            Vector4[] samples = new Vector4[16];
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    samples[y * 4 + x] = new Vector4((x - 1.5f) / size, (y - 1.5f) / size, 0.0f, 0.0f);
                }
            }
            return samples;
        }

        //samples of one streak pass along (dirX, dirY) on the quarter textures: each pass reaches four times as far
        private void getStreakSampling(int pass, float dirX, float dirY, out Vector4[] sampleOffsets, out float[] sampleWeights)
        {
            const int samples = 4; //as declared in streak.fx
            float b = (float)Math.Pow(samples, pass - 1);

            sampleOffsets = new Vector4[samples];
            sampleWeights = new float[samples];
            for (int s = 0; s < samples; s++)
            {
                sampleOffsets[s] = new Vector4(dirX * b * s / (width / 4), dirY * b * s / (height / 4), 0.0f, 0.0f);
                sampleWeights[s] = (float)Math.Pow(streakAttenuation, b * s);
            }
        }

        //gaussian blur of the bright parts: across into tempTexture, then down into bloomTexture
        private void postProcessBloom()
        {
            Viewport viewport = new Viewport();
            viewport.Width = width / 4;
            viewport.Height = height / 4;
            viewport.MaxZ = 1.0f;

            Microsoft.DirectX.Direct3D.Texture[] sources = { highPassTexture, tempTexture };
            Microsoft.DirectX.Direct3D.Surface[] targets = { tempSurface, bloomSurface };

            EffectHandle eh = bloomEffect.GetParameter(null, "textureMatrix");
            bloomEffect.SetValue(eh, screenQuarterTextureMatrix);

            for (int pass = 0; pass < 2; pass++)
            {
                const int samples = 9; //as declared in bloom.fx
                Vector4[] sampleOffsets = new Vector4[samples];
                float[] sampleWeights = new float[samples];
                float sum = 0.0f;
                for (int i = 0; i < samples; i++)
                {
                    float d = i - samples / 2;
                    sampleOffsets[i] = new Vector4(pass == 0 ? d / (width / 4) : 0.0f, pass == 1 ? d / (height / 4) : 0.0f, 0.0f, 0.0f);
                    sampleWeights[i] = (float)Math.Exp(-d * d / 8.0f);
                    sum += sampleWeights[i];
                }
                for (int i = 0; i < samples; i++)
                {
                    sampleWeights[i] /= sum;
                }

                eh = bloomEffect.GetParameter(null, "hdrBuffer");
                bloomEffect.SetValue(eh, sources[pass]);

                eh = bloomEffect.GetParameter(null, "sampleOffsets");
                bloomEffect.SetValue(eh, sampleOffsets);

                eh = bloomEffect.GetParameter(null, "sampleWeights");
                bloomEffect.SetValue(eh, sampleWeights);

                renderToQuarterScreen.BeginScene(targets[pass], viewport);
                device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

                bloomEffect.Begin(0);
                bloomEffect.BeginPass(0);

                screenAlignedQuad.DrawSubset(0);

                bloomEffect.EndPass();
                bloomEffect.End();

                renderToQuarterScreen.EndScene(Filter.None);
            }
        }
    }
}
