using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Makes the dynamic index buffers and single-stream vertex buffers that meshes use.
    /// </summary>
    public class BufferFactory
    {
        /// <summary>
        /// Each declaration holds one element at offset 0 with usage index 0, so every buffer
        /// carries a single stream. A mesh binds several of them together.
        /// </summary>
        private static readonly VertexDeclaration PositionDecl = Declaration(VertexElementFormat.Vector3, VertexElementUsage.Position);
        private static readonly VertexDeclaration NormalDecl = Declaration(VertexElementFormat.Vector3, VertexElementUsage.Normal);
        private static readonly VertexDeclaration ColorDecl = Declaration(VertexElementFormat.Color, VertexElementUsage.Color);
        private static readonly VertexDeclaration TexCoordDecl = Declaration(VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate);
        private static readonly VertexDeclaration TangentDecl = Declaration(VertexElementFormat.Vector3, VertexElementUsage.Tangent);

        // MonoGame runs the graphics calls of other threads (the world's buffers are made on a pool thread) only
        // once a frame, between frames, and keeps them in its internal queue.
        private static readonly Type GraphicsThreading = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading");
        /// <summary>
        /// These are private members found by reflection. If the type, method or field is not
        /// found, the static initializer throws and BufferFactory can't be used at all.
        /// </summary>
        private static readonly MethodInfo RunQueued = GraphicsThreading.GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly List<Action> Queued = (List<Action>)GraphicsThreading.GetField("_queuedActions", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private GraphicsDeviceManager m_graphics;

        public BufferFactory(GraphicsDeviceManager graphics)
        {
            m_graphics = graphics;
        }

        /// <summary>16-bit indices.</summary>
        public IndexBuffer CreateIndexBuffer(int count)
        {
            // 16-bit indices limit a mesh to 65536 addressable vertices (index 0 to 65535).
            return new DynamicIndexBuffer(m_graphics.GraphicsDevice, IndexElementSize.SixteenBits, count, BufferUsage.WriteOnly);
        }

        public VertexBuffer CreatePositionBuffer(int count)
        {
            return Create(PositionDecl, count);
        }

        public VertexBuffer CreateNormalBuffer(int count)
        {
            return Create(NormalDecl, count);
        }

        public VertexBuffer CreateColorBuffer(int count)
        {
            return Create(ColorDecl, count);
        }

        public VertexBuffer CreateTexCoordBuffer(int count)
        {
            return Create(TexCoordDecl, count);
        }

        public VertexBuffer CreateTangentBuffer(int count)
        {
            return Create(TangentDecl, count);
        }

        /// <summary>
        /// Called on the drawing thread: runs the graphics calls that other threads wait on, while they keep
        /// coming, for at most the given time, so a loader making thousands of buffers doesn't wait a frame for each.
        /// </summary>
        public void ServeOtherThreads(int maxMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long lastServed = 0;
            // Stops at maxMilliseconds, or once 2 ms pass with nothing queued. With 10 ms and a
            // queue that empties at 3 ms, it returns at about 5 ms. If nothing is ever queued, it
            // returns after about 2 ms.
            while (watch.ElapsedMilliseconds < maxMilliseconds && watch.ElapsedMilliseconds - lastServed < 2)
            {
                int count;
                // The lock covers only the count read, not the running of the queued actions.
                lock (Queued)
                {
                    count = Queued.Count;
                }
                if (count > 0)
                {
                    RunQueued.Invoke(null, null);
                    lastServed = watch.ElapsedMilliseconds;
                }
                else
                {
                    // Gives the waiting thread a chance to queue its next call before the 2 ms
                    // idle limit runs out.
                    Thread.Yield();
                }
            }
        }

        private VertexBuffer Create(VertexDeclaration declaration, int count)
        {
            // Dynamic so Mesh.Commit can call SetData on the buffer again after it is made.
            return new DynamicVertexBuffer(m_graphics.GraphicsDevice, declaration, count, BufferUsage.WriteOnly);
        }

        private static VertexDeclaration Declaration(VertexElementFormat format, VertexElementUsage usage)
        {
            return new VertexDeclaration(new VertexElement(0, format, usage, 0));
        }
    }
}
