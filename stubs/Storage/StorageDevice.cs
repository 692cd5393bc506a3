// Stands in for XNA 4.0's Microsoft.Xna.Framework.Storage assembly (absent from MonoGame): the storage
// device is a folder on this machine, $PROJECTB_SAVE_DIR or else <LocalApplicationData>/ProjectB.
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private readonly PlayerIndex m_player;

        private StorageDevice(PlayerIndex player)
        {
            m_player = player;
        }

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PROJECTB_SAVE_DIR");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectB");
                }
                return root;
            }
        }

        /// <summary>Picks the device without asking, completing on a pool thread.</summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            StandInAsyncResult result = new StandInAsyncResult(callback, state);
            ThreadPool.QueueUserWorkItem(_ => result.Complete(new StorageDevice(player), false));
            return result;
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((StandInAsyncResult)result).Wait();
        }

        /// <summary>
        /// True whenever the save folder exists or can be created, and reading it creates that
        /// folder; in XNA it tells whether the chosen device is still attached.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    Directory.CreateDirectory(Root);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Opens &lt;root&gt;/&lt;displayName&gt;/Player&lt;n&gt;.</summary>
        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            StandInAsyncResult result = new StandInAsyncResult(callback, state);
            result.Complete(Path.Combine(Root, displayName, "Player" + ((int)m_player + 1)), true);
            return result;
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            string folder = (string)((StandInAsyncResult)result).Wait();
            Directory.CreateDirectory(folder);
            return new StorageContainer(folder);
        }
    }
}
