/*
 * Owner and copies share one state, written by Data and read back by Receive in the same order.
 * Owner moves go through Position, which marks the object changed, so the base Update sends a
 * refresh. Remote copies instead move from the keys reported in KeyDown and KeyUp messages.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NetworkingLibrary;

namespace GameLibrary.GameObjects
{
    /// <summary>
    /// A player's figure. The owner moves it with WASD or the arrow keys while it may move; the other clients'
    /// copies hear which movement keys are held and move the same way between refreshes.
    /// </summary>
    public class Character : GameObject
    {
        /// <summary>World units per second.</summary>
        public const float SPEED = 44f;

        /// <summary>
        /// Both keys of a direction add the same vector, so W with Up gives (0, 2) before clamping.
        /// Opposite keys cancel to zero.
        /// </summary>
        private static readonly Dictionary<Keys, Vector2> _directions = new Dictionary<Keys, Vector2>
        {
            [Keys.W] = Vector2.UnitY, [Keys.Up] = Vector2.UnitY, [Keys.S] = -Vector2.UnitY, [Keys.Down] = -Vector2.UnitY,
            [Keys.A] = -Vector2.UnitX, [Keys.Left] = -Vector2.UnitX, [Keys.D] = Vector2.UnitX, [Keys.Right] = Vector2.UnitX
        };

        /// <summary>
        /// Read only by copies that are not local. It fills and empties through the message
        /// handlers.
        /// </summary>
        private readonly HashSet<Keys> _remoteKeys = new HashSet<Keys>();
        private bool _canMove;
        private Color _color;

        public Color Color => _color;

        public bool CanMove
        {
            get => _canMove;
            // Marks the object changed so the next Update sends the new value in a refresh.
            set { _canMove = value; Changed(); }
        }

        protected override Point Size => new Point(9, 9);
        protected override Color TextureColor => _color;

        /// <summary>A character at the player's spawn point plus offset; a local one is this client's to move.</summary>
        public Character(Color color, Player player, Vector2 offset, bool isLocal) : base(player.SpawnPosition + offset, isLocal)
        {
            _color = color;
            AddHandlers();
        }

        /// <summary>
        /// The base constructor calls the overridden Receive, so colour and CanMove are already
        /// read from the packet before AddHandlers runs.
        /// </summary>
        public Character(int globalID, int goDataType, Packet packet) : base(globalID, goDataType, packet)
        {
            AddHandlers();
        }

        private void AddHandlers()
        {
            MessageHandlers["KeyDown"] = packet => _remoteKeys.Add((Keys)packet.GetInt());
            MessageHandlers["KeyUp"] = packet => _remoteKeys.Remove((Keys)packet.GetInt());
        }

        private static Vector2 Direction(System.Func<Keys, bool> isDown)
        {
            Vector2 direction = Vector2.Zero;
            foreach (var pair in _directions)
                if (isDown(pair.Key)) direction += pair.Value;
            // With W, Up and D held, (1, 2) clamps to (1, 1) and normalizes to about (0.707,
            // 0.707). Diagonal speed therefore equals straight speed.
            direction = Vector2.Clamp(direction, -Vector2.One, Vector2.One);
            return direction == Vector2.Zero ? direction : Vector2.Normalize(direction);
        }

        public void Move(KeyboardState keyboardState, GameTime gameTime)
        {
            Vector2 direction = Direction(keyboardState.IsKeyDown);
            if (CanMove && IsAlive && direction != Vector2.Zero)
                Position += direction * SPEED * (float)gameTime.ElapsedGameTime.TotalSeconds;
        }

        public void KeyDown(Keys key)
        {
            // Keys outside the movement map are never sent.
            if (IsLocal && _directions.ContainsKey(key)) SendMessage("KeyDown", (int)key);
        }

        public void KeyUp(Keys key)
        {
            // The refresh after the message puts the other clients' copies where this one stopped.
            if (IsLocal && _directions.ContainsKey(key)) { SendMessage("KeyUp", (int)key); Changed(); }
        }

        public override void Update(GameTime gameTime)
        {
            // At 60 updates a second this moves 44 / 60, about 0.73 units a frame. Marking the
            // change does nothing here, because a copy that is not local never refreshes.
            if (!IsLocal && CanMove && _remoteKeys.Count > 0)
                Position += Direction(_remoteKeys.Contains) * SPEED * (float)gameTime.ElapsedGameTime.TotalSeconds;
            base.Update(gameTime);
        }

        protected override IEnumerable<object> Data()
        {
            foreach (object value in base.Data()) yield return value;
            yield return _color.R;
            yield return _color.G;
            yield return _color.B;
            // This order must match Receive: X, Y, R, G, B, then the can-move byte.
            yield return (byte)(_canMove ? 1 : 0);
        }

        public override void Receive(Packet packet)
        {
            base.Receive(packet);
            _color = new Color(packet.GetByte(), packet.GetByte(), packet.GetByte());
            // Any byte other than 1 reads as not able to move.
            _canMove = packet.GetByte() == 1;
        }
    }
}
