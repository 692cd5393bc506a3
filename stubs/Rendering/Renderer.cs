// Stands in for the game's GPU renderer (deferred shading, shadows, reflections, post-processing): the 3D passes are
// accepted and discarded; the screen is cleared to the fog colour and the pushed 2D sprites and texts are drawn.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class Renderer
    {
        private GraphicsDeviceManager m_graphics;
        private Viewport m_viewport;
        private AssetDB m_assets;
        private SpriteBatch m_batch;
        private BufferFactory m_buffers;
        private List<object> m_sprites = new List<object>();

        /// <summary>An off-screen target (sky mask, GBuffer, reflection) is set: its sprites are not shown.</summary>
        private bool m_offScreen;

        public Renderer(GraphicsDeviceManager graphics, Viewport viewport, BufferFactory buffers, AssetDB assets)
        {
            m_graphics = graphics;
            m_viewport = viewport;
            m_assets = assets;
            m_buffers = buffers;
            m_batch = new SpriteBatch(graphics.GraphicsDevice);
        }

        public Viewport StandardViewport
        {
            get { return m_viewport; }
        }

        public Vector3 FogColor { get; set; }

        public Vector4 AmbientLight { get; set; }

        public float FogDistance { get; set; }

        public bool EnablePostTransform { get; set; }

        public void Push(Light light, bool enabled)
        {
        }

        public void Push(PropEntity prop, Camera camera)
        {
        }

        public void Push(List<PropEntity> props, Camera camera)
        {
        }

        public void Push(MeshEntity mesh, Camera camera)
        {
        }

        public void Push(List<MeshEntity> meshes, Camera camera)
        {
        }

        public void PushNoCull(PropEntity prop, bool alpha)
        {
        }

        public void Push(ScreenSprite sprite)
        {
            if (!sprite.Cull && !m_offScreen)
            {
                m_sprites.Add(sprite);
            }
        }

        public void Push(List<ScreenSprite> sprites)
        {
            for (int i = 0; i < sprites.Count; i++)
            {
                Push(sprites[i]);
            }
        }

        public void Push(ScreenText text)
        {
            if (!text.Cull && !m_offScreen)
            {
                m_sprites.Add(text);
            }
        }

        public void Push(List<ScreenText> texts)
        {
            for (int i = 0; i < texts.Count; i++)
            {
                Push(texts[i]);
            }
        }

        public void FlushMeshAll(float frameTime, Camera camera, int bucket, bool alpha)
        {
        }

        public void FlushMeshesGBuffer(Camera camera)
        {
        }

        public void FlushMeshSetup(Camera camera, bool postProcess)
        {
        }

        public void FlushMeshLightShaderComplete()
        {
        }

        public void SetMaskSkyTarget()
        {
            m_offScreen = true;
        }

        public void SetGBufferTarget()
        {
            m_offScreen = true;
        }

        public void SetGBufferPreAlphaTarget()
        {
            m_offScreen = true;
        }

        public void SetReflectionRenderTarget()
        {
            m_offScreen = true;
        }

        /// <summary>The main pass: it goes to the back buffer, cleared to the fog colour.</summary>
        public void SetPostProcessTarget()
        {
            m_offScreen = false;
            m_graphics.GraphicsDevice.Clear(new Color(FogColor));
        }

        public void EndRenderTarget()
        {
            m_offScreen = false;
        }

        /// <summary>Ignored: every call clears an off-screen target (see SetPostProcessTarget).</summary>
        public void ClearScreen(Color color)
        {
        }

        public void SetReflectionMatrix(Vector3 point, Vector3 normal)
        {
        }

        public void ReflectProcess()
        {
        }

        public void DrawGBufferPreAlpha()
        {
        }

        public void PostProcessBloom()
        {
        }

        public void PostProcess()
        {
        }

        public void DepthOfField(bool enabled, float near, float far)
        {
        }

        /// <summary>Draws the queued sprites and texts as one layer in the standard viewport.</summary>
        public void FlushSprites()
        {
            m_graphics.GraphicsDevice.Viewport = m_viewport;
            Flush();
        }

        public void FlushSpritesUseCurrentViewport()
        {
            Flush();
            m_graphics.GraphicsDevice.Viewport = m_viewport;
        }

        /// <summary>End of a frame (or pass): leftover sprites are drawn unless a target is set, which is reset.</summary>
        public void FlushBuffers()
        {
            if (!m_offScreen)
            {
                FlushSprites();
            }
            m_sprites.Clear();
            m_offScreen = false;
            m_buffers.ServeOtherThreads(100);
        }

        private void Flush()
        {
            if (m_sprites.Count == 0)
            {
                return;
            }
            Viewport viewport = m_graphics.GraphicsDevice.Viewport;
            Vector2 size = new Vector2(viewport.Width, viewport.Height);
            m_batch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied, SamplerState.AnisotropicClamp,
                DepthStencilState.None, RasterizerState.CullNone);
            for (int i = 0; i < m_sprites.Count; i++)
            {
                ScreenSprite sprite = m_sprites[i] as ScreenSprite;
                if (sprite != null)
                {
                    DrawSprite(sprite, size);
                }
                else
                {
                    DrawText((ScreenText)m_sprites[i], size);
                }
            }
            m_batch.End();
            m_sprites.Clear();
        }

        private void DrawSprite(ScreenSprite sprite, Vector2 viewportSize)
        {
            Texture2D tex = m_assets.Get(sprite.Texture);
            if (tex == null)
            {
                return;
            }
            Vector2 scale = sprite.WorldScale * viewportSize / new Vector2(tex.Width, tex.Height);
            m_batch.Draw(tex, sprite.WorldStart * viewportSize, null, sprite.Tint, sprite.WorldRotation, Vector2.Zero,
                scale, sprite.Effect, sprite.Depth);
        }

        /// <summary>
        /// As LoadScreen.DrawText, with the font of the group nearest to the line height. TextSize is kept in lines
        /// (measured size over the font's line spacing), so it holds whichever font of the group is picked.
        /// </summary>
        private void DrawText(ScreenText st, Vector2 viewportSize)
        {
            if (st.Text.Length == 0)
            {
                return;
            }
            Vector2 box = st.WorldScale * viewportSize;
            if (st.RecalculateSize)
            {
                SpriteFont measureFont = GetFont(st.Font.Pick(box.Y));
                if (measureFont == null)
                {
                    return;
                }
                st.TextSize = measureFont.MeasureString(st.Text) / measureFont.LineSpacing;
            }
            Vector2 lines = st.TextSize;
            SpriteFont font = GetFont(st.Font.Pick(box.Y / Math.Max(lines.Y, 1f)));
            if (font == null || lines.X <= 0f || lines.Y <= 0f)
            {
                return;
            }
            Vector2 size = lines * font.LineSpacing;

            Vector2 scaling = box / size;
            if (st.Proportional && scaling.X > scaling.Y)
            {
                scaling.X = scaling.Y;
            }

            Vector2 origin = new Vector2();
            if (st.Center)
            {
                origin = size * 0.5f;
            }
            else if (st.Right)
            {
                origin.X = size.X;
            }

            Vector2 pos = st.WorldPosition * viewportSize;
            float rotation = st.Parent != null ? st.Parent.WorldRotation + st.Rotation : st.Rotation;
            if (st.Shadow)
            {
                Color shadow = st.ShadowColor;
                shadow.A = st.Tint.A;
                m_batch.DrawString(font, st.Text, pos + Vector2.One, shadow, rotation, origin, scaling, st.Effect, st.Depth + 0.0002f);
            }
            m_batch.DrawString(font, st.Text, pos, st.Tint, rotation, origin, scaling, st.Effect, st.Depth);
        }

        private SpriteFont GetFont(Handle<SpriteFont> handle)
        {
            SpriteFont font = m_assets.Get(handle);
            if (font != null && font.DefaultCharacter == null)
            {
                font.DefaultCharacter = '?';
            }
            return font;
        }
    }
}
