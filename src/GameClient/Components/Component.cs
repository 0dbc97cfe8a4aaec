/*
 * Base class for drawable UI pieces: a subclass sets Texture and Position, and Draw renders that
 * texture at Position at its own size without tint.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameClient.Components
{
    abstract class Component
    {
        public Texture2D Texture { get; internal set; }
        public Point Position { get; internal set; }
        public virtual void Draw(SpriteBatch spriteBatch, Vector2 screenMiddle)
        {
            spriteBatch.Draw(Texture, new Rectangle(Position, new Point(Texture.Width, Texture.Height)), Color.White);
        }
    }
}
