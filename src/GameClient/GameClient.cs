using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameLibrary;
using System.Collections.Generic;
using System.Diagnostics;
using GameLibrary.GameObjects;
using GameLibrary.Menus;
using GameClient.Components;
using NetworkingLibrary;

namespace GameClient
{
    /// <summary>
    /// Main class that runs the main game loop and handles input
    /// </summary>
    public class GameClient : Game
    {
        /// <summary>
        /// Static, so other threads can read it without a reference to the game.
        /// </summary>
        public static bool Running = true;//When false the game window will close as well as other threads. Will be set to false on exit.

        /// <summary>
        /// Current game state of the client. Currently not dynamic.
        /// </summary>
        public static GameState GameState { get; private set; } = GameState.InGame;

        /// <summary>
        /// List of all game objects
        /// </summary>
        public static GameObjectList LocalGameObjectList { get; } = new GameObjectList(100, NetClient._bufferedGlobalIDs);

        /// <summary>
        /// In seconds. It resets whenever the mouse moves more than 5 pixels in a frame.
        /// </summary>
        double inactiveTime = 0;//The amount of time with the mouse not moving

        int oldScrollWheelValue;//Only used for update controls
        Point oldMousePos;//Only used for update controls
        bool leftButton = false, rightButton = false;//Only used for update controls
        Keys[] oldPressedKeys = new Keys[0];//Updated only in UpdateControls()

        /// <summary>
        /// The single instance, so the static Stop can call Exit.
        /// </summary>
        private static GameClient gameClient;

        private GraphicsDeviceManager _graphics;
        public static SpriteBatch _spriteBatch;
        private Vector2 _screenMiddle;

        /// <summary>
        /// The texture that is attached to the corners of objects that are selected
        /// </summary>
        public static Texture2D _selectIndicatorTexture;

        private static double _indicatorTime;
        private static bool _showIndicator;

        /// <summary>
        /// List of all hud menus
        /// </summary>
        public static List<Menu> LocalMenus { get; } = new List<Menu>();

        #region Misc game properties
        private const int CAMERA_MAX = 20;//max scale for the camera
        private const int CAMERA_MIN = 1;//min scale for the camera
        private static List<Components.Component> LocalComponents = new List<Components.Component>();//List of components

        private const float CAMERA_CHANGE_FACTOR = 1.2f; //percentage of for increasing and decreasing the scale of the camera
        private float _cameraScale = 1f;

        #endregion

        public GameClient()
        {
            gameClient = this;

            _graphics = new GraphicsDeviceManager(this);//Create the graphics device manager

            // The middle uses integer division, so an odd size rounds down; a width of 801 gives
            // 400.
            _screenMiddle = new Vector2(Window.ClientBounds.Size.X / 2, Window.ClientBounds.Size.Y / 2);//Get the position of the center of the screen
            Window.ClientSizeChanged += Window_ClientSizeChanged;//When the window is resized change the center of the screen

            Window.AllowUserResizing = true;//Allow window resizing
            Window.Title = "Tratz Pre-Alpha";//Set the window title
            Content.RootDirectory = "Content";//Set the root directory for the content files
        }

        #region Window Events

        /// <summary>
        /// Resizing moves the screen middle, which drawing and mouse mapping both measure from.
        /// </summary>
        private void Window_ClientSizeChanged(object sender, EventArgs e)
        {
            _screenMiddle = new Vector2(Window.ClientBounds.Size.X / 2, Window.ClientBounds.Size.Y / 2);//Get the new middle of the window
        }

        #endregion

        #region Program Loops

        /// <summary>
        /// Initial Setup, stuff that is extremely quick or needs to be done before loading content.
        /// </summary>
        protected override void Initialize()
        {
            InitControls();//Intize control variables

            base.Initialize();
        }

        /// <summary>
        /// Loads any content (textures, models sounds, etc.) into the Content property
        /// </summary>
        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);//Create a new sprite batch

            _selectIndicatorTexture = this.Content.Load<Texture2D>("SelectIndicator");//Load the indicator texture

