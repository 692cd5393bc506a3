// Stands in for XNA 4.0's Microsoft.Xna.Framework.Storage assembly (absent from MonoGame): a container is
// one folder of the storage device on this machine.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageContainer : IDisposable
    {
        private readonly string m_folder;

        internal StorageContainer(string folder)
        {
            m_folder = folder;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_folder, file));
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(m_folder, file));
        }

        public Stream CreateFile(string file)
        {
            return File.Create(Path.Combine(m_folder, file));
        }

        public Stream OpenFile(string file, FileMode fileMode)
        {
            return File.Open(Path.Combine(m_folder, file), fileMode);
        }

        /// <summary>Nothing is held open between calls.</summary>
        public void Dispose()
        {
        }
    }
}
