using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NetworkingLibrary;

namespace GameLibrary
{
    /// <summary>A square of TILES x TILES ground tiles whose terrain comes from the server.</summary>
    public class Sector
    {
        public const int TILES = 16;
        /// <summary>World units per tile, the build grid's cell.</summary>
        public const int TILE_SIZE = 11;
        public const int WORLD_SIZE = TILES * TILE_SIZE;

        /// <summary>Sector coordinates: the sector covers Position * WORLD_SIZE up to the next sector.</summary>
        public Point Position { get; }

        /// <summary>Tile kinds, row by row from the bottom (lowest Y); null until received.</summary>
        public byte[] Terrain { get; internal set; }

        public bool NeedsRender { get; internal set; }

        public Texture2D Texture { get; internal set; }

        public Sector(Point position) { Position = position; }
    }

    /// <summary>
    /// The client's ground: asks the server for the sectors around the player, keeps what arrives, renders it on the
    /// main thread and draws it under the game objects.
    /// </summary>
    public static class SectorGrid
    {
        private static readonly Color[] _tileColors = { Color.ForestGreen, Color.SandyBrown, Color.Gray, Color.SteelBlue };
        private static readonly Dictionary<Point, Sector> _sectors = new Dictionary<Point, Sector>();
        private static readonly HashSet<Point> _requested = new HashSet<Point>();
        private static GraphicsDevice _graphicsDevice;

        /// <summary>The sector the player is in; RequestSector counts from it.</summary>
        public static Point ClientSectorOrigin { get; private set; }

        /// <summary>Starts with no sectors; the ground is drawn from generated textures, so content is not needed.</summary>
        public static void ClientInit(ContentManager content)
        {
            lock (_sectors)
            {
                _sectors.Clear();
                _requested.Clear();
            }
            ClientSectorOrigin = Point.Zero;
        }

        public static Point SectorAt(Vector2 position) =>
            new Point((int)Math.Floor(position.X / Sector.WORLD_SIZE), (int)Math.Floor(position.Y / Sector.WORLD_SIZE));

        public static Sector GetSector(Point position)
        {
            lock (_sectors)
            {
                if (!_sectors.TryGetValue(position, out Sector sector))
                    _sectors[position] = sector = new Sector(position);
                return sector;
            }
        }

        /// <summary>Asks the server once for the sector at ClientSectorOrigin + (x, y).</summary>
        public static void RequestSector(int x, int y)
        {
            Point position = ClientSectorOrigin + new Point(x, y);
            lock (_sectors)
                if (!_requested.Add(position)) return;
            Net.SendMethodData(Net.MethodDataType.SectorRequest, position.X, position.Y);
        }

        /// <summary>
        /// The server's [x][y][tile count][tiles]; called on the network thread, so it only stores the terrain and
        /// leaves the rendering to ClientUpdate.
        /// </summary>
        public static void ClientReceive(Packet packet, SpriteBatch spriteBatch)
        {
            Point position = new Point(packet.GetInt(), packet.GetInt());
            byte[] terrain = new byte[packet.GetInt()];
            for (int i = 0; i < terrain.Length; i++) terrain[i] = packet.GetByte();
            Sector sector = GetSector(position);
            lock (_sectors)
            {
                _graphicsDevice ??= spriteBatch?.GraphicsDevice;
                _requested.Add(position);
                sector.Terrain = terrain;
                sector.NeedsRender = true;
            }
        }

        public static void ClientUpdate(GameTime gameTime, Player player, GameObjectList gameObjectList)
        {
            if (player?.Character == null) return;
            ClientSectorOrigin = SectorAt(player.Character.Position);
            for (int x = -3; x <= 3; x++)
                for (int y = -3; y <= 3; y++)
                    RequestSector(x, y);

            foreach (GameObject gameObject in gameObjectList.GameObjects.ToArray())
                if (gameObject != null) gameObject.CurrentSector = GetSector(SectorAt(gameObject.Position));

            Sector[] toRender;
            lock (_sectors) toRender = _sectors.Values.Where(s => s.NeedsRender).ToArray();
            foreach (Sector sector in toRender)
            {
                if (_graphicsDevice == null) break;
                var texture = new Texture2D(_graphicsDevice, Sector.TILES, Sector.TILES);
                var pixels = new Color[Sector.TILES * Sector.TILES];
                for (int row = 0; row < Sector.TILES; row++)
                    for (int column = 0; column < Sector.TILES; column++)
                        pixels[row * Sector.TILES + column] = _tileColors[sector.Terrain[(Sector.TILES - 1 - row) * Sector.TILES + column] % _tileColors.Length];
                texture.SetData(pixels);
                sector.Texture?.Dispose();
                sector.Texture = texture;
                sector.NeedsRender = false;
            }
        }

        /// <summary>Draws the rendered sectors that the window shows, under everything else.</summary>
        public static void Draw(SpriteBatch spriteBatch, Vector2 camera, int scale, Vector2 screenMiddle, Point windowSize)
        {
            Sector[] sectors;
            lock (_sectors) sectors = _sectors.Values.Where(s => s.Texture != null).ToArray();
            var window = new Rectangle(Point.Zero, windowSize);
            foreach (Sector sector in sectors)
            {
                Vector2 topLeft = new Vector2(sector.Position.X * Sector.WORLD_SIZE - camera.X, camera.Y - (sector.Position.Y + 1) * Sector.WORLD_SIZE) * scale + screenMiddle;
                var area = new Rectangle(topLeft.ToPoint(), new Point(Sector.WORLD_SIZE * scale));
                if (area.Intersects(window))
                    spriteBatch.Draw(sector.Texture, area, null, Color.White, 0, Vector2.Zero, SpriteEffects.None, 0f);
            }
        }
    }
}
