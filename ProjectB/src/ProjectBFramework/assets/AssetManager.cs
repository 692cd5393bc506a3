/*
 * Reads an asset list through ContentManager and routes each entry, in list order, to the
 * registered AssetType whose name matches the entry's type name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    /// <summary>
    /// Loads asset lists (AssetData[]) and hands each entry to the AssetType of that name.
    /// </summary>
    public class AssetManager
    {
        private ContentManager m_content;
        private Dictionary<string, AssetType> m_types = new Dictionary<string, AssetType>();

        public AssetManager(ContentManager content)
        {
            m_content = content;
        }

        public void AddAssetTypes(IEnumerable<AssetType> types)
        {
            foreach (AssetType type in types)
            {
                // Types are keyed by name, so a later type reporting the same name replaces the
                // earlier one.
                m_types[type.GetAssetTypeName()] = type;
            }
        }

        public void Load(string list)
        {
            AssetData[] assets = m_content.Load<AssetData[]>(list);
            for (int i = 0; i < assets.Length; ++i)
            {
                AssetType type;
                if (m_types.TryGetValue(assets[i].AssetType, out type))
                {
                    type.AssetLoad(assets[i].AssetName);
                }
                else
                {
                    // An unknown type is logged and skipped, and the rest of the list still loads.
                    Console.WriteLine("AssetManager: unknown asset type '" + assets[i].AssetType + "' for " + assets[i].AssetName);
                }
            }
        }
    }
}