            // Runs after the sprite batch and the indicator texture exist, because the network
            // client is given the GraphicsDevice and the menus are given Content.
            InitGame();//Setup multiple components of the game
        }

        /// <summary>
        /// Setup multiple components of the game like NetClient, SectorGrid, and GameObjects
        /// </summary>
        private void InitGame()
        {
            NetClient.Init(LocalPlayer, GraphicsDevice);//Start the network client
            Menu.ClientInit(LocalMenus, Content, Window);//Create the hud menus
            // This must come before any GameObject is created, because objects use the list and
            // the network callbacks passed here.
            GameObject.Init(LocalGameObjectList, NetClient.RefreshGameObject, null, null, NetClient.SendGameObjectMessage, Content);//Set up the game object class
            SectorGrid.ClientInit(Content);//Setup sector grid
        }

        protected override void UnloadContent()
        {
        }

        public static void Stop()
        {
            gameClient.Exit();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world, checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Update(GameTime gameTime)
        {
            if (GameState == GameState.InGame)//In game, not at main menus
            {
                // Input and camera tracking apply only while there is a live character.
                if(LocalPlayer != null && LocalPlayer.Character != null && LocalPlayer.Character.IsAlive)//char is alive
                {
                    // The character spawns with CanMove false. Movement is turned back on only
                    // while LifeSpan is between 3 and 4, so the delay lasts about three seconds
                    // after the spawn.
                    if (LocalPlayer.Character.LifeSpan > 3 && LocalPlayer.Character.LifeSpan < 4)//Cannot move when first spawned in
                    {
                        LocalPlayer.Character.CanMove = true;
                    }

                    // The network side gets the camera position from the character on every
                    // update.
                    Net.ClientCameraPosition = LocalPlayer.Character.Position;

                    UpdateControls(gameTime);
                }
                else if (LocalPlayer != null && NetClient._bufferedGlobalIDs.Count > 0)//Char is not alive check if player ids have been loaded, create new character
                {
                    // The seed comes from the timestamp, so each respawn gets a different random
                    // color.
                    System.Random rng = new Random((int)Stopwatch.GetTimestamp());
                    LocalPlayer.Character = new Character(new Color(rng.Next(0, 255), rng.Next(0, 255), rng.Next(0, 255)), LocalPlayer, new Vector2(0, 0), true);// Respawn the player
                    LocalPlayer.Character.CanMove = false;
                }

                UpdateGameObjects(gameTime);//Update the gameobjects
                UpdateMenus(gameTime);//Update the menus

                // The buffer is sent after objects and menus have updated, so it carries this
                // frame's changes.
                NetClient.SendBuffer();//Send the network buffer

                List<GameObject> gameObjects = LocalGameObjectList.GameObjects;
                // Dead objects are removed after the send, so their final state has already gone
                // into the buffer.
                for (int i = 0; i < gameObjects.Count; i++)//Remove all objects that are not alive from the game object list
                {
                    if (gameObjects[i] != null && gameObjects[i].IsAlive == false)
                    {
                        LocalGameObjectList.Remove(gameObjects[i]);
                    }
                }

                NetClient.Update(gameTime);//Update the client
                // The sector update runs last and uses the list after dead objects have been
                // removed.
                SectorGrid.ClientUpdate(gameTime, LocalPlayer, LocalGameObjectList);//Update the sectors around the player, render if they need to render
            }

            // MonoGame needs the base call.
            base.Update(gameTime); // Needed for mono game to work correctly
        }

        /// <summary>
        /// Update the gameobjects
        /// </summary>
        /// <param name="gameTime"></param>
        private void UpdateGameObjects(GameTime gameTime)
        {
            NetLogger.Log("UpdateStart");
            for (int i = 0; i < LocalGameObjectList.GameObjects.Count; i++)//Update all gameobjects
            {
                if (LocalGameObjectList.GameObjects[i] != null)
                {
                    if (LocalGameObjectList.GameObjects[i].IsAlive)
                    {
                        LocalGameObjectList.GameObjects[i].Update(gameTime);
                    }
                    else//Remove it if it is not alive
                    {
                        LocalGameObjectList.Remove(LocalGameObjectList.GameObjects[i]);
                    }
                }
            }
            NetLogger.Log("UpdateEnd");
        }

        /// <summary>
        /// Update the hud menus
        /// </summary>
        /// <param name="gameTime"></param>
        private void UpdateMenus(GameTime gameTime)
        {
            for (int i = 0; i < LocalMenus.Count; i++)
            {
                if (LocalMenus[i] != null)
                {
                    LocalMenus[i].Update(gameTime);//Update
                }
            }
        }


        /// <summary>
        /// Draws all elements of the game
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.White);

            // FrontToBack sorts by layer depth. The selection marks use depth 1, so they draw
            // above the other sprites.
            _spriteBatch.Begin(SpriteSortMode.FrontToBack, samplerState: SamplerState.PointClamp);//Begin sprite batch

            if(GameState == GameState.InGame)//In game, not at main menus
            {
                if (LocalPlayer != null && LocalPlayer.Character != null)
                    SectorGrid.Draw(_spriteBatch, LocalPlayer.Character.Position, (int)_cameraScale, _screenMiddle, Window.ClientBounds.Size);//Draw the sector grid

                foreach (GameObject go in LocalGameObjectList.GameObjects)//Draw all the gameobjects
                {
                    // Every object is drawn relative to the character, so nothing draws while
                    // there is no character.
                    if (go != null && go.IsAlive && LocalPlayer.Character != null)
                        go.Draw(_spriteBatch, (int)_cameraScale, _screenMiddle, LocalPlayer.Character.Position);
                }

                foreach (Menu m in LocalMenus)//Draw the menus
                {
                    if (m != null && LocalPlayer != null && LocalPlayer.Character != null)
                        m.Draw((int)_cameraScale, _spriteBatch, LocalPlayer.Character.Position, Window);
                }

                // Draws only while the target is alive and in the visible half of the blink.
                if(SelectedGameObject != null && SelectedGameObject.IsAlive && _showIndicator)//Draw the selection/targeting indicator
                {
                    _spriteBatch.Draw(_selectIndicatorTexture,
                                        new Vector2((int)Math.Round((SelectedGameObject.Position.X - LocalPlayer.Character.Position.X + SelectedGameObject.TextureCenter.X - SelectedGameObject.Texture.Width - 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f),
                                                        (int)Math.Round((-SelectedGameObject.Position.Y + LocalPlayer.Character.Position.Y - SelectedGameObject.TextureCenter.Y - 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f)) +
                                                        _screenMiddle,
                                        null,
                                        Color.Black,
                                        0,
                                        new Vector2(0.5f, 0.5f),
                                        new Vector2((int)_cameraScale),
                                        SpriteEffects.None,
                                        1);
                    // Top-right corner: the same texture rotated a quarter turn, so one image
                    // serves all four corners.
                    _spriteBatch.Draw(_selectIndicatorTexture,
                                        new Vector2((int)Math.Round((SelectedGameObject.Position.X - LocalPlayer.Character.Position.X + SelectedGameObject.TextureCenter.X + 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f),
                                                     (int)Math.Round((-SelectedGameObject.Position.Y + LocalPlayer.Character.Position.Y - SelectedGameObject.TextureCenter.Y - 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f)) +
                                                        _screenMiddle,
                                        null,
                                        Color.Black,
                                        MathHelper.Pi / 2f,
                                        new Vector2(0.5f, 0.5f),
                                        new Vector2((int)_cameraScale),
                                        SpriteEffects.None,
                                        1);
                    // Bottom-right corner: the texture is rotated half a turn, and Y moves down by
                    // the texture height.
                    _spriteBatch.Draw(_selectIndicatorTexture,
                                        new Vector2((int)Math.Round((SelectedGameObject.Position.X - LocalPlayer.Character.Position.X + SelectedGameObject.TextureCenter.X + 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f),
                                                     (int)Math.Round((-SelectedGameObject.Position.Y + LocalPlayer.Character.Position.Y - SelectedGameObject.TextureCenter.Y + SelectedGameObject.Texture.Height + 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f)) +
                                                        _screenMiddle,
                                        null,
                                        Color.Black,
                                        MathHelper.Pi,
                                        new Vector2(0.5f, 0.5f),
                                        new Vector2((int)_cameraScale),
                                        SpriteEffects.None,
                                        1);
                    // Bottom-left corner: the texture is rotated three quarters of a turn and uses
                    // the left X and bottom Y offsets.
                    _spriteBatch.Draw(_selectIndicatorTexture,
                                        new Vector2((int)Math.Round((SelectedGameObject.Position.X - LocalPlayer.Character.Position.X + SelectedGameObject.TextureCenter.X - SelectedGameObject.Texture.Width - 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f),
                                                     (int)Math.Round((-SelectedGameObject.Position.Y + LocalPlayer.Character.Position.Y - SelectedGameObject.TextureCenter.Y + SelectedGameObject.Texture.Height + 2) * (int)_cameraScale) + ((int)_cameraScale % 2 == 0 ? 0 : 0.5f)) +
                                                        _screenMiddle,
                                        null,
                                       Color.Black,
                                       MathHelper.Pi * 1.5f,
                                        new Vector2(0.5f, 0.5f),
                                        new Vector2((int)_cameraScale),
                                        SpriteEffects.None,
                                        1);
                }

                // The indicator flips after more than one second, so it shows for about one second
                // and hides for about one second. The timer runs in Draw, so the blink follows
                // draw frames.
                if (gameTime.TotalGameTime.TotalSeconds - _indicatorTime > 1)//Blink to create a flashing effect
                {
                    _showIndicator = !_showIndicator;
                    _indicatorTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }

            if(GameState == GameState.MainMenu)//Draw components
            {
                foreach(Components.Component c in LocalComponents)
                {
                    c.Draw(_spriteBatch, _screenMiddle);
                }
            }

            _spriteBatch.End();

            base.Draw(gameTime); // Needed for mono game to work correctly
        }

        /// <summary>
        /// Stop NetClient, other threads, and leave
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            // Running is cleared before NetClient.Exit, so other threads that check it stop their
            // loops.
            base.OnExiting(sender, args);
            Running = false;
            NetClient.Exit();
        }
        #endregion

        #region Input Handler

        /// <summary>
        /// Setup controller variables
        /// </summary>
        private void InitControls()
        {
            oldScrollWheelValue = Mouse.GetState().ScrollWheelValue;
            oldMousePos = Mouse.GetState().Position;
        }

        /// <summary>
        /// Store the Local player
        /// </summary>
        public static Player LocalPlayer { get; set; }
        /// <summary>
        /// Store the selected game object
        /// </summary>
        public static GameObject SelectedGameObject { get; set; }

        /// <summary>
        /// Every frame, check all input devices or poses
        /// </summary>
        /// <param name="gameTime"></param>
        private void UpdateControls(GameTime gameTime)
        {
            KeyboardState keyboardState = Keyboard.GetState();//Get the keyboard state

            LocalPlayer.Character.Move(keyboardState, gameTime);//Move the player with key states

            #region Keyboard

            GetKeyDowns();//Send events for when keys are first pressed
            GetKeyUps();//Send events for when key are released

            // This must come after GetKeyDowns and GetKeyUps. Moving it earlier would make both
            // see no change.
            oldPressedKeys = Keyboard.GetState().GetPressedKeys();//Store all the keys pressed so they can be compared to the pressed keys

            #endregion

            #region Mouse
            MouseState mouseState = Mouse.GetState();//Get the mouse state
            if (!leftButton && mouseState.LeftButton == ButtonState.Pressed)//Check left mouse button
                LeftClick();
            if (!rightButton && mouseState.RightButton == ButtonState.Pressed)//Check right mouse button
                RightClick();
            leftButton = mouseState.LeftButton == ButtonState.Pressed;
            rightButton = mouseState.RightButton == ButtonState.Pressed;
            Point mouseDelta = mouseState.Position - oldMousePos;//Change in mouse position
            // Movement of more than 5 pixels in one frame counts as real mouse use. Smaller jitter
            // keeps adding to the idle time, and after 2 idle seconds the cursor hides.
            if (mouseDelta.ToVector2().Length() > 5)//Mouse is being moved, set mouse visibility on and reset inactive time
            {
                IsMouseVisible = true;
                inactiveTime = 0;
            }
            else//Mouse is not being moved, increase inactive time and turn off mouse visibility
            {
                inactiveTime += gameTime.ElapsedGameTime.TotalSeconds;
                if (inactiveTime > 2)
                    IsMouseVisible = false;
            }
            oldMousePos = mouseState.Position;

            //Mouse scroll
            if (mouseState.ScrollWheelValue > oldScrollWheelValue)//Zoom in
            {
                // Below 3, zoom moves in steps of 0.5. From 3 upward it uses a 1.2 factor, so 3
                // becomes 3.6 and then 4.32. The fine steps keep each low whole-number scale
                // reachable.
                if ((int)_cameraScale < 3)
                    _cameraScale += 0.5f;
                else
                    _cameraScale *= CAMERA_CHANGE_FACTOR;
            }
            if (mouseState.ScrollWheelValue < oldScrollWheelValue)//Zoom out
            {
                // Zooming out mirrors zooming in: below 3 it subtracts 0.5, above that it divides
                // by 1.2. The clamp below stops the scale at 1.
                if ((int)_cameraScale < 3)
                    _cameraScale -= 0.5f;
                else
                    _cameraScale /= CAMERA_CHANGE_FACTOR;
            }
            #endregion

            //Clamp the camera value
            if (_cameraScale > CAMERA_MAX)
                _cameraScale = CAMERA_MAX;
            if (_cameraScale < CAMERA_MIN)
                _cameraScale = CAMERA_MIN;

            // The scroll value is stored every frame, so each wheel change zooms only once.
            oldScrollWheelValue = mouseState.ScrollWheelValue;

            Vector2 placeOffset = BuildMenu.PlaceOffset;
            // Snaps the build cursor to an 11-unit grid that starts at PlaceOffset. With offset 0,
            // a cursor at world X 27 gives 27/11 ≈ 2.45, which rounds to 2, so the cursor lands at
            // 22. The offset is subtracted before rounding and added back after, so the grid
            // shifts with it.
            BuildMenu.RoundedCursorPosition = new Vector2((float)Math.Round((MousePosition.X + LocalPlayer.Character.Position.X - placeOffset.X) / Block.SIZE) * Block.SIZE + placeOffset.X,
                                        (float)Math.Round((MousePosition.Y + LocalPlayer.Character.Position.Y - placeOffset.Y) / Block.SIZE) * Block.SIZE + placeOffset.Y);
            BuildMenu.CursorPosition = MousePosition;
        }

        /// <summary>
        /// Events for when a key is pressed down
        /// </summary>
        /// <param name="key"></param>
        private void KeyDownEvent(Keys key)
        {
            // K and L step the zoom by whole units. The same 1..20 clamp as scrolling follows.
            if (key == Keys.K)
                _cameraScale += 1;
            if (key == Keys.L)
                _cameraScale -= 1;
            //Clamp values
            if (_cameraScale > CAMERA_MAX)
                _cameraScale = CAMERA_MAX;
            if (_cameraScale < CAMERA_MIN)
                _cameraScale = CAMERA_MIN;

            for (int i = 0; i < LocalMenus.Count; i++)
            {
                if (LocalMenus[i] != null)
                    LocalMenus[i].HandleKey(key, KeyState.Down);
            }
            // Menus handle the key before the character does.
            LocalPlayer.Character.KeyDown(key);

            //Testing ------------------
            if (key == Keys.End)
            {
                // Asks for the sector 15 cells past the player's sector, in coordinates taken
                // relative to the client sector origin.
                SectorGrid.RequestSector(LocalPlayer.Character.CurrentSector.Position.X - SectorGrid.ClientSectorOrigin.X + 15, LocalPlayer.Character.CurrentSector.Position.Y - SectorGrid.ClientSectorOrigin.Y + 15);
            }
        }

        /// <summary>
        /// Event when a key is released
        /// </summary>
        /// <param name="key"></param>
        private void KeyUpEvent(Keys key)
        {
            LocalPlayer.Character.KeyUp(key);

            for (int i = 0; i < LocalMenus.Count; i++)
            {
                if (LocalMenus[i] != null)
                    LocalMenus[i].HandleKey(key, KeyState.Up);
            }
        }

        /// <summary>
        /// Event called if right mouse button is pushed
        /// </summary>
        private void RightClick()
        {
            for (int i = 0; i < LocalMenus.Count; i++)
            {
                if (LocalMenus[i] != null)
                    LocalMenus[i].RightClick();
            }
        }

        /// <summary>
        /// Event called if left mouse button is pushed
        /// </summary>
        private void LeftClick()
        {
            // A click selects only objects within 5 world units of the cursor. The distance
            // shrinks with each match, so the closest live, selectable object wins. If nothing
            // matches, the selection is cleared.
            float minDistance = 5f;
            bool found = false;
            // The list is locked during the scan because another thread may also use the object
            // list.
            lock (LocalGameObjectList.GameObjects)
            {
                foreach (GameObject go in LocalGameObjectList.GameObjects)//Make the closest one targeted
                {
                    if (go != null)
                    {
                        if (go.IsAlive && go.IsSelectable && (go.Position - LocalPlayer.Character.Position - MousePosition).Length() < minDistance)
                        {
                            SelectedGameObject = go;
                            minDistance = (go.Position - LocalPlayer.Character.Position - MousePosition).Length();
                            found = true;
                        }
                    }
                }
            }
            if (!found)
                SelectedGameObject = null;

            for (int i = 0; i < LocalMenus.Count; i++)
            {
                if (LocalMenus[i] != null)
                    LocalMenus[i].LeftClick();
            }
        }

        /// <summary>
        /// Get the mouse position based off the camera scale and middle of the screen, the cursors position in the world (not where you are looking at)
        /// </summary>
        private Vector2 MousePosition
        {
            get
            {
                // Turns screen pixels into world units measured from the player. The scale is cut
                // to a whole number, as it is for drawing, so clicks match what is drawn. With the
                // mouse at (500, 200), the middle at (400, 300) and scale 2, this gives (50, -50),
                // and the flip below makes it (50, 50).
                Vector2 pos = (Mouse.GetState().Position.ToVector2() - _screenMiddle) / (int)_cameraScale;
                pos.Y = -pos.Y;

                return pos;
            }
        }

        /// <summary>
        /// Check for keys that are first pressed
        /// </summary>
        private void GetKeyDowns()
        {
            Keys[] pressedKeys = Keyboard.GetState().GetPressedKeys();

            // A key counts as newly pressed when it is down now but was not down last frame. This
            // relies on oldPressedKeys still holding last frame's keys, so both checks must run
            // before UpdateControls replaces it.
            foreach(Keys k in pressedKeys)//Compare all keys that are pressed and all keys that were pressed last frame. Send event if those keys are not the same
            {
                bool contains = false;
                foreach(Keys ok in oldPressedKeys)
                {
                    if (ok == k)
                        contains = true;
                }
                if (!contains)
                    KeyDownEvent(k);
            }
        }

        /// <summary>
        /// Check for keys that just released
        /// </summary>
        private void GetKeyUps()
        {
            Keys[] pressedKeys = Keyboard.GetState().GetPressedKeys();

            // A key counts as released when it was down last frame but is not down now. Each
            // release sends exactly one KeyUpEvent.
            foreach (Keys ok in oldPressedKeys)//Send even if keys are different, just stopped being pressed
            {
                bool contains = false;
                foreach (Keys k in pressedKeys)
                {
                    if (ok == k)
                        contains = true;
                }
                if (!contains)
                    KeyUpEvent(ok);
            }
        }

        #endregion
    }
}
