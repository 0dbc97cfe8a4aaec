using System;
using System.Collections.Generic;

namespace GameLibrary
{
    /// <summary>
    /// The game objects in slots: a removed object leaves a null slot that the next object takes. Global IDs come
    /// from a buffer that the network fills from the server.
    /// </summary>
    public class GameObjectList
    {
        private readonly List<int> _bufferedGlobalIDs;

        public List<GameObject> GameObjects { get; }

        public GameObjectList(int capacity, List<int> bufferedGlobalIDs)
        {
            GameObjects = new List<GameObject>(new GameObject[capacity]);
            _bufferedGlobalIDs = bufferedGlobalIDs;
        }

        public int TakeGlobalID()
        {
            lock (_bufferedGlobalIDs)
            {
                if (_bufferedGlobalIDs.Count == 0) throw new InvalidOperationException("No global IDs received from the server yet");
                int id = _bufferedGlobalIDs[0];
                _bufferedGlobalIDs.RemoveAt(0);
                return id;
            }
        }

        public void Add(GameObject gameObject)
        {
            lock (GameObjects)
            {
                int free = GameObjects.IndexOf(null);
                if (free >= 0) GameObjects[free] = gameObject;
                else GameObjects.Add(gameObject);
            }
        }

        public void Remove(GameObject gameObject)
        {
            lock (GameObjects)
            {
                int index = GameObjects.IndexOf(gameObject);
                if (index >= 0) GameObjects[index] = null;
            }
        }
    }
}
