// Stand-in for the plug-in framework's tile store of an image pyramid: keeps tile images as files in its folder
// (named by a path template of level, column and row) and the most recent ones in memory up to a byte budget.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Maps.Plugins.Interfaces
{
    public class PerseusTileImageProvider : IDisposable
    {
        private readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        private readonly LinkedList<string> recent = new LinkedList<string>();
        private long cachedBytes;

        public PerseusTileImageProvider(string folder, Size tileSize, string tilePathTemplate, long cacheSizeBytes, bool readOnly)
        {
            Folder = folder;
            TileSize = tileSize;
            TilePathTemplate = tilePathTemplate;
            CacheSizeBytes = cacheSizeBytes;
            ReadOnly = readOnly;
        }

        public string Folder { get; }

        public Size TileSize { get; }

        public string TilePathTemplate { get; }

        public long CacheSizeBytes { get; }

        public bool ReadOnly { get; }

        /// <summary>Full path of a tile file; the template takes {0} level, {1} column, {2} row.</summary>
        public string GetTilePath(int level, int column, int row)
        {
            return Path.Combine(Folder, string.Format(TilePathTemplate, level, column, row));
        }

        /// <summary>A copy of the tile image, or null when the tile was never written.</summary>
        public Bitmap GetTile(int level, int column, int row)
        {
            string path = GetTilePath(level, column, row);
            lock (cache)
            {
                if (cache.TryGetValue(path, out Bitmap cached))
                {
                    Touch(path);
                    return new Bitmap(cached);
                }
            }
            if (!File.Exists(path))
            {
                return null;
            }
            Bitmap tile;
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            {
                tile = new Bitmap(stream);
            }
            Remember(path, new Bitmap(tile));
            return tile;
        }

        public void SetTile(int level, int column, int row, Bitmap tile)
        {
            if (ReadOnly)
            {
                throw new InvalidOperationException("The tile store is read-only.");
            }
            string path = GetTilePath(level, column, row);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            tile.Save(path, ImageFormat.Png);
            Remember(path, new Bitmap(tile));
        }

        private void Remember(string path, Bitmap tile)
        {
            lock (cache)
            {
                if (cache.TryGetValue(path, out Bitmap old))
                {
                    Forget(path, old);
                }
                cache[path] = tile;
                recent.AddFirst(path);
                cachedBytes += SizeOf(tile);
                while (cachedBytes > CacheSizeBytes && recent.Count > 1)
                {
                    string oldest = recent.Last.Value;
                    Forget(oldest, cache[oldest]);
                }
            }
        }

        private void Touch(string path)
        {
            recent.Remove(path);
            recent.AddFirst(path);
        }

        private void Forget(string path, Bitmap tile)
        {
            cache.Remove(path);
            recent.Remove(path);
            cachedBytes -= SizeOf(tile);
            tile.Dispose();
        }

        private static long SizeOf(Bitmap tile) => (long)tile.Width * tile.Height * Image.GetPixelFormatSize(tile.PixelFormat) / 8;

        public void Dispose()
        {
            lock (cache)
            {
                foreach (Bitmap tile in cache.Values)
                {
                    tile.Dispose();
                }
                cache.Clear();
                recent.Clear();
                cachedBytes = 0;
            }
        }
    }
}
