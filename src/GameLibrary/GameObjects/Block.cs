using Microsoft.Xna.Framework;
using NetworkingLibrary;

namespace GameLibrary.GameObjects
{
    /// <summary>What the build menu places: one cell of the 11-unit build grid, in plain colour.</summary>
    public class Block : GameObject
    {
        public const int SIZE = 11;

        protected override Point Size => new Point(SIZE, SIZE);
        protected override Color TextureColor => Color.SaddleBrown;

        public Block(Vector2 position) : base(position, true) { }

        public Block(int globalID, int goDataType, Packet packet) : base(globalID, goDataType, packet) { }
    }
}
