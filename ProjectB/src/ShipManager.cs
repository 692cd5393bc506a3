/*
 * Names this asset type "ship" for the asset system; the load, reload and unload hooks do nothing.
 */
namespace ProjectB
{
	public class ShipManager : AssetType
	{
		public void AssetLoad(string name)
		{
		}
		
		public void AssetReload(string name)
		{
		}
		
		public void AssetUnload(string name)
		{
		}
		
		public void AssetUnload()
		{
		}
		
		public string GetAssetTypeName()
		{
			return "ship";
		}
	}
}
