/*
 * Keeps one process-wide list of battle messages. Initialize must be called first; until then most
 * members throw, while Clear and the CanDisplay getter just return. Add stores each message and
 * echoes it to the console outside Unity mode. It raises OnMessageAdded only while the game
 * manager reports an active battle phase. AddWithoutUnityDisplay stores and echoes a message
 * without the event. SaveMessages sends the stored list to CustomLogger in Unity mode, and
 * GetMessages hands out a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameForAILogic.GameLogic;
using GameLogic;
using LLMBattle.Localization;

namespace GameForAILogic.GameLogic
{
    public class BattleMessage
    {
        /// <summary>
        /// Guards creation so that concurrent first calls to Initialize build only one instance.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _isInitialized = false;

        private static BattleMessage _instance;
        private List<string> _messages;
        private bool _canDisplay;

        /// <summary>
        /// Subscribers get the message text from Add, and only while CanDisplay is true.
        /// </summary>
        public static event Action<string> OnMessageAdded;

        /// <summary>
        /// The constructor is private, so the single instance comes only from Initialize.
        /// </summary>
        private BattleMessage(string logFileNameBase)
        {
            _messages = new List<string>();
        }

        /// <summary>
        /// Once initialized, later calls return at once and their argument has no effect. The flag
        /// is checked again inside the lock because another thread may have finished setup between
        /// the first check and taking the lock.
        /// </summary>
        public static void Initialize(string logFileNameBase)
        {
            if (_isInitialized)
            {
                return;
            }

            lock (_lock)
            {
                if (!_isInitialized)
                {
                    _instance = new BattleMessage(logFileNameBase);
                    _isInitialized = true;
                }
            }
        }

        public static BattleMessage Instance
        {
            get
            {
                if (!_isInitialized)
                {
                    throw new InvalidOperationException("BattleMessage is not initialized. Call Initialize first.");
                }
                return _instance;
            }
        }

        public static bool IsInitialized => _isInitialized;

        public static bool CanDisplay
        {
            get
            {
                // The getter is true only when all three hold: initialized, a game manager exists,
                // and its phase is not None.
                if (!_isInitialized)
                {
                    return false;
                }
                var gameManager = global::GameLogic.GameRunner.GetGameManager();
                if (gameManager == null)
                {
                    return false;
                }
                var phase = gameManager.CurrentBattlePhase;
                if (phase == BattlePhase.None)
                {
                    return false;
                }
                return true;
            }
            set
            {
                if (_isInitialized)
                {
                    Instance._canDisplay = value;
                }
            }
        }

        /// <summary>
        /// The message is stored even when nothing is displayed, so GetMessages and SaveMessages
        /// still see it.
        /// </summary>
        public static void Add(string message)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BattleMessage is not initialized. Call Initialize first.");
            }
            Instance._messages.Add(message);
            if (!UnityViewManager.IsUnityMode)
            {
                Console.WriteLine(message);
            }
            if (CanDisplay)
            {
                OnMessageAdded?.Invoke(message);
            }
        }

        /// <summary>
        /// Same storage and console echo as Add, but listeners are never notified, so the text
        /// never reaches the in-game display through OnMessageAdded.
        /// </summary>
        public static void AddWithoutUnityDisplay(string message)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BattleMessage is not initialized. Call Initialize first.");
            }
            Instance._messages.Add(message);
            if (!UnityViewManager.IsUnityMode)
            {
                Console.WriteLine(message);
            }
        }

        public static void SaveMessages()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BattleMessage is not initialized. Call Initialize first.");
            }
            // Outside Unity mode each message was already printed by Add, so nothing more is
            // written here. The list is not cleared after saving.
            if (UnityViewManager.IsUnityMode)
            {
                foreach (var message in Instance._messages)
                {
                    CustomLogger.Log(message);
                }
            }
        }

        public static List<string> GetMessages()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("BattleMessage is not initialized. Call Initialize first.");
            }
            // ToList returns a copy, so callers cannot change the stored messages through the
            // result.
            return Instance._messages.ToList();
        }

        /// <summary>
        /// Unlike the other members, this silently does nothing before initialization.
        /// </summary>
        public static void Clear()
        {
            if (!_isInitialized)
            {
                return;
            }
            Instance._messages.Clear();
        }
    }
}
