// Stands in for the renderer's GPU effect (.fx files cannot be compiled here): keeps the values set on it.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Shader parameters by name.
    /// </summary>
    public class Shader
    {
        private Dictionary<uint, object> m_values = new Dictionary<uint, object>();
        private Vector4 m_lightSet1;

        public Vector4 LightSet1
        {
            set { m_lightSet1 = value; }
        }

        public void SetValue(Handle<string> name, float value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Vector2 value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Vector3 value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Vector4 value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Matrix value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Vector3[] value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Vector4[] value)
        {
            Keep(name, value);
        }

        public void SetValue(Handle<string> name, Texture value)
        {
            Keep(name, value);
        }

        private void Keep(Handle<string> name, object value)
        {
            lock (m_values)
            {
                m_values[name.ID] = value;
            }
        }
    }
}
