using System;
using System.Collections.Generic;
using System.Linq;
using GameLibrary.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using NetworkingLibrary;

namespace GameLibrary
{
    /// <summary>
    /// Something in the world that every client shows. The client that made it owns it and sends its state through
    /// the refresh callback whenever it changes; the others build a copy from that state by its goDataType.
    /// </summary>
    public abstract class GameObject
    {
        /// <summary>goDataType is the index in this list.</summary>
        private static readonly Type[] _types = { typeof(Character), typeof(Block) };

        private static GameObjectList _gameObjectList;
        private static Action<GameObject> _refresh;
        private static Action<Packet, GameObject> _message;

        /// <summary>refreshFast and remove are null on a client; the objects draw generated textures, so content is not needed.</summary>
        public static void Init(GameObjectList gameObjectList, Action<GameObject> refresh, Action<GameObject> refreshFast, Action<GameObject> remove,
                                Action<Packet, GameObject> message, ContentManager content)
        {
            _gameObjectList = gameObjectList;
            _refresh = refresh;
            _message = message;
        }

        public static Type GetGameObjectType(int goDataType) => _types[goDataType];

        private Vector2 _position;
        private Texture2D _texture;
        private bool _changed;

        /// <summary>Handlers of the messages the owner's copy sends to the others, by name.</summary>
        protected Dictionary<string, Action<Packet>> MessageHandlers { get; } = new Dictionary<string, Action<Packet>>();

        public int GlobalID { get; }
        public int GoDataType { get; }
        /// <summary>Made on this client, which sends its state to the others.</summary>
        public bool IsLocal { get; }
        public bool IsAlive { get; private set; } = true;
        public virtual bool IsSelectable => true;
        /// <summary>Seconds since this copy was made.</summary>
        public double LifeSpan { get; private set; }
        public Sector CurrentSector { get; set; }

        /// <summary>World units, Y up; the object is drawn centred on it.</summary>
        public Vector2 Position
        {
            get => _position;
            set { _position = value; Changed(); }
        }

        protected abstract Point Size { get; }
        protected abstract Color TextureColor { get; }

        /// <summary>A plain square of the object's colour, made on first use (on the main thread).</summary>
        public Texture2D Texture => _texture ??= CreateTexture();

        public Vector2 TextureCenter => new Vector2(Size.X / 2f, Size.Y / 2f);

        /// <summary>Made here: takes a buffered global ID when local, and is sent on the next update.</summary>
        protected GameObject(Vector2 position, bool isLocal)
        {
            GoDataType = Array.IndexOf(_types, GetType());
            IsLocal = isLocal;
            GlobalID = isLocal ? _gameObjectList.TakeGlobalID() : -1;
            Position = position;
            _gameObjectList.Add(this);
        }

        /// <summary>A copy of another client's object, from its packet.</summary>
        protected GameObject(int globalID, int goDataType, Packet packet)
        {
            GlobalID = globalID;
            GoDataType = goDataType;
            Receive(packet);
            _gameObjectList.Add(this);
        }

        protected void Changed() => _changed = true;

        public virtual void Update(GameTime gameTime)
        {
            LifeSpan += gameTime.ElapsedGameTime.TotalSeconds;
            if (IsLocal && _changed)
            {
                _changed = false;
                _refresh(this);
            }
        }

        public virtual void Draw(SpriteBatch spriteBatch, int scale, Vector2 screenMiddle, Vector2 camera)
        {
            Vector2 screen = new Vector2(Position.X - camera.X, camera.Y - Position.Y) * scale + screenMiddle;
            spriteBatch.Draw(Texture, screen, null, Color.White, 0, TextureCenter, scale, SpriteEffects.None, 0.5f);
        }

        /// <summary>[globalID][goDataType][state], or [globalID][-1] once deleted.</summary>
        public Packet GetPacket()
        {
            var values = new List<object> { GlobalID, IsAlive ? GoDataType : -1 };
            if (IsAlive) values.AddRange(Data());
            return new Packet(values.ToArray());
        }

        protected virtual IEnumerable<object> Data() => new object[] { Position.X, Position.Y };

        /// <summary>Reads the state that Data wrote, after the globalID and goDataType.</summary>
        public virtual void Receive(Packet packet)
        {
            _position = new Vector2(packet.GetFloat(), packet.GetFloat());
        }

        /// <summary>Sends a message to the other clients' copies: [globalID][goDataType][message][values].</summary>
        protected void SendMessage(string message, params object[] values)
        {
            _message(new Packet(new object[] { GlobalID, GoDataType, message }.Concat(values).ToArray()), this);
        }

        public void RemoteMessage(string message, Packet packet)
        {
            if (MessageHandlers.TryGetValue(message, out Action<Packet> handler))
                handler(packet);
            else
                NetLogger.Log("Unknown game object message", message, GlobalID);
        }

        /// <summary>Ends the object; the owner tells the others with goDataType -1.</summary>
        public void Delete()
        {
            if (!IsAlive) return;
            IsAlive = false;
            if (IsLocal) _refresh(this);
        }

        private Texture2D CreateTexture()
        {
            var texture = new Texture2D(Net.GraphicsDevice, Size.X, Size.Y);
            texture.SetData(Enumerable.Repeat(TextureColor, Size.X * Size.Y).ToArray());
            return texture;
        }
    }
}
