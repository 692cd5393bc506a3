namespace ProjectB
{
    /// <summary>
    /// A kind of asset that AssetManager loads by name from an asset list.
    /// </summary>
    public interface AssetType
    {
        void AssetLoad(string name);

        void AssetReload(string name);

        void AssetUnload(string name);

        /// <summary>
        /// Unloads every asset of this type.
        /// </summary>
        void AssetUnload();

        /// <summary>Lower-case type name matched against AssetData.AssetType.</summary>
        string GetAssetTypeName();
    }
}
