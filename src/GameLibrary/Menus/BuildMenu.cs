using System;
using GameLibrary.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameLibrary.Menus
{
    /// <summary>
    /// B opens and closes it; while open, a blinking outline shows where a block would go and a left click places
    /// one at the snapped cursor. A right click closes it.
    /// </summary>
    public class BuildMenu : Menu
    {
        public const Keys TOGGLE_KEY = Keys.B;

        /// <summary>Where the 11-unit build grid starts: half a tile, so blocks cover ground tiles exactly.</summary>
        public static Vector2 PlaceOffset { get; set; } = new Vector2(Sector.TILE_SIZE / 2f);

        /// <summary>The cursor in the world, snapped to the build grid (the game computes it).</summary>
        public static Vector2 RoundedCursorPosition { get; set; }

        /// <summary>The cursor relative to the camera.</summary>
        public static Vector2 CursorPosition { get; set; }

        private Texture2D _outline;
        private double _time;

        public bool IsOpen { get; private set; }

        public override void Update(GameTime gameTime)
        {
            _time = IsOpen ? _time + gameTime.ElapsedGameTime.TotalSeconds : 0;
        }

        public override void HandleKey(Keys key, KeyState state)
        {
            if (key == TOGGLE_KEY && state == KeyState.Down) IsOpen = !IsOpen;
        }

        public override void LeftClick()
        {
            if (IsOpen) new Block(RoundedCursorPosition);
        }

        public override void RightClick() => IsOpen = false;

        public override void Draw(int scale, SpriteBatch spriteBatch, Vector2 camera, GameWindow window)
        {
            if (!IsOpen) return;
            if (_outline == null)
            {
                _outline = new Texture2D(spriteBatch.GraphicsDevice, Block.SIZE, Block.SIZE);
                var pixels = new Color[Block.SIZE * Block.SIZE];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = i % Block.SIZE == 0 || i % Block.SIZE == Block.SIZE - 1 || i < Block.SIZE || i >= pixels.Length - Block.SIZE ? Color.Black : Color.Transparent;
                _outline.SetData(pixels);
            }
            var screenMiddle = new Vector2(window.ClientBounds.Width / 2, window.ClientBounds.Height / 2);
            Vector2 screen = new Vector2(RoundedCursorPosition.X - camera.X, camera.Y - RoundedCursorPosition.Y) * scale + screenMiddle;
            float alpha = 0.6f + 0.4f * (float)Math.Sin(_time * 6);
            spriteBatch.Draw(_outline, screen, null, Color.White * alpha, 0, new Vector2(Block.SIZE / 2f), scale, SpriteEffects.None, 0.9f);
        }
    }
}
