using GameLibrary.GameObjects;
using Microsoft.Xna.Framework;

namespace GameLibrary
{
    /// <summary>A player as the server knows it: its id, where it spawns, and its character.</summary>
    public class Player
    {
        public int ID { get; }

        public Vector2 SpawnPosition { get; }

        public Character Character { get; set; }

        public Player(int id, Vector2 spawnPosition)
        {
            ID = id;
            SpawnPosition = spawnPosition;
        }
    }
}
