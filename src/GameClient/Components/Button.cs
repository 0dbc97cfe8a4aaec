/*
 * Builds a bordered, solid-colour button whose texture is generated once in the constructor. Every
 * pixel is filled with the given colour, a one-pixel black border is painted over the edges, and
 * the result is uploaded to the texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameClient.Components
{
    class Button : Component
    {
        public Button(Point position, Point size, GraphicsDevice device,Color color)
        {
            Position = position;
            Texture = GenerateTexture(device, size,color);
        }
        private Texture2D GenerateTexture(GraphicsDevice device, Point size, Color color)
        {
            Texture2D texture = new Texture2D(device, size.X, size.Y);
            Color[] color_data = new Color[size.X * size.Y];
            for (int pixel = 0; pixel < color_data.Length; ++pixel)
            {
                color_data[pixel] = color;
            }
            // Pixels are stored row by row from the top, so the first size.X entries are the top
            // edge and the last size.X are the bottom edge; for a 4x3 button that is indices 0-3
            // and 8-11.
            for (int i = 0; i < size.X; i++)
            {
                color_data[i] = Color.Black;
                color_data[color_data.Length-size.X + i] = Color.Black;
            }
            // Row j starts at size.X*j (left edge) and ends at size.X*(j+1)-1 (right edge); for
            // 4x3 that gives 0,4,8 and 3,7,11.
            for (int j = 0; j < size.Y; j++)
            {
                color_data[size.X * j] = Color.Black;
                color_data[size.X * (j+1)-1] = Color.Black;
            }
            texture.SetData(0, new Rectangle(0, 0, size.X, size.Y), color_data, 0, color_data.Length);
            return texture;
        }
    }
}
