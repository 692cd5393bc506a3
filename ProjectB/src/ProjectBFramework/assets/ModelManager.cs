/*
 * Stands in for model loading by storing, per model name, only a bounding sphere centred on the
 * origin. The radius comes from a fixed table, or is 1 for names not in it. Entries live in a
 * concurrent map keyed by each name's Handle ID, and the ContentManager is stored but not used by
 * these methods. GetBound gives a unit sphere for handles that were never loaded, and IsLoaded
 * tells that case apart from a loaded radius-1 model.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Models by name. The model art is missing, so each name gives a blank placeholder: its bounding sphere.
    /// </summary>
    public class ModelManager : AssetType
    {
        /// <summary>Bound radius per model name (Z-up, centred on the origin); others get 1.</summary>
        private static readonly Dictionary<string, float> Radii = new Dictionary<string, float>
        {
            { "mdl_boat_catamaran", 4f },
            { "mdl_boat_frigate", 6f },
            { "mdl_boat_galleon", 8f },
            { "mdl_cap", 0.5f },
            { "mdl_cannon", 0.5f },
            { "mdl_flap", 0.5f },
            { "mdl_dock_large", 10f },
            { "mdl_dock", 7f },
            { "mdl_building_hall", 8f },
            { "mdl_building_market", 5f },
            { "mdl_building_inn", 4f },
            { "mdl_building_house", 3f },
            { "mdl_building_bunker", 2f },
            { "mdl_barrel", 0.5f },
            { "mdl_bird", 0.3f },
            { "mdl_tree", 4f },
        };

        private ContentManager m_content;
        private ConcurrentDictionary<uint, BoundingSphere> m_bounds = new ConcurrentDictionary<uint, BoundingSphere>();

        public ModelManager(ContentManager content)
        {
            m_content = content;
        }

        public bool IsLoaded(Handle<Model> handle)
        {
            return m_bounds.ContainsKey(handle.ID);
        }

        /// <summary>The model's local bounding sphere (a unit sphere for unknown models).</summary>
        public BoundingSphere GetBound(Handle<Model> handle)
        {
            BoundingSphere bound;
            // An unloaded handle gets a fresh unit sphere, identical to the sphere of a loaded
            // name missing from Radii.
            return m_bounds.TryGetValue(handle.ID, out bound) ? bound : new BoundingSphere(Vector3.Zero, 1f);
        }

        public void AssetLoad(string name)
        {
            float radius;
            // Table keys match exactly and are case-sensitive, even though the Handle ID ignores
            // case. So "MDL_TREE" stores radius 1 under the same ID that "mdl_tree" fills with 4.
            if (!Radii.TryGetValue(name, out radius))
            {
                radius = 1f;
            }
            m_bounds[new Handle<Model>(name).ID] = new BoundingSphere(Vector3.Zero, radius);
        }

        public void AssetReload(string name)
        {
            // Reloading just recomputes the sphere and overwrites the entry; nothing is dropped
            // first.
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            BoundingSphere bound;
            m_bounds.TryRemove(new Handle<Model>(name).ID, out bound);
        }

        public void AssetUnload()
        {
            m_bounds.Clear();
        }

        public string GetAssetTypeName()
        {
            return "model";
        }
    }
}
