using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameLibrary.Menus
{
    /// <summary>A HUD menu: the game hands it time, keys and clicks, and draws it over the world.</summary>
    public abstract class Menu
    {
        /// <summary>Creates the HUD menus into the game's list; they draw generated textures and get the window in Draw.</summary>
        public static void ClientInit(List<Menu> menus, ContentManager content, GameWindow window)
        {
            menus.Add(new BuildMenu());
        }

        public abstract void Update(GameTime gameTime);
        public abstract void Draw(int scale, SpriteBatch spriteBatch, Vector2 camera, GameWindow window);
        public abstract void HandleKey(Keys key, KeyState state);
        public abstract void LeftClick();
        public abstract void RightClick();
    }
}
